/*
 * Widths of the band that blends a flattened platform into natural ground, one per direction at
 * evenly spaced angles (direction i points at angle 2πi/count, measured from +x towards +z).
 * Calculate makes each width the shortest run from the platform edge over which the ground can go
 * from the platform height to the natural height at the target gradient, capped at the maximum.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MelteRo;

internal sealed class BlendProfile
{
    private const int Directions = 128;
    private const float Step = 1f;
    private readonly float[] _widths;

    internal BlendProfile(float[] widths)
    {
        _widths = (float[])widths.Clone();
        Maximum = _widths.Max();
    }

    internal float Maximum { get; }

    internal float[] GetWidths() => (float[])_widths.Clone();

    internal static BlendProfile Calculate(Vector3 center, float platformRadius, float targetGradient, float maximumBlend, NaturalTerrain terrain)
    {
        float[] widths = new float[Directions];
        for (int i = 0; i < Directions; i++)
        {
            float angle = 2f * Mathf.PI * i / Directions;
            Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float width = maximumBlend;
            for (float run = Step; run < maximumBlend; run += Step)
            {
                float natural = terrain.Height(center + direction * (platformRadius + run));
                if (Mathf.Abs(natural - center.y) <= targetGradient * run) { width = run; break; }
            }
            widths[i] = width;
        }
        return new BlendProfile(widths);
    }

    /// <summary>The width towards (dx, dz), interpolated between the two nearest directions.</summary>
    internal float Width(float dx, float dz)
    {
        float turn = Mathf.Repeat(Mathf.Atan2(dz, dx) / (2f * Mathf.PI), 1f) * _widths.Length;
        int index = Mathf.FloorToInt(turn) % _widths.Length;
        return Mathf.Lerp(_widths[index], _widths[(index + 1) % _widths.Length], turn - Mathf.FloorToInt(turn));
    }

    /// <summary>0 at the platform edge, 1 at the outer edge, with smooth ends.</summary>
    internal static float Weight(float t)
    {
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }
}
