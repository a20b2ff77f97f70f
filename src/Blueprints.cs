/*
 * Reads blueprint files into lists of pieces for building locations. Each path's bytes are read
 * once and cached along with their SHA-256 hash, so Hash and every later Parse of that path see
 * exactly the same contents. Parse walks the cached text line by line and keeps only the records
 * under a "#Pieces" header. It turns each semicolon-separated record into a BlueprintPiece and
 * decodes the piece's optional saved object data with BlueprintData.Read. BlueprintData keeps
 * those typed fields in file order until Apply copies them onto a ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace MelteRo;

public static class Blueprints
{
    /// <summary>
    /// The cache is keyed by the exact path string, compared ordinally, so two spellings of one
    /// file get separate entries. Entries are only ever added, so a path's contents stay as first
    /// read for the rest of the process.
    /// </summary>
    private static readonly Dictionary<string, BlueprintSource> Sources =
        new Dictionary<string, BlueprintSource>(StringComparer.Ordinal);

    private sealed class BlueprintSource
    {
        internal byte[] Contents { get; }
        internal byte[] Hash { get; }

        /// <summary>
        /// The hash covers the raw file bytes, including any text outside the pieces section.
        /// </summary>
        internal BlueprintSource(string path)
        {
            Contents = File.ReadAllBytes(path);
            using (SHA256 hash = SHA256.Create())
                Hash = hash.ComputeHash(Contents);
        }
    }

    private static BlueprintSource Source(string path)
    {
        if (!Sources.TryGetValue(path, out BlueprintSource source))
        {
            source = new BlueprintSource(path);
            Sources.Add(path, source);
        }
        return source;
    }

    /// <summary>
    /// Returns a copy, so a caller that changes the array cannot alter the cached hash.
    /// </summary>
    public static byte[] Hash(string path) => (byte[])Source(path).Hash.Clone();

    /// <summary>
    /// This is a lazy iterator, so the reader over the cached bytes is disposed only when the
    /// caller's enumeration finishes or stops.
    /// </summary>
    private static IEnumerable<string> Lines(string path)
    {
        using (MemoryStream stream = new MemoryStream(Source(path).Contents, false))
        using (StreamReader reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                yield return line;
        }
    }

    public sealed class BlueprintPiece
    {
        public string Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public string Record;
        public BlueprintData Data;
        /// <summary>
        /// Holds the base64 data text as it appears in the file, so it can be decoded again later
        /// when the spawned object gets its ZDO.
        /// </summary>
        internal string EncodedData;
    }

    /// <summary>
    /// Returns a full path only for a plain file name that exists inside directory, and null
    /// otherwise. For example, "house" becomes "house.blueprint", while "a/house" and "..x" return
    /// null.
    /// </summary>
    public static string Resolve(string directory, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (!name.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase)) name += ".blueprint";
        // This check runs after the extension is appended, so any separator or ".." anywhere in
        // the name rejects it.
        if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.Contains("..")) return null;
        string path = Path.Combine(directory, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Shifts every piece in place so that the horizontal center of the positions' bounding box
    /// sits at the origin, and returns that shift. For example, x from 0 to 10 and y from 2 to 6
    /// give a center of (5, 0, mid-z); y is zeroed so heights are kept. An empty list returns zero
    /// and changes nothing.
    /// </summary>
    public static Vector3 CenterFootprint(List<BlueprintPiece> pieces)
    {
        if (pieces.Count == 0) return Vector3.zero;
        Vector3 min = pieces[0].Position, max = min;
        foreach (BlueprintPiece piece in pieces)
        {
            min = Vector3.Min(min, piece.Position);
            max = Vector3.Max(max, piece.Position);
        }
        Vector3 center = (min + max) * 0.5f;
        center.y = 0f;
        foreach (BlueprintPiece piece in pieces) piece.Position -= center;
        return center;
    }

    public static List<BlueprintPiece> Parse(string path) => Parse(path, false);

    /// <summary>
    /// When forLocation is true, records starting with terrain_, raise_, sfx_ or vfx_ are kept,
    /// whereas the public overload drops them. LocationProxy records are always dropped.
    /// </summary>
    internal static List<BlueprintPiece> Parse(string path, bool forLocation)
    {
        List<BlueprintPiece> result = new List<BlueprintPiece>();
        bool inPieces = false;
        int lineNumber = 0;
        // A single SHA256 instance computes every record's Record hash during this parse.
        using (SHA256 hash = SHA256.Create())
            foreach (string rawLine in Lines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // Any header line ends the current section, and only a "#Pieces" header (in
                    // any case) starts reading records, so lines under other headers are skipped.
                    inPieces = line.Equals("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inPieces || line.Length == 0) continue;
                string[] p = line.Split(';');
                // Fields read below are: 0 prefab, 2–4 position, 5–8 rotation as x, y, z, w,
                // optional 10–12 scale, and optional 13 data. Fields 1 and 9 are not read.
                if (p.Length < 10)
                    throw new FormatException(string.Format(
                        "piece record at line {0} has fewer than 10 fields", lineNumber));
                string prefab = p[0].Trim();
                if (prefab.Equals("LocationProxy", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!forLocation && (
                    prefab.StartsWith("terrain_", StringComparison.OrdinalIgnoreCase) ||
                    prefab.StartsWith("raise_", StringComparison.OrdinalIgnoreCase) ||
                    prefab.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase) ||
                    prefab.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Numbers are parsed with the invariant culture, so a decimal point reads the same
                // under every system locale; a malformed number throws FormatException.
                float F(int i) => float.Parse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                string data = p.Length >= 14 ? p[13] : null;
                // Scale needs at least 13 fields and a non-empty field 10; otherwise the piece
                // keeps unit scale. Record is the base64 SHA-256 of the trimmed line, so identical
                // records get identical values.
                result.Add(new BlueprintPiece
                {
                    Prefab = prefab,
                    Position = new Vector3(F(2), F(3), F(4)),
                    Rotation = new Quaternion(F(5), F(6), F(7), F(8)),
                    Scale = p.Length >= 13 && !string.IsNullOrEmpty(p[10]) ?
                        new Vector3(F(10), F(11), F(12)) : Vector3.one,
                    Record = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(line))),
                    Data = BlueprintData.Read(data),
                    EncodedData = data
                });
            }
        return result;
    }
}

/// <summary>
/// Holds one piece's saved fields as (key hash, value) pairs in the order they were read.
/// </summary>
public sealed class BlueprintData
{
    private readonly List<KeyValuePair<int, object>> _fields = new List<KeyValuePair<int, object>>();
    internal bool HasFields => _fields.Count > 0;

    public BlueprintData()
    {
    }

    /// <summary>
    /// Empty or whitespace input yields an object with no fields, while invalid base64 throws from
    /// Convert.FromBase64String.
    /// </summary>
    internal static BlueprintData Read(string encoded)
    {
        BlueprintData data = new BlueprintData();
        if (string.IsNullOrWhiteSpace(encoded)) return data;
        using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(encoded)))
        using (BinaryReader reader = new BinaryReader(stream))
        {
            // The data is an int flag word, then, for each set flag, a one-byte count followed by
            // that many pairs of an int key hash and a value. The byte count allows at most 255
            // entries per type.
            const int Floats = 1, Vec3 = 2, Quats = 4, Ints = 8, Longs = 64, Strings = 16, Bytes = 128;
            int flags = reader.ReadInt32();
            // Any bit outside the known types throws, rather than letting the reader misread the
            // bytes that follow.
            if ((flags & ~(Floats | Vec3 | Quats | Ints | Longs | Strings | Bytes)) != 0)
                throw new FormatException(string.Format("Unsupported blueprint ZDO flags: {0}", flags));
            void Read(int flag, Func<object> typed)
            {
                if ((flags & flag) == 0) return;
                int count = reader.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    int hash = reader.ReadInt32();
                    data._fields.Add(new KeyValuePair<int, object>(hash, typed()));
                }
            }
            // Sections are read in this fixed order, which puts Longs before Strings even though
            // their flag values run the other way, so the data must be laid out in this order.
            Read(Floats, () => reader.ReadSingle());
            Read(Vec3, () => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            Read(Quats, () => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
            Read(Ints, () => reader.ReadInt32());
            Read(Longs, () => reader.ReadInt64());
            Read(Strings, () => reader.ReadString());
            Read(Bytes, () =>
            {
                int length = reader.ReadInt32();
                // The length is checked against the bytes remaining, so a bad value cannot request
                // an array larger than the data.
                if (length < 0 || length > stream.Length - stream.Position)
                    throw new FormatException("Invalid blueprint byte array length");
                return reader.ReadBytes(length);
            });
            // Every byte must be consumed; leftover data means the layout did not match the flags.
            if (stream.Position != stream.Length)
                throw new FormatException("Unexpected trailing blueprint ZDO data");
        }
        return data;
    }

    /// <summary>
    /// Writes each field to the ZDO under its stored hash, using the Set overload for its type.
    /// Read only stores these seven types, so every field is written.
    /// </summary>
    internal void Apply(ZDO zdo)
    {
        foreach (KeyValuePair<int, object> field in _fields)
        {
            int hash = field.Key;
            switch (field.Value)
            {
                case float v: zdo.Set(hash, v); break;
                case Vector3 v: zdo.Set(hash, v); break;
                case Quaternion v: zdo.Set(hash, v); break;
                case int v: zdo.Set(hash, v); break;
                case long v: zdo.Set(hash, v); break;
                case string v: zdo.Set(hash, v); break;
                case byte[] v: zdo.Set(hash, v); break;
            }
        }
    }
}
