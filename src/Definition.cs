/*
 * Holds a named, checked copy of a location's options: the constructor rejects an empty name or a
 * null config, copies radii, smoothing and callbacks into settable properties, and keeps the
 * config for live reads such as the capped exterior radius.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MelteRo
{
    internal sealed class Definition
    {
        public string Name { get; }
        internal LocationOptions Config { get; }
        public float PlatformRadius { get; set; }
        public float ProtectionRadius { get; set; }
        public float VegetationRadius { get; set; }
        public float ClutterRadius { get; set; }
        public bool SmoothTerrain { get; set; }
        public Func<GameObject, bool> IsAnchor { get; set; }
        public Action<GameObject> PrepareAsset { get; set; }
        public const float MaximumPlacementRadius = 25f;
        internal BlueprintTerrain TerrainSnapshot;

        internal float NativeRadius
        {
            // Reads the config's exterior radius on every call and caps it at 25, so 40 gives 25
            // and 10 gives 10.
            get { return Mathf.Min(MaximumPlacementRadius, Config.ExteriorRadius); }
        }

        internal Definition(string name, LocationOptions config)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Location name required", "name");
            Name = name;
            Config = config ?? throw new ArgumentNullException("config");
            // These copies are separate from the config, so changing one later leaves the other as
            // it was.
            PlatformRadius = config.PlatformRadius;
            ProtectionRadius = config.ProtectionRadius;
            VegetationRadius = config.VegetationRadius;
            ClutterRadius = config.ClutterRadius;
            SmoothTerrain = config.SmoothTerrain;
            IsAnchor = config.IsAnchor;
            PrepareAsset = config.PrepareAsset;
        }
    }
}
