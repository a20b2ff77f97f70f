/*
 * Reads a blueprint's terrain height and paint sections into sparse grids and samples them at
 * placement time. Read collects the rows under each wanted header and builds a Grid when the next
 * header or the end of the file closes the section. Each grid stores optional cells centered on
 * the header's center and rotated by its yaw. Callers get a rotation from ToGrid for the placement
 * yaw and pass it, with positions relative to the placement point, to SampleNearest, Sample or
 * Bounds. Radius and BaseOffset summarize the grids' reach and mean height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MelteRo;

internal sealed class BlueprintTerrain
{
    internal Grid<float> Heights;
    internal Grid<Color> Paint;
    /// <summary>
    /// This is the larger of the two grids' reach from the blueprint origin, or 0 when neither grid
    /// is present.
    /// </summary>
    internal float Radius => Mathf.Max(Heights?.Radius ?? 0f, Paint?.Radius ?? 0f);
    internal float BaseOffset => Heights?.MeanHeight ?? 0f;

    /// <summary>
    /// heights and paint choose which sections are read, and an unchosen section is ignored
    /// entirely. Returns null when no wanted section was found. The file is read from disk here,
    /// not through the Blueprints byte cache.
    /// </summary>
    internal static BlueprintTerrain Read(string path, bool heights = true, bool paint = true)
    {
        var result = new BlueprintTerrain();
        string section = null;
        var rows = new List<string>();
        void Finish()
        {
            if (section == null) return;
            // The header text after the colon must be "x,y,z;yaw;spacing".
            var parts = section.Substring(section.IndexOf(':') + 1).Split(';');
            if (parts.Length != 3) throw new FormatException("Invalid blueprint terrain header.");
            var centerParts = parts[0].Split(',');
            if (centerParts.Length != 3) throw new FormatException("Invalid blueprint terrain center.");
            // The grid center uses the horizontal x and z components; the height is parsed only so
            // that a malformed or non-finite value still throws.
            var center = new Vector2(Number(centerParts[0]), Number(centerParts[2]));
            Number(centerParts[1]);
            float yaw = Number(parts[1]), spacing = Number(parts[2]);
            // A section with no data rows, or with a spacing of zero or less, is rejected.
            if (spacing <= 0f || rows.Count == 0) throw new FormatException("Invalid blueprint terrain grid.");
            if (section.StartsWith("#TerrainHeight:", StringComparison.OrdinalIgnoreCase))
            {
                if (result.Heights != null) throw new FormatException("Duplicate terrain height section.");
                // Heights pass an identity height selector so MeanHeight is computed; paint passes
                // null, which leaves its MeanHeight at 0.
                result.Heights = new Grid<float>(center, yaw, spacing, rows, Number,
                    Mathf.Lerp, value => value);
            }
            else
            {
                if (result.Paint != null) throw new FormatException("Duplicate terrain paint section.");
                result.Paint = new Grid<Color>(center, yaw, spacing, rows, ReadColor,
                    Color.Lerp, null);
            }
            // Resetting here keeps the rows of the next section from mixing with this one.
            rows.Clear();
            section = null;
        }

        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                // Any header, including unrelated ones such as #Pieces, closes the open section,
                // and rows under headers that were not chosen are dropped.
                Finish();
                if ((heights && line.StartsWith("#TerrainHeight:", StringComparison.OrdinalIgnoreCase)) ||
                    (paint && line.StartsWith("#TerrainPaint:", StringComparison.OrdinalIgnoreCase)))
                {
                    section = line;
                }
            }
            else if (section != null && line.Length > 0) rows.Add(line);
        }
        // Closes a section that runs to the end of the file.
        Finish();
        return result.Heights != null || result.Paint != null ? result : null;
    }

    internal sealed class Grid<T> where T : struct
    {
        /// <summary>
        /// Null marks a hole, from a blank cell in the file, which sampling treats as missing.
        /// </summary>
        private readonly T?[,] _values;
        private readonly Vector2 _first;
        private readonly float _yaw;
        private readonly float _spacing;
        private readonly Func<T, T, float, T> _lerp;
        internal readonly float Radius;
        internal readonly float MeanHeight;

        internal Grid(Vector2 center, float yaw, float spacing, List<string> rows,
            Func<string, T> parse, Func<T, T, float, T> lerp, Func<T, float> height)
        {
            // The width comes from the first row, and every other row must match it.
            int width = rows[0].Split(';').Length, depth = rows.Count;
            // Limits the cell count; the long cast keeps the product from overflowing.
            if ((long)width * depth > 1048576L) throw new FormatException("Blueprint terrain grid is too large.");
            _values = new T?[width, depth];
            // _first is the center of cell (0, 0), which places the grid symmetrically around
            // center. For example, 3 columns, spacing 2 and center x 10 give cell centers at x 8,
            // 10 and 12.
            _first = center - new Vector2((width - 1) * spacing, (depth - 1) * spacing) * 0.5f;
            _yaw = yaw;
            _spacing = spacing;
            _lerp = lerp;
            double sum = 0;
            int count = 0;
            for (int z = 0; z < depth; z++)
            {
                var cells = rows[z].Split(';');
                if (cells.Length != width) throw new FormatException("Inconsistent blueprint terrain row width.");
                for (int x = 0; x < width; x++)
                {
                    if (string.IsNullOrWhiteSpace(cells[x])) continue;
                    T value = parse(cells[x]);
                    _values[x, z] = value;
                    // Radius tracks the farthest filled cell center from the blueprint origin, not
                    // from the grid center.
                    Radius = Mathf.Max(Radius, (_first + new Vector2(x * spacing, z * spacing)).magnitude);
                    if (height != null) sum += height(value);
                    count++;
                }
            }
            // A section whose cells are all blank is rejected, which also keeps the mean below
            // from dividing by zero.
            if (count == 0) throw new FormatException("Blueprint terrain section is empty.");
            MeanHeight = (float)(sum / count);
            // Nearest sampling lets fractional edge vertices reach the corner
            // cell, and the prefab-local grid extends half a cell around it.
            Radius += spacing;
        }

        /// <summary>
        /// Converts placement-relative offsets into the grid's frame by the difference between the
        /// saved yaw and the placement yaw.
        /// </summary>
        internal Quaternion ToGrid(float placementYaw) => Quaternion.Euler(0f, _yaw - placementYaw, 0f);

        internal bool SampleNearest(Vector3 relative, Quaternion toGrid, out T value)
        {
            Vector3 local = toGrid * relative;
            // Adding 0.5 before flooring rounds to the nearest cell. For example, local x 9.1 with
            // _first.x 8 and spacing 2 gives 1.05, so cell 1, centered at x 10.
            int x = Mathf.FloorToInt((local.x - _first.x) / _spacing + 0.5f);
            int z = Mathf.FloorToInt((local.z - _first.y) / _spacing + 0.5f);
            // A point outside the grid or on a hole returns false with default(T).
            if (x >= 0 && x < _values.GetLength(0) && z >= 0 && z < _values.GetLength(1) && _values[x, z].HasValue)
            {
                value = _values[x, z].Value;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Returns the axis-aligned box, in the placement frame, around the grid's rotated outline,
        /// which reaches half a cell beyond the outer cell centers; y stays 0.
        /// </summary>
        internal void Bounds(float placementYaw, out Vector3 min, out Vector3 max)
        {
            Quaternion inv = Quaternion.Inverse(ToGrid(placementYaw));
            float x0 = _first.x - _spacing * 0.5f, z0 = _first.y - _spacing * 0.5f;
            float x1 = x0 + _values.GetLength(0) * _spacing, z1 = z0 + _values.GetLength(1) * _spacing;
            min = max = inv * new Vector3(x0, 0f, z0);
            foreach (var p in new[] { new Vector3(x1, 0f, z0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1) })
            {
                Vector3 v = inv * p;
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
        }

        /// <summary>
        /// Blends the four surrounding cells bilinearly, skipping holes, then fades the result
        /// toward fallback by the total weight covered.
        /// </summary>
        internal bool Sample(Vector3 relative, Quaternion toGrid, T fallback, out T value)
        {
            Vector3 local = toGrid * relative;
            float fx = (local.x - _first.x) / _spacing;
            float fz = (local.z - _first.y) / _spacing;
            int x0 = Mathf.FloorToInt(fx), z0 = Mathf.FloorToInt(fz);
            float tx = fx - x0, tz = fz - z0;
            T sum = default(T);
            float coverage = 0f;
            void Add(int sx, int sz, float weight)
            {
                if (weight <= 0f || sx < 0 || sz < 0 || sx >= _values.GetLength(0) || sz >= _values.GetLength(1)) return;
                T? v = _values[sx, sz];
                if (v == null) return;
                // Keeps a running weighted mean: each new cell is lerped in by its share of the
                // weight so far. For example, values 2 and 4 with weights 0.5 each give 2 first,
                // then lerp(2, 4, 0.5) = 3.
                sum = coverage == 0f ? v.Value : _lerp(sum, v.Value, weight / (coverage + weight));
                coverage += weight;
            }
            Add(x0, z0, (1f - tx) * (1f - tz));
            Add(x0 + 1, z0, tx * (1f - tz));
            Add(x0, z0 + 1, (1f - tx) * tz);
            Add(x0 + 1, z0 + 1, tx * tz);
            // Full coverage returns the mean. If one of those two cells were a hole, coverage 0.5
            // would yield lerp(fallback, 2, 0.5), which is 1 when fallback is 0. Returns false
            // only when no filled cell had weight.
            value = coverage > 0f ? _lerp(fallback, sum, Mathf.Clamp01(coverage)) : fallback;
            return coverage > 0f;
        }
    }

    /// <summary>
    /// Parses with the invariant culture and also rejects NaN and infinities.
    /// </summary>
    private static float Number(string value)
    {
        float result = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        if (float.IsNaN(result) || float.IsInfinity(result))
            throw new FormatException("Non-finite blueprint terrain value.");
        return result;
    }

    /// <summary>
    /// A paint cell is "r:g:b:a", made of four finite numbers.
    /// </summary>
    private static Color ReadColor(string value)
    {
        var parts = value.Split(':');
        if (parts.Length != 4) throw new FormatException("Invalid blueprint terrain paint value.");
        return new Color(Number(parts[0]), Number(parts[1]), Number(parts[2]), Number(parts[3]));
    }
}
