/*
 * Reads the world generator's natural heights, before any terrain edit, for placement tests and
 * blend profiles. PlatformRange samples a disc densely: the centre, then rings 2 units apart with
 * points about 2 units apart on each ring.
 */
using UnityEngine;

namespace MelteRo;

internal sealed class NaturalTerrain
{
    private const float Spacing = 2f;
    private readonly WorldGenerator _generator;

    internal NaturalTerrain(WorldGenerator generator)
    {
        _generator = generator;
    }

    internal float Height(Vector3 point) => _generator.GetHeight(point);

    /// <summary>
    /// Returns whether the spread of natural heights over the disc is at most maximumDelta. With
    /// stopEarly the sampling ends as soon as the spread exceeds it, so minimum and maximum then
    /// cover only the samples taken; without it they are the full range.
    /// </summary>
    internal bool PlatformRange(Vector3 center, float radius, out float minimum, out float maximum, float maximumDelta, bool stopEarly = true)
    {
        minimum = maximum = Height(center);
        for (float ring = Spacing; ring < radius + Spacing; ring += Spacing)
        {
            float distance = Mathf.Min(ring, radius);
            int count = Mathf.Max(8, Mathf.CeilToInt(2f * Mathf.PI * distance / Spacing));
            for (int i = 0; i < count; i++)
            {
                float angle = 2f * Mathf.PI * i / count;
                float height = Height(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance);
                minimum = Mathf.Min(minimum, height);
                maximum = Mathf.Max(maximum, height);
                if (stopEarly && maximum - minimum > maximumDelta) return false;
            }
        }
        return maximum - minimum <= maximumDelta;
    }
}
