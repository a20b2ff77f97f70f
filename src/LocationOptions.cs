/*
 * Gathers the settings a caller fills in to register a custom location, adding radii, terrain
 * flags, a blueprint path, a vertical offset and two prefab callbacks to the Jötunn location
 * config.
 */
using Jotunn.Configs;
using System;
using UnityEngine;

namespace MelteRo
{
    public sealed class LocationOptions : LocationConfig
    {
        public LocationOptions()
        {
            // Every instance starts with the Median biome area; callers may replace it through the
            // inherited property after construction.
            BiomeArea = Heightmap.BiomeArea.Median;
        }

        public float PlatformRadius { get; set; }

        public float ProtectionRadius { get; set; }

        public bool ProtectPieces { get; set; }

        public string StructureKey { get; set; }

        public float VegetationRadius { get; set; }

        public float ClutterRadius { get; set; }

        public bool SmoothTerrain { get; set; }

        public string BlueprintPath { get; set; }

        public bool TerrainHeight { get; set; }

        public bool TerrainPaint { get; set; }

        public float VerticalOffset { get; set; }

        public Func<GameObject, bool> IsAnchor { get; set; }

        public Action<GameObject> PrepareAsset { get; set; }

    }
}
