/*
 * Registers custom locations with the game's zone system, then tracks each instance as a Site
 * record. On the server these records are reconciled against the world's location list, saved to a
 * file per world, and applied whenever a heightmap rebuilds. Harmony patches link the parts.
 * Loading the world and spawning zones bring sites up to date. Location selection is wrapped so
 * that overlapping or uneven candidates are rejected. Spawning records an anchor point, and
 * heightmap passes flatten, blend and stamp the ground. The ambient contexts _selection,
 * _placement and _terrainPass are saved in a prefix and restored in a finalizer, so nested or
 * failing calls leave them as they were.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.IO;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace MelteRo
{
    public static class Generator
    {
        /// <summary>
        /// Records one managed location instance: its position, plus the radii and terrain settings
        /// copied from its definition when it was collected. CollectSites compares these fields one
        /// by one with the definition to decide whether the record can be reused or must be
        /// rebuilt.
        /// </summary>
        private sealed class Site
        {
            internal string Name;
            /// <summary>
            /// For smooth sites, y is the height the platform is flattened to. For snapshot sites,
            /// y is the base that snapshot heights are added to.
            /// </summary>
            internal Vector3 Center;
            internal float PlatformRadius, ProtectionRadius, VegetationRadius, ClutterRadius;
            internal bool Smooth, HasSnapshot;
            internal float BaseOffset;
            /// <summary>
            /// Rotation about the vertical axis in degrees. It stays null until the placed
            /// structure or its proxy has been seen, and snapshot stamping is skipped while it is
            /// null.
            /// </summary>
            internal float? Yaw;
            internal BlendProfile BlendProfile;
            /// <summary>
            /// Full reach of the terrain edits: the platform plus the widest blend band. For
            /// example, a platform of 20 and a widest blend of 35 gives 55; with no profile it
            /// equals the platform radius.
            /// </summary>
            internal float OuterRadius => PlatformRadius + (BlendProfile?.Maximum ?? 0f);
        }
        /// <summary>
        /// EnsureSites keeps this list sorted by name, then x, then z, so the same set of sites
        /// always encodes to the same bytes.
        /// </summary>
        private static readonly List<Site> Sites = new List<Site>();
        /// <summary>
        /// UID of the world whose site file is loaded; 0 after a reset.
        /// </summary>
        private static long _siteWorld;
        /// <summary>
        /// Starts true so the first EnsureSites call collects sites from the location list.
        /// </summary>
        private static bool _sitesDirty = true;
        private static bool _siteFileLoaded;
        /// <summary>
        /// The version Encode writes. Decode accepts versions 1 to 3: version 2 adds the snapshot
        /// flag, base offset and yaw, and version 3 adds the clutter radius.
        /// </summary>
        private const int TerrainFormat = 3;
        /// <summary>
        /// Loading the world on the server reads that world's site file and reconciles it.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")] private static class LoadSites { [HarmonyPostfix] private static void Postfix() { EnsureSites(); } }
        /// <summary>
        /// Only registering a managed location marks sites for recollection; other locations leave
        /// the cached sites alone.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "RegisterLocation")] private static class DirtySites { [HarmonyPostfix] private static void Postfix(ZoneSystem.ZoneLocation location) { if (Find(location) != null) _sitesDirty = true; } }
        [HarmonyPatch(typeof(ZoneSystem), "ClearNonPlacedLocations")] private static class ClearSites { [HarmonyPostfix] private static void Postfix() { _sitesDirty = true; } }
        [HarmonyPatch(typeof(ZoneSystem), "RemoveUnplacedLocations")] private static class RemovedSites { [HarmonyPostfix] private static void Postfix(ZoneSystem.ZoneLocation location) { if (Find(location) != null) _sitesDirty = true; } }
        /// <summary>
        /// Every zone spawn first brings sites up to date, so placement and terrain see current
        /// centers.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")] private static class PrepareSites { [HarmonyPrefix] private static void Prefix() { EnsureSites(); } }
        /// <summary>
        /// Forgets all site state so the next world reads its own file and recollects from scratch.
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "OnDestroy")] private static class ResetSites { [HarmonyPrefix] private static void Prefix() { Sites.Clear(); _siteWorld = 0; _siteFileLoaded = false; _sitesDirty = true; } }
        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        private static class Protection
        {
            [HarmonyPostfix]
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Only widens the game's answer. A point inside any site's protection radius
                // counts as no-build; a radius of 0 never matches because Inside uses a strict
                // less-than.
                if (!__result) __result = Sites.Any(site => Inside(point, site.Center, site.ProtectionRadius));
            }
        }

        /// <summary>
        /// Holds the definition and adjusted ground point of the managed location now spawning. The
        /// ZNetView.Awake patch reads it for every object created during that spawn.
        /// </summary>
        private sealed class PlacementContext { internal readonly Definition Definition; internal readonly Vector3 Point; internal PlacementContext(Definition definition, Vector3 point) { Definition = definition; Point = point; } }
        private static PlacementContext _placement;
        [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
        private static class Placement
        {
            /// <summary>
            /// Runs after other prefixes, so its change to pos comes last. The outer context is
            /// kept in __state so the finalizer can restore it when spawns nest or throw.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void Prefix(ZoneSystem.ZoneLocation location, ref Vector3 pos, Quaternion __3, ZoneSystem.SpawnMode mode, out PlacementContext __state)
            {
                __state = _placement;
                // Cleared before any check, so a spawn of an unmanaged location never inherits a
                // context from an earlier spawn.
                _placement = null;
                Definition definition = Find(location);
                if (definition == null) return;
                // The asset has to be loaded before it can be inspected and prepared. The finally
                // releases this load on every path, including the early returns.
                location.m_prefab.Load();
                try
                {
                    GameObject asset = location.m_prefab.Asset;
                    if (asset == null) return;
                    definition.PrepareAsset?.Invoke(asset);
                    // In client mode only the asset preparation runs: no height change, no
                    // placement context and no snapshot handling.
                    if (mode == ZoneSystem.SpawnMode.Client) return;
                    Site site = FindSite(definition.Name, pos);
                    // Smooth sites, and snapshot sites whose snapshot has heights, take the site's
                    // stored center height so the structure sits on the edited ground. Otherwise,
                    // locations with anchors are dropped to the sampled ground height, and all
                    // others keep the height they were given.
                    if (site != null && (site.Smooth || (site.HasSnapshot && definition.TerrainSnapshot?.Heights != null))) pos.y = site.Center.y;
                    else if (definition.IsAnchor != null) pos.y = Sample(pos);
                    SetPlacement(definition, pos, asset);
                    if (site != null && site.HasSnapshot && ZNet.instance.IsServer())
                    {
                        // True on the first sighting, or when the yaw moved by more than 0.001
                        // degrees. DeltaAngle handles the wrap, so 359.9995 against 0 counts as
                        // unchanged.
                        bool changed = !site.Yaw.HasValue || Mathf.Abs(Mathf.DeltaAngle(site.Yaw.Value, __3.eulerAngles.y)) > 0.001f;
                        site.Yaw = __3.eulerAngles.y;
                        // Pokes the overlapping heightmaps with no delay so they rebuild using the
                        // yaw just stored.
                        RefreshTerrain(Enumerable.Repeat(site, 1), true);
                        if (changed)
                        {
                            // The file is rewritten and listeners told only when the yaw changed;
                            // placing again at the same rotation just refreshes the terrain.
                            SaveSites();
                            TerrainChanged?.Invoke();
                        }
                    }
                }
                finally { location.m_prefab.Release(); }
            }

            /// <summary>
            /// Prefers the surface of a loaded, non-distant heightmap. It falls back to the world
            /// generator's height when no such map covers the point or the map height is NaN or
            /// infinite.
            /// </summary>
            private static float Sample(Vector3 point)
            {
                return TryGround(point, out float height) && Finite(height)
                    ? height : WorldGenerator.instance.GetHeight(point);
            }

            /// <summary>
            /// Publishes the context first, even for definitions without anchors, so the Awake
            /// patch can still mark pieces for protection. Each anchor child of the asset is reset
            /// to the local origin, with identity rotation and unit scale, and prepared again; the
            /// Awake patch then moves the spawned anchor to the exact point.
            /// </summary>
            private static void SetPlacement(Definition definition, Vector3 point, GameObject asset)
            {
                _placement = new PlacementContext(definition, point);
                if (definition.IsAnchor == null) return;
                foreach (ZNetView view in asset.GetComponentsInChildren<ZNetView>(true))
                    if (definition.IsAnchor(view.gameObject))
                    {
                        view.transform.localPosition = Vector3.zero;
                        view.transform.localRotation = Quaternion.identity;
                        view.transform.localScale = Vector3.one;
                        definition.PrepareAsset?.Invoke(view.gameObject);
                    }
            }
            /// <summary>
            /// Restores the outer context whether or not SpawnLocation threw, and passes any
            /// exception on unchanged.
            /// </summary>
            [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, PlacementContext __state) { _placement = __state; return __exception; }
        }

        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class Anchor
        {
            [HarmonyPostfix]
            private static void Postfix(ZNetView __instance)
            {
                // Every network view woken while a managed location spawns is marked when its
                // definition protects pieces, not only the anchors.
                PlacementContext context = _placement;
                if (context != null && context.Definition.Config.ProtectPieces)
                    PieceProtection.Mark(__instance.GetZDO(), true);
                if (context == null || context.Definition.IsAnchor == null || !context.Definition.IsAnchor(__instance.gameObject))
                    return;
                ZDO zdo = __instance.GetZDO();
                // Only the ZDO owner moves the object, and a view without a ZDO is left alone.
                if (zdo == null || !zdo.IsOwner()) return;
                // Setting both the transform and the ZDO keeps the local object and its networked
                // record at the same adjusted spawn point.
                __instance.transform.position = context.Point;
                zdo.SetPosition(context.Point);
            }
        }

        /// <summary>
        /// State for one selection pass, visible to the GetTerrainDelta patch through _selection.
        /// Everything except DenseRejected is fixed when CreateStats builds it. DenseRejected
        /// counts candidates that failed only the stricter platform flatness test.
        /// </summary>
        private sealed class SelectionStats
        {
            internal ZoneSystem.ZoneLocation Location;
            internal ZoneSystem System;
            /// <summary>
            /// When true, managed platforms must also pass the flatness test over the platform plus
            /// margin.
            /// </summary>
            internal bool PreferDense;
            /// <summary>
            /// The largest footprint among all locations, added to the search distance so that a
            /// neighbour whose footprint reaches this candidate is still found.
            /// </summary>
            internal float LargestRadius;
            internal HashSet<Vector2s> Generated;
            /// <summary>
            /// Managed instances that existed when the stats were built; only unmanaged candidates
            /// are checked against them.
            /// </summary>
            internal ZoneSystem.LocationInstance[] Managed;
            internal int DenseRejected;
        }
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocationsTimeSliced", new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) })]
        private static class Selection
        {
            // Set while the original method is invoked for the fallback pass, so this postfix does
            // not wrap that enumerator again.
            private static bool _creatingFallback;
            [HarmonyPostfix]
            private static void Postfix(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg, MethodBase __originalMethod, ref IEnumerator __result)
            {
                // Every location is wrapped, managed or not, so unmanaged candidates are also kept
                // off managed footprints.
                if (!_creatingFallback) __result = Scope(__instance, location, timeSliceStopwatch, iterationsPkg, __originalMethod, __result);
            }
            private static int CountLocations(ZoneSystem system, ZoneSystem.ZoneLocation location)
            {
                // Counts placed instances by prefab name, including ones that existed before this
                // run.
                return system.GetLocationList().Count(instance => instance.m_location != null && instance.m_location.m_prefabName == location.m_prefabName);
            }
            // Sets stats as _selection only around each MoveNext and restores the previous value
            // before yielding. Other coroutines that run between frames therefore never see this
            // pass's stats. This wrapper does not dispose source; Scope does.
            private static IEnumerable RunSelection(IEnumerator source, SelectionStats stats)
            {
                while (true)
                {
                    SelectionStats previous = _selection;
                    _selection = stats;
                    bool moved;
                    try { moved = source.MoveNext(); }
                    finally { _selection = previous; }
                    if (!moved) yield break;
                    yield return source.Current;
                }
            }
            // Runs the game's selection in two passes. The first pass applies the dense flatness
            // test. A second pass without it follows only when the location is managed, still
            // below its quantity, not a unique location that already exists, and the dense test
            // rejected at least one spot. For example, quantity 5 with 3 placed and 12 dense
            // rejections runs the fallback; 3 placed with 0 rejections does not, since relaxing
            // the test could not help.
            private static IEnumerator Scope(ZoneSystem system, ZoneSystem.ZoneLocation location, Stopwatch stopwatch, ZPackage iterations, MethodBase method, IEnumerator source)
            {
                SelectionStats dense = CreateStats(system, location, true);
                try
                {
                    IEnumerator first = RunSelection(source, dense).GetEnumerator();
                    try { while (first.MoveNext()) yield return first.Current; }
                    finally { (first as IDisposable)?.Dispose(); }
                }
                finally { (source as IDisposable)?.Dispose(); }
                // Unmanaged locations stop after one pass; they only needed the conflict checks.
                if (Find(location) == null) yield break;
                int count = CountLocations(system, location);
                if (count >= location.m_quantity || (location.m_unique && count > 0) || dense.DenseRejected == 0)
                    yield break;

                // Reads the first pass's iteration count before the second pass runs, so the two
                // can be added together.
                iterations.SetPos(0);
                int completed = iterations.ReadInt();
                // A separate package receives the fallback's iteration count, so the count already
                // read is not overwritten.
                ZPackage temporary = new ZPackage();
                _creatingFallback = true;
                IEnumerator fallback;
                // Calls the original method through reflection. With _creatingFallback set, the
                // postfix returns the enumerator unwrapped, so there is no recursion.
                try { fallback = (IEnumerator)method.Invoke(system, new object[] { location, stopwatch, temporary }); }
                finally { _creatingFallback = false; }
                try
                {
                    SelectionStats normal = CreateStats(system, location, false);
                    IEnumerator rerun = RunSelection(fallback, normal).GetEnumerator();
                    try { while (rerun.MoveNext()) yield return rerun.Current; }
                    finally { (rerun as IDisposable)?.Dispose(); }
                }
                finally { (fallback as IDisposable)?.Dispose(); }
                temporary.SetPos(0);
                iterations.SetPos(0);
                // After the rewrite, the caller's package holds the summed iterations of both
                // passes and is rewound for reading.
                iterations.Write(completed + temporary.ReadInt());
                iterations.SetPos(0);
                // Recounts after the fallback; a shortfall is only logged and no further pass
                // runs.
                count = CountLocations(system, location);
                if (count < location.m_quantity)
                    _log.LogWarning($"Could not find enough suitable locations for {location.m_prefabName} ({count}/{location.m_quantity}).");
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetTerrainDelta")]
        private static class Suitability
        {
            [HarmonyPostfix]
            private static void Postfix(WorldGenerator __instance, Vector3 center, float radius, ref float delta)
            {
                SelectionStats selection = _selection;
                // Acts only while a selection pass is active, and only for calls whose radius is
                // exactly the location's exterior radius; every other GetTerrainDelta call is
                // untouched.
                if (selection == null || radius != selection.Location.m_exteriorRadius) return;
                ZoneSystem.ZoneLocation location = selection.Location;
                Definition definition = Find(location);
                // Candidates already outside the game's own delta range are left as they are; the
                // extra tests only judge candidates that would otherwise pass.
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) return;
                // Infinity puts an overlapping candidate above any finite maximum delta.
                if (Conflicts(selection, center, definition)) { delta = float.PositiveInfinity; return; }
                // The dense test applies only to managed definitions with a platform, and only in
                // the first pass.
                if (definition == null || !selection.PreferDense || definition.PlatformRadius <= 0f) return;
                // Measures the platform radius plus a 20-unit margin; for example, a platform of
                // 15 is tested over 35.
                radius = definition.PlatformRadius + SuitabilityMargin;
                NaturalTerrain terrain = new NaturalTerrain(__instance);
                // When PlatformRange reports failure against the location's maximum delta, the
                // candidate counts as a dense rejection and the measured spread replaces the
                // delta.
                if (!terrain.PlatformRange(center, radius, out float minimum, out float maximum, location.m_maxTerrainDelta))
                {
                    selection.DenseRejected++;
                    delta = maximum - minimum;
                    return;
                }
                // Otherwise the delta becomes the larger of the native delta and the platform
                // spread; for example, native 2 and spread 3.5 give 3.5.
                delta = Mathf.Max(delta, maximum - minimum);
            }
        }

        private const float TargetGradient = 0.20f;
        /// <summary>
        /// Upper limit on blend widths. It is passed to BlendProfile.Calculate and enforced, with a
        /// 0.01 tolerance, on decoded widths.
        /// </summary>
        private const float MaximumBlend = 150f;
        private const float SuitabilityMargin = 20f;
        private static readonly FieldInfo GeneratedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        /// <summary>
        /// True only while PlaceVegetation or GenerateVegPatch is running; the check patches do
        /// nothing outside those calls.
        /// </summary>
        private static bool _placingVegetation, _placingClutter;

        /// <summary>
        /// Compares only x and z, with exact float equality, so heights may differ but any
        /// horizontal difference makes the points different.
        /// </summary>
        private static bool SamePoint(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x, a.z).Equals(new Vector2(b.x, b.z));
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Tests horizontal distance strictly below the radius. For example, an offset of (3, 4)
        /// with radius 5 gives 25 &lt; 25, which is false.
        /// </summary>
        private static bool Inside(Vector3 a, Vector3 b, float radius)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz < radius * radius;
        }

        private static Site FindSite(string name, Vector3 center)
        {
            return Sites.Find(s => s.Name == name && SamePoint(s.Center, center));
        }

        /// <summary>
        /// One file per world UID under the BepInEx config folder. _siteWorld must be set before
        /// the file is read or saved.
        /// </summary>
        private static string SitePath => Path.Combine(Paths.ConfigPath, "MelteRo", "world_" + _siteWorld + ".terrain");

        /// <summary>
        /// Server-only reconciliation. It reloads the file when the world UID changed or no file
        /// has been loaded yet. When sites are dirty, it recollects them and replaces the list with
        /// a sorted copy. If the set changed, it saves, refreshes both old and new sites, and
        /// raises TerrainChanged; if only a file was just read, it refreshes the current sites.
        /// </summary>
        private static void EnsureSites()
        {
            if (ZNet.m_loadError || ZNet.instance == null || ZNet.World == null || !ZNet.instance.IsServer()
                || ZoneSystem.instance == null || WorldGenerator.instance == null)
                return;
            long uid = ZNet.instance.GetWorldUID();
            // Also true on the first call after a reset, because _siteFileLoaded is then false.
            bool loadedNow = _siteWorld != uid || !_siteFileLoaded;
            if (loadedNow) ReadSites(uid);
            if (!_sitesDirty) return;
            _sitesDirty = false;

            Site[] previous = Sites.ToArray();
            List<Site> candidates = CollectSites(previous, loadedNow);
            // Compares by reference. CollectSites reuses a saved object only when nothing about it
            // changed, so any new record, or a different count, counts as a change.
            bool changed = previous.Length != candidates.Count || candidates.Any(site => !previous.Contains(site));
            Sites.Clear();
            Sites.AddRange(candidates.OrderBy(s => s.Name, StringComparer.Ordinal).ThenBy(s => s.Center.x).ThenBy(s => s.Center.z));
            if (!changed)
            {
                if (loadedNow) RefreshTerrain(Sites);
                return;
            }
            SaveSites();
            // Old sites are refreshed as well, so ground left behind by a moved or removed site is
            // rebuilt.
            RefreshTerrain(previous.Concat(Sites));
            TerrainChanged?.Invoke();
        }

        /// <summary>
        /// Builds one site per managed location instance. A saved record is reused as is when its
        /// footprint settings match the definition and either the instance is not placed, or its
        /// yaw is known and no file was just read. Otherwise, placed instances take center and yaw
        /// from their anchor or location proxy, and unplaced smooth sites get a height from natural
        /// terrain. Every new record gets a freshly computed blend profile.
        /// </summary>
        private static List<Site> CollectSites(Site[] previous, bool loadedNow)
        {
            List<Site> result = new List<Site>();
            // Proxies are collected at most once per call, and anchors once per definition name.
            List<ZDO> proxies = null;
            Dictionary<string, List<ZDO>> anchorsByPrefab = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                Definition definition = Find(instance.m_location);
                if (definition == null) continue;
                Vector3 center = instance.m_position;
                Site saved = Array.Find(previous, s => s.Name == definition.Name && SamePoint(s.Center, center));
                BlueprintTerrain snapshot = definition.TerrainSnapshot;
                float offset = snapshot?.BaseOffset ?? 0f;
                bool unchanged = saved != null && saved.HasSnapshot == (snapshot != null) && saved.Smooth == definition.SmoothTerrain
                    && saved.PlatformRadius == definition.PlatformRadius && saved.ProtectionRadius == definition.ProtectionRadius
                    && saved.VegetationRadius == definition.VegetationRadius && saved.ClutterRadius == definition.ClutterRadius
                    && saved.BaseOffset == offset;
                if (unchanged && (!instance.m_placed || (!loadedNow && saved.Yaw.HasValue)))
                {
                    result.Add(saved);
                    continue;
                }
                // The saved yaw stays in use when no placed object is found.
                float? yaw = saved?.Yaw;
                if (instance.m_placed)
                {
                    ZDO proxy = null;
                    if (definition.IsAnchor != null && ZDOMan.instance != null)
                    {
                        if (!anchorsByPrefab.TryGetValue(definition.Name, out List<ZDO> anchors))
                        {
                            anchors = CollectAnchors(instance.m_location, definition);
                            anchorsByPrefab.Add(definition.Name, anchors);
                        }
                        // Anchors are moved to the spawn point, whose x and z are the instance's,
                        // so an exact x/z match picks this instance's anchor.
                        proxy = anchors.Find(z => SamePoint(z.GetPosition(), center));
                    }
                    if (proxy == null && ZDOMan.instance != null)
                    {
                        if (proxies == null) proxies = CollectZdos(ZoneSystem.instance.m_locationProxyPrefab.name);
                        // Falls back to the location proxy, matched by name hash and position.
                        proxy = FindProxy(definition.Name, center, proxies);
                    }
                    if (proxy != null)
                    {
                        // The placed object's position, height included, becomes the center, and
                        // its rotation supplies the yaw.
                        center = proxy.GetPosition();
                        yaw = proxy.GetRotation().eulerAngles.y;
                    }
                    else
                    {
                        // Keeps the saved center and its height. The warning is logged only after
                        // a fresh read or for a new site, so later recollections stay quiet.
                        if (saved != null) center = saved.Center;
                        if (loadedNow || saved == null)
                            _log.LogWarning($"Could not find the placed structure for {definition.Name}; retaining its saved location elevation.");
                    }
                }
                // A second reuse check: matching settings, center and yaw keep the saved record.
                // The exception is a placed site with no saved yaw right after a file read, which
                // is rebuilt.
                if (unchanged && saved.Center.Equals(center) && saved.Yaw.Equals(yaw) && (!instance.m_placed || saved.Yaw.HasValue || !loadedNow))
                {
                    result.Add(saved);
                    continue;
                }
                NaturalTerrain terrain = new NaturalTerrain(WorldGenerator.instance);
                // The height of an unplaced smooth site is the midpoint of the natural minimum and
                // maximum over the platform, but never below water level plus the location's
                // minimum altitude, taken as at least 0. For example, water at 30, minimum
                // altitude -5 and a range of 32 to 40 give 36.
                if (!instance.m_placed && definition.SmoothTerrain)
                {
                    terrain.PlatformRange(center, definition.PlatformRadius, out float minimum, out float maximum, float.PositiveInfinity, false);
                    center.y = Mathf.Max(ZoneSystem.instance.m_waterLevel + Mathf.Max(0f, instance.m_location.m_minAltitude), (minimum + maximum) * 0.5f);
                }
                Site site = new Site
                {
                    Name = definition.Name, Center = center, PlatformRadius = definition.PlatformRadius,
                    ProtectionRadius = definition.ProtectionRadius, VegetationRadius = definition.VegetationRadius,
                    ClutterRadius = definition.ClutterRadius, Smooth = definition.SmoothTerrain,
                    HasSnapshot = snapshot != null, BaseOffset = offset, Yaw = yaw
                };
                // The profile is computed around the center raised by the base offset, the same
                // point Apply flattens to.
                if (site.Smooth) site.BlendProfile = BlendProfile.Calculate(
                    center + Vector3.up * site.BaseOffset, site.PlatformRadius, TargetGradient, MaximumBlend, terrain);
                result.Add(site);
            }
            return result;
        }

        /// <summary>
        /// Loads the prefab to collect the names of its anchor children, then gathers every ZDO in
        /// the world whose prefab has one of those names. If inspection fails, the error is logged
        /// and the list is empty, so the caller falls back to proxies.
        /// </summary>
        private static List<ZDO> CollectAnchors(ZoneSystem.ZoneLocation location, Definition definition)
        {
            List<ZDO> result = new List<ZDO>();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                location.m_prefab.Load();
                try
                {
                    GameObject asset = location.m_prefab.Asset;
                    if (asset != null)
                        foreach (ZNetView view in asset.GetComponentsInChildren<ZNetView>(true))
                            if (definition.IsAnchor(view.gameObject)) names.Add(view.gameObject.name);
                }
                finally { location.m_prefab.Release(); }
            }
            catch (Exception exception) { _log.LogWarning($"Could not inspect anchors for {definition.Name}: {exception.Message}"); }
            foreach (string name in names) result.AddRange(CollectZdos(name));
            return result;
        }

        private static List<ZDO> CollectZdos(string prefab)
        {
            List<ZDO> result = new List<ZDO>();
            int index = 0;
            // Repeats the iterative query until it reports completion; index carries the progress
            // between calls.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, result, ref index)) { }
            return result;
        }

        private static ZDO FindProxy(string name, Vector3 center, List<ZDO> proxies)
        {
            // Proxies store the location's stable name hash, which is compared here along with the
            // x/z position.
            int hash = name.GetStableHashCode();
            return proxies.Find(z => z.GetInt(ZDOVars.s_location, 0) == hash && SamePoint(z.GetPosition(), center));
        }

        /// <summary>
        /// Resets state for the given world and marks sites dirty so a collection follows. Decode
        /// throws before anything is added, so a bad file leaves Sites empty to be rebuilt from the
        /// location list; a missing file does the same.
        /// </summary>
        private static void ReadSites(long uid)
        {
            Sites.Clear();
            _siteWorld = uid;
            _siteFileLoaded = true;
            _sitesDirty = true;
            try
            {
                if (File.Exists(SitePath)) Sites.AddRange(Decode(new ZPackage(File.ReadAllBytes(SitePath))));
            }
            catch (Exception e) { _log.LogWarning($"Could not load saved location terrain: {e.Message}"); }
        }

        /// <summary>
        /// Writes the whole encoding to a .tmp file and flushes it to disk. It then swaps the file
        /// in with File.Replace, keeping the previous file as .bak, or moves it into place when no
        /// file exists yet. Errors are logged, never thrown.
        /// </summary>
        private static void SaveSites()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SitePath));
                string temporary = SitePath + ".tmp";
                ZPackage packet = new ZPackage();
                Encode(packet);
                using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] array = packet.GetArray();
                    stream.Write(array, 0, array.Length);
                    stream.Flush(true);
                }
                if (File.Exists(SitePath))
                    File.Replace(temporary, SitePath, SitePath + ".bak");
                else
                    File.Move(temporary, SitePath);
            }
            catch (Exception e) { _log.LogError($"Could not save location terrain: {e.Message}"); }
        }

        /// <summary>
        /// Layout: format, count, then for each site the fields in fixed order. Yaw is written as a
        /// flag plus a value, and the blend widths as a length plus values. Decode must read them
        /// in the same order.
        /// </summary>
        private static void Encode(ZPackage packet)
        {
            packet.Write(TerrainFormat);
            packet.Write(Sites.Count);
            foreach (Site site in Sites)
            {
                packet.Write(site.Name);
                packet.Write(site.Center);
                packet.Write(site.PlatformRadius);
                packet.Write(site.ProtectionRadius);
                packet.Write(site.VegetationRadius);
                packet.Write(site.ClutterRadius);
                packet.Write(site.Smooth);
                packet.Write(site.HasSnapshot);
                packet.Write(site.BaseOffset);
                packet.Write(site.Yaw.HasValue);
                if (site.Yaw.HasValue) packet.Write(site.Yaw.Value);
                // Sites without a profile write zero widths, which is what DecodeProfile requires
                // for non-smooth sites.
                float[] array = site.BlendProfile?.GetWidths() ?? Array.Empty<float>();
                packet.Write(array.Length);
                foreach (float width in array) packet.Write(width);
            }
        }

        /// <summary>
        /// Reads formats 1 to 3. Fields missing from older formats get defaults: clutter radius 0,
        /// no snapshot, offset 0 and no yaw. Any invalid value throws InvalidDataException, so one
        /// bad record rejects the whole packet.
        /// </summary>
        private static List<Site> Decode(ZPackage packet)
        {
            int format = packet.ReadInt();
            if (format < 1 || format > TerrainFormat) throw new InvalidDataException("Unsupported location terrain format");
            int count = packet.ReadInt();
            if (count < 0) throw new InvalidDataException("Invalid location terrain count");
            List<Site> result = new List<Site>();
            for (int i = 0; i < count; i++)
            {
                Site site = new Site
                {
                    Name = packet.ReadString(), Center = packet.ReadVector3(), PlatformRadius = packet.ReadSingle(),
                    ProtectionRadius = packet.ReadSingle(), VegetationRadius = packet.ReadSingle(),
                    ClutterRadius = format >= TerrainFormat ? packet.ReadSingle() : 0f, Smooth = packet.ReadBool()
                };
                if (format >= 2)
                {
                    site.HasSnapshot = packet.ReadBool();
                    site.BaseOffset = packet.ReadSingle();
                    if (packet.ReadBool()) site.Yaw = packet.ReadSingle();
                }
                // Rejects NaN, infinite or negative values, names longer than 200 characters, and
                // smooth sites without a platform, matching the radius rules RegisterAsset
                // applies.
                if (!Finite(site.BaseOffset) || (site.Yaw.HasValue && !Finite(site.Yaw.Value)) || site.Name.Length > 200
                    || !Finite(site.Center.x) || !Finite(site.Center.y) || !Finite(site.Center.z)
                    || !Finite(site.PlatformRadius) || site.PlatformRadius < 0f
                    || !Finite(site.ProtectionRadius) || site.ProtectionRadius < 0f
                    || !Finite(site.VegetationRadius) || site.VegetationRadius < 0f
                    || !Finite(site.ClutterRadius) || site.ClutterRadius < 0f
                    || (site.Smooth && site.PlatformRadius <= 0f))
                    throw new InvalidDataException("Invalid location terrain footprint");
                site.BlendProfile = DecodeProfile(packet, site.Smooth);
                result.Add(site);
            }
            return result;
        }

        /// <summary>
        /// Smooth sites need 64 to 256 widths, each greater than 0 and at most 150.01; non-smooth
        /// sites need exactly zero. The test !(w &gt; 0) also rejects NaN.
        /// </summary>
        private static BlendProfile DecodeProfile(ZPackage packet, bool smooth)
        {
            int count = packet.ReadInt();
            if (smooth ? count < 64 || count > 256 : count != 0)
                throw new InvalidDataException("Invalid blend profile length");
            if (!smooth) return null;
            float[] widths = new float[count];
            for (int i = 0; i < count; i++)
            {
                widths[i] = packet.ReadSingle();
                if (!(widths[i] > 0f) || widths[i] > MaximumBlend + 0.01f) throw new InvalidDataException("Invalid blend width");
            }
            return new BlendProfile(widths);
        }

        /// <summary>
        /// Reconciles the sites, then serialises them; ReadTerrain is the matching reader.
        /// </summary>
        internal static void WriteTerrain(ZPackage packet)
        {
            EnsureSites();
            Encode(packet);
        }

        /// <summary>
        /// Replaces the site list wholesale from a packet. Trailing bytes reject it before anything
        /// is replaced. It refreshes old and new sites but does not save or mark the sites dirty.
        /// </summary>
        internal static void ReadTerrain(ZPackage packet)
        {
            List<Site> incoming = Decode(packet);
            if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Unexpected terrain data");
            Site[] previous = Sites.ToArray();
            Sites.Clear();
            Sites.AddRange(incoming);
            RefreshTerrain(previous.Concat(Sites));
        }

        /// <summary>
        /// Resets grass within each site's clutter radius and pokes every heightmap that overlaps a
        /// given site, so it rebuilds through the ApplyModifiers patches. When immediate is set,
        /// the poke uses 0 instead of 1. The sites are copied to an array because they are
        /// enumerated more than once.
        /// </summary>
        private static void RefreshTerrain(IEnumerable<Site> affected, bool immediate = false)
        {
            Site[] changed = affected.ToArray();
            if (ClutterSystem.instance != null)
                foreach (Site site in changed)
                    if (site.ClutterRadius > 0f) ClutterSystem.instance.ResetGrass(site.Center, site.ClutterRadius);
            foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
                if (map != null && changed.Any(site => Intersects(map, site))) map.Poke(immediate ? 0 : 1);
        }

        /// <summary>
        /// A square-against-square test on each axis using half the map size plus the site's outer
        /// radius, so it can report overlap near corners the circle does not reach. For example,
        /// width 64 and scale 1 give a half-size of 32; with an outer radius of 55, the site
        /// overlaps when both |dx| and |dz| are at most 87.
        /// </summary>
        private static bool Intersects(Heightmap map, Site site)
        {
            Vector3 position = map.transform.position;
            float halfSize = map.m_width * map.m_scale * 0.5f;
            return Mathf.Abs(position.x - site.Center.x) <= halfSize + site.OuterRadius
                && Mathf.Abs(position.z - site.Center.z) <= halfSize + site.OuterRadius;
        }

        /// <summary>
        /// The larger of the exterior and interior radius; managed locations also consider the
        /// configured exterior radius and the platform radius.
        /// </summary>
        private static float Footprint(ZoneSystem.ZoneLocation location)
        {
            Definition definition = Find(location);
            float radius = Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius);
            return definition == null ? radius
                : Mathf.Max(radius, definition.Config.ExteriorRadius, definition.PlatformRadius);
        }

        /// <summary>
        /// LargestRadius falls back to the maximum placement radius, 25, when there are no
        /// locations. Managed lists managed instances present at this moment.
        /// </summary>
        private static SelectionStats CreateStats(ZoneSystem system, ZoneSystem.ZoneLocation location, bool dense)
        {
            return new SelectionStats
            {
                System = system,
                Location = location,
                PreferDense = dense,
                LargestRadius = system.m_locations.Where(current => current != null).Select(Footprint).DefaultIfEmpty(Definition.MaximumPlacementRadius).Max(),
                Generated = (HashSet<Vector2s>)GeneratedZones.GetValue(system),
                Managed = system.GetLocationList().Where(current => Find(current.m_location) != null).ToArray()
            };
        }

        /// <summary>
        /// Unmanaged candidates are tested only against managed instances, using the sum of both
        /// footprints. Managed candidates scan every zone within their footprint plus LargestRadius
        /// for an instance whose footprint overlaps. For example, a footprint of 40 and a largest
        /// radius of 60 scan a square with a half-size of 100.
        /// </summary>
        private static bool Conflicts(SelectionStats stats, Vector3 center, Definition definition)
        {
            float radius = Footprint(stats.Location);
            if (definition == null)
                return stats.Managed.Any(existing => Inside(center, existing.m_position, radius + Footprint(existing.m_location)));
            float search = radius + stats.LargestRadius;
            Vector2s lowest = ZoneSystem.GetZone(center - new Vector3(search, 0f, search));
            Vector2s highest = ZoneSystem.GetZone(center + new Vector3(search, 0f, search));
            for (int z = lowest.y; z <= highest.y; z++)
                for (int x = lowest.x; x <= highest.x; x++)
                {
                    Vector2s zone = new Vector2s(x, z);
                    if (stats.System.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance)
                        && instance.m_location != null
                        && Inside(center, instance.m_position, radius + Footprint(instance.m_location)))
                        return true;

                    // Vanilla's radius inflation only covers already detected vanilla locations. A managed platform can
                    // exceed the native search, so also reject a currently generated but unselected zone it overlaps.
                    if (radius > definition.NativeRadius
                        && stats.Generated.Contains(zone)
                        && IntersectsZone(center, radius, zone))
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Measures from the center to the nearest point of the 64-unit zone square, whose
        /// half-size is 32. For example, a center 40 units east of the zone center on the same z
        /// gives dx 8, so the circle overlaps when the radius exceeds 8.
        /// </summary>
        private static bool IntersectsZone(Vector3 center, float radius, Vector2s zone)
        {
            Vector3 zoneCenter = ZoneSystem.GetZonePos(zone);
            float zoneHalf = 32f;
            float dx = Mathf.Max(0f, Mathf.Abs(center.x - zoneCenter.x) - zoneHalf);
            float dz = Mathf.Max(0f, Mathf.Abs(center.z - zoneCenter.z) - zoneHalf);
            return dx * dx + dz * dz < radius * radius;
        }

        /// <summary>
        /// Registered definitions keyed by location name with ordinal comparison; Find looks them
        /// up by prefab name.
        /// </summary>
        private static readonly Dictionary<string, Definition> Definitions = new Dictionary<string, Definition>(StringComparer.Ordinal);
        /// <summary>
        /// Raised after a change to the site set or a site's yaw has been saved.
        /// </summary>
        internal static event Action TerrainChanged;
        private static readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("MelteRo");
        /// <summary>
        /// Non-null only during a MoveNext of a wrapped selection enumerator.
        /// </summary>
        private static SelectionStats _selection;

        private static bool IsRegistered(string name)
        {
            return Definitions.ContainsKey(name);
        }

        /// <summary>
        /// Returns null for a null location, a null prefab name or an unregistered name.
        /// </summary>
        private static Definition Find(ZoneSystem.ZoneLocation location)
        {
            return location != null && location.m_prefabName != null && Definitions.TryGetValue(location.m_prefabName, out Definition definition) ? definition : null;
        }

        /// <summary>
        /// Null arguments throw. An already registered name returns true without looking at config.
        /// Any other failure is logged and returns false. Prefab locations must keep VerticalOffset
        /// at 0 and have a root without a ZNetView. A terrain snapshot is read from
        /// config.BlueprintPath.
        /// </summary>
        public static bool Register(GameObject prefab, LocationOptions config)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (IsRegistered(prefab.name)) return true;
            try
            {
                if (config.VerticalOffset != 0f)
                    throw new ArgumentOutOfRangeException(nameof(config.VerticalOffset), "Set the vertical offset in the prefab itself. This option applies to blueprint structures.");
                if (prefab.GetComponent<ZNetView>() != null)
                    throw new ArgumentException("The location prefab must have a non-networked root.", nameof(prefab));
                Definition definition = new Definition(prefab.name, config);
                ReadBlueprintTerrain(definition, config.BlueprintPath);
                return RegisterAsset(definition, () => ZoneManager.Instance.CreateLocationContainer(prefab), true);
            }
            catch (Exception exception) { return RegistrationError(prefab.name, exception); }
        }

        /// <summary>
        /// Null config or a blank name throws. The terrain snapshot comes from config.BlueprintPath
        /// when set, otherwise from the structure's own blueprint path.
        /// </summary>
        public static bool Register(string name, string blueprintPath, LocationOptions config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Location name is required.", nameof(name));
            if (IsRegistered(name)) return true;
            try
            {
                if (string.IsNullOrWhiteSpace(blueprintPath))
                    throw new ArgumentException("Blueprint path is required.", nameof(blueprintPath));
                if (!Finite(config.VerticalOffset)) throw new ArgumentOutOfRangeException(nameof(config.VerticalOffset));
                Definition definition = new Definition(name, config);
                ReadBlueprintTerrain(definition, config.BlueprintPath ?? blueprintPath);
                return RegisterAsset(definition, () => CreateBlueprintContainer(name, blueprintPath, config.VerticalOffset), false);
            }
            catch (Exception exception) { return RegistrationError(name, exception); }
        }

        /// <summary>
        /// Logs the innermost exception's message and reports failure to the caller.
        /// </summary>
        private static bool RegistrationError(string name, Exception exception)
        {
            _log.LogError($"Could not register location '{name}': {exception.GetBaseException().Message}");
            return false;
        }

        /// <summary>
        /// Does nothing unless height or paint is requested. A snapshot can only enlarge the
        /// platform; for example, a platform of 10 and a snapshot radius of 18 give 18.
        /// </summary>
        private static void ReadBlueprintTerrain(Definition definition, string path)
        {
            LocationOptions config = definition.Config;
            if (!config.TerrainHeight && !config.TerrainPaint) return;
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A terrain blueprint path is required.", nameof(path));
            BlueprintTerrain snapshot = BlueprintTerrain.Read(path, config.TerrainHeight, config.TerrainPaint);
            definition.TerrainSnapshot = snapshot;
            if (snapshot != null) definition.PlatformRadius = Mathf.Max(definition.PlatformRadius, snapshot.Radius);
        }

        /// <summary>
        /// When populating from the blueprint fails, the new container is destroyed and the
        /// exception rethrown.
        /// </summary>
        private static GameObject CreateBlueprintContainer(string name, string path, float offset)
        {
            GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
            try
            {
                BlueprintLocation.Populate(container, path, offset);
                return container;
            }
            catch
            {
                UnityEngine.Object.Destroy(container);
                throw;
            }
        }

        /// <summary>
        /// Validates the radii, creates the container and builds the custom location with the
        /// native radius written into config. While it is built, vegetation clearing is turned off
        /// when a vegetation radius is set, since VegetationCheck covers that area. The game's
        /// no-build flag is turned off when a protection radius is set, since the Protection patch
        /// covers it. The finally restores the caller's config and destroys the container whenever
        /// the location was not added.
        /// </summary>
        private static bool RegisterAsset(Definition definition, Func<GameObject> create, bool fixReference)
        {
            if (!Finite(definition.PlatformRadius) || definition.PlatformRadius < 0 || !Finite(definition.ProtectionRadius)
                || definition.ProtectionRadius < 0 || !Finite(definition.VegetationRadius) || definition.VegetationRadius < 0
                || !Finite(definition.ClutterRadius) || definition.ClutterRadius < 0)
                throw new ArgumentOutOfRangeException(nameof(definition), "Invalid location radius.");
            if (definition.SmoothTerrain && definition.PlatformRadius <= 0)
                throw new ArgumentException("Terrain smoothing requires a platform radius.");
            // Checked again after validation, so an already registered name returns true before
            // any container is created.
            if (IsRegistered(definition.Name)) return true;
            GameObject container = create();
            if (definition.Config.ProtectPieces) container.AddComponent<PieceProtection>();
            float natural = definition.Config.ExteriorRadius;
            bool clearArea = definition.Config.ClearArea;
            bool added = false;
            try
            {
                definition.Config.ExteriorRadius = definition.NativeRadius;
                if (definition.VegetationRadius > 0) definition.Config.ClearArea = false;
                CustomLocation location = new CustomLocation(container, fixReference, definition.Config);
                location.ZoneLocation.m_biomeArea = definition.Config.BiomeArea;
                location.ZoneLocation.m_exteriorRadius = definition.NativeRadius;
                location.Location.m_exteriorRadius = definition.NativeRadius;
                if (definition.VegetationRadius > 0)
                {
                    location.ZoneLocation.m_clearArea = false;
                    location.Location.m_clearArea = false;
                }
                if (definition.ProtectionRadius > 0) location.Location.m_noBuild = false;
                // Restored before AddCustomLocation as well as in the finally.
                definition.Config.ExteriorRadius = natural;
                added = ZoneManager.Instance.AddCustomLocation(location);
                if (!added) return false;
            }
            finally
            {
                definition.Config.ExteriorRadius = natural;
                definition.Config.ClearArea = clearArea;
                if (!added) UnityEngine.Object.Destroy(container);
            }

            Definitions.Add(definition.Name, definition);
            _sitesDirty = true;
            // Sites saved under this name can now be stamped, so their heightmaps are refreshed.
            if (definition.TerrainSnapshot != null) RefreshTerrain(Sites.Where(site => site.Name == definition.Name));
            return true;
        }

        /// <summary>
        /// A null snapshot counts as success. It returns false when the game systems are not ready
        /// or RuntimeTerrain cannot apply yet, and a position or rotation that is NaN or infinite
        /// throws.
        /// </summary>
        internal static bool ApplyBlueprintTerrain(BlueprintTerrain snapshot, Vector3 origin, Quaternion rotation)
        {
            if (snapshot == null) return true;
            if (ZoneSystem.instance == null || ZNet.instance == null) return false;
            if (!Finite(origin.x) || !Finite(origin.y) || !Finite(origin.z) || !Finite(rotation.eulerAngles.y))
                throw new ArgumentException("The blueprint position or rotation is invalid.");
            return RuntimeTerrain.Apply(snapshot.Heights, snapshot.Paint, origin, rotation.eulerAngles.y);
        }

        /// <summary>
        /// Takes the first loaded, non-distant heightmap that contains the point and yields a
        /// height.
        /// </summary>
        internal static bool TryGround(Vector3 point, out float height)
        {
            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
                if (map != null && !map.IsDistantLod && map.IsPointInside(point) && map.GetWorldHeight(point, out height))
                    return true;
            height = 0f;
            return false;
        }

        /// <summary>
        /// Runs once per heightmap pass. For each overlapping site, it flattens and blends first,
        /// then stamps the snapshot; later sites in the sorted list overwrite earlier ones where
        /// they overlap. A snapshot is skipped while its yaw is unknown.
        /// </summary>
        private static void ApplyManagedTerrain(Heightmap map)
        {
            foreach (Site site in Sites)
            {
                if ((!site.Smooth && !site.HasSnapshot) || !Intersects(map, site)) continue;
                if (site.Smooth) Apply(map, site.Center + Vector3.up * site.BaseOffset, site.PlatformRadius, site.BlendProfile);
                if (site.HasSnapshot && site.Yaw.HasValue && Definitions.TryGetValue(site.Name, out Definition definition))
                    ApplySnapshot(map, site, definition.TerrainSnapshot);
            }
        }

        /// <summary>
        /// Origin is the map's minimum corner: its transform position minus half its size. Heights
        /// are written relative to the site center expressed in map space; for example, a center y
        /// of 40 and a map y of 0 give a datum of 40, so a sample of 2 becomes 42. Sample receives
        /// the current height relative to the datum and writes only where it returns true.
        /// </summary>
        private static void ApplySnapshot(Heightmap map, Site site, BlueprintTerrain snapshot)
        {
            if (snapshot == null) return;
            Vector3 corner = map.transform.position;
            float halfSize = map.m_width * map.m_scale * 0.5f;
            Vector3 origin = corner - new Vector3(halfSize, 0f, halfSize);
            if (snapshot.Heights != null)
            {
                Quaternion toGrid = snapshot.Heights.ToGrid(site.Yaw.Value);
                float datum = site.Center.y - corner.y;
                for (int z = 0; z <= map.m_width; z++)
                    for (int x = 0; x <= map.m_width; x++)
                    {
                        Vector3 position = origin + new Vector3(x * map.m_scale, 0f, z * map.m_scale) - site.Center;
                        if (snapshot.Heights.Sample(position, toGrid, map.GetHeight(x, z) - datum, out float value))
                            map.SetHeight(x, z, datum + value);
                    }
            }
            if (snapshot.Paint != null)
            {
                Quaternion toGrid = snapshot.Paint.ToGrid(site.Yaw.Value);
                // Visits every pixel of the paint mask at its world position; mask.Apply then
                // uploads the changed pixels.
                Texture2D mask = map.GetPaintMask();
                int width = mask.width, height = mask.height;
                for (int z = 0; z < height; z++)
                    for (int x = 0; x < width; x++)
                    {
                        Vector3 position = map.VertexMaskToWorld(x, z) - site.Center;
                        if (snapshot.Paint.Sample(position, toGrid, map.GetPaintMask(x, z), out Color color))
                            mask.SetPixel(x, z, color);
                    }
                mask.Apply();
            }
        }

        /// <summary>
        /// Flattens vertices within inner to the datum and blends vertices between inner and inner
        /// plus the profile width in their direction; vertices beyond that are untouched. The loop
        /// covers only grid indices inside the outer square, clamped to 0 to width. For example,
        /// with inner 20, a width of 30 and a distance of 35, t is 0.5 and the height becomes
        /// Lerp(datum, current, Weight(0.5)).
        /// </summary>
        private static void Apply(Heightmap map, Vector3 center, float inner, BlendProfile profile)
        {
            Vector3 position = map.transform.position;
            float outer = inner + (profile?.Maximum ?? 0f);
            float scale = map.m_scale;
            int width = map.m_width;
            float half = width * scale * 0.5f;
            float originX = position.x - half, originZ = position.z - half;
            // Heights on the map are relative to its transform, so the target is converted into
            // that space.
            float datum = center.y - position.y;
            int minX = Mathf.Max(0, Mathf.CeilToInt((center.x - outer - originX) / scale));
            int maxX = Mathf.Min(width, Mathf.FloorToInt((center.x + outer - originX) / scale));
            int minZ = Mathf.Max(0, Mathf.CeilToInt((center.z - outer - originZ) / scale));
            int maxZ = Mathf.Min(width, Mathf.FloorToInt((center.z + outer - originZ) / scale));
            for (int z = minZ; z <= maxZ; z++)
            {
                float dz = originZ + z * scale - center.z;
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = originX + x * scale - center.x;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > outer) continue;
                    if (distance <= inner) { map.SetHeight(x, z, datum); continue; }
                    if (profile == null) continue;
                    float blendWidth = profile.Width(dx, dz);
                    if (distance >= inner + blendWidth) continue;
                    float blend = BlendProfile.Weight((distance - inner) / blendWidth);
                    float value = Mathf.Lerp(datum, map.GetHeight(x, z), blend);
                    map.SetHeight(x, z, value);
                }
            }
        }

        /// <summary>
        /// Writes snapshot terrain into the terrain compilers' saved data through reflection, as a
        /// terrain edit would. It works in three phases. First it collects per-map patches,
        /// returning false if any covered zone is not fully loaded. Then it claims each compiler
        /// and fetches its arrays. Only after that does it change the saved data.
        /// </summary>
        private static class RuntimeTerrain
        {
            private static readonly FieldInfo ModifiedHeight = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
            private static readonly FieldInfo LevelDelta = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
            private static readonly FieldInfo SmoothDelta = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
            private static readonly FieldInfo ModifiedPaint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
            private static readonly FieldInfo PaintMask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
            private static readonly FieldInfo SnowSettled = AccessTools.Field(typeof(TerrainComp), "m_snowSettled");
            private static readonly FieldInfo Operations = AccessTools.Field(typeof(TerrainComp), "m_operations");
            private static readonly FieldInfo LastOpPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
            private static readonly FieldInfo LastOpRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
            private static readonly MethodInfo Load = AccessTools.Method(typeof(TerrainComp), "CheckLoad");
            private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save", new[] { typeof(bool) });

            /// <summary>
            /// Edits for one heightmap, keyed by vertex index row * (width + 1) + column.
            /// </summary>
            private sealed class Patch
            {
                internal Heightmap Map;
                internal TerrainComp Compiler;
                internal bool[] HeightFlags, PaintFlags, Snow;
                internal float[] Levels, Smooth;
                internal Color[] Mask;
                internal readonly Dictionary<int, float> Heights = new Dictionary<int, float>();
                internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
            }

            internal static bool Apply(BlueprintTerrain.Grid<float> heights, BlueprintTerrain.Grid<Color> paint, Vector3 origin, float yaw)
            {
                // Every reflected member needed by the requested kinds of data must exist, or the
                // call throws before touching anything.
                if (Load == null || Save == null || Operations == null || LastOpPoint == null || LastOpRadius == null
                    || (heights != null && (ModifiedHeight == null || LevelDelta == null || SmoothDelta == null))
                    || (paint != null && (ModifiedPaint == null || PaintMask == null || SnowSettled == null)))
                    throw new InvalidOperationException("This Valheim version does not support the required terrain editing methods.");

                Vector3 minimum = Vector3.zero, maximum = Vector3.zero;
                // Bounds around the origin after rotating by yaw; when both grids exist, the union
                // of the two is used.
                heights?.Bounds(yaw, out minimum, out maximum);
                if (paint != null)
                {
                    paint.Bounds(yaw, out Vector3 paintMinimum, out Vector3 paintMaximum);
                    minimum = heights == null ? paintMinimum : Vector3.Min(minimum, paintMinimum);
                    maximum = heights == null ? paintMaximum : Vector3.Max(maximum, paintMaximum);
                }
                // Pads the bounds by one unit on each side before converting them to zones.
                Vector2s minimumZone = ZoneSystem.GetZone(origin + minimum - new Vector3(1f, 0f, 1f));
                Vector2s maximumZone = ZoneSystem.GetZone(origin + maximum + new Vector3(1f, 0f, 1f));
                Quaternion heightGrid = heights?.ToGrid(yaw) ?? Quaternion.identity;
                Quaternion paintGrid = paint?.ToGrid(yaw) ?? Quaternion.identity;
                List<Patch> patches = new List<Patch>();
                for (int z = minimumZone.y; z <= maximumZone.y; z++)
                    for (int x = minimumZone.x; x <= maximumZone.x; x++)
                    {
                        Vector2s zone = new Vector2s(x, z);
                        // Apply only complete terrain surfaces. GetAndCreateTerrainCompiler can
                        // otherwise synchronously load distant terrain near spawn and stall it.
                        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
                        Heightmap map = Heightmap.FindHeightmap(ZoneSystem.GetZonePos(zone));
                        // Any missing map, distant map or map without a paint mask aborts the
                        // whole apply before any saved data is changed.
                        if (map == null || map.IsDistantLod || map.GetPaintMask() == null) return false;
                        Patch patch = new Patch { Map = map };
                        int width = map.m_width + 1;
                        Vector3 corner = map.transform.position;
                        float half = map.m_width * map.m_scale * 0.5f;
                        for (int row = 0; row < width; row++)
                            for (int column = 0; column < width; column++)
                            {
                                int index = row * width + column;
                                if (heights != null)
                                {
                                    Vector3 position = corner + new Vector3(column * map.m_scale - half, 0f, row * map.m_scale - half) - origin;
                                    // A vertex gets a height only when both the nearest and the
                                    // interpolated samples succeed. The target is stored relative
                                    // to the map; for example, an origin y of 30, a value of 2 and
                                    // a map y of 0 give 32.
                                    if (heights.SampleNearest(position, heightGrid, out float datum)
                                        && heights.Sample(position, heightGrid, datum, out float value))
                                        patch.Heights.Add(index, origin.y + value - corner.y);
                                }
                                if (paint != null && paint.SampleNearest(map.VertexMaskToWorld(column, row) - origin, paintGrid, out Color color))
                                    patch.Colors.Add(index, color);
                            }
                        if (patch.Heights.Count > 0 || patch.Colors.Count > 0) patches.Add(patch);
                    }
                // Every patch must get a compiler owned here and arrays of the grid's size before
                // any saved array is written.
                foreach (Patch patch in patches)
                {
                    patch.Compiler = patch.Map.GetAndCreateTerrainCompiler();
                    if (patch.Compiler == null) return false;
                    ZNetView view = patch.Compiler.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) return false;
                    // Claims ownership only when the compiler is unowned; when another peer owns
                    // it, the apply gives up with false.
                    if (!view.HasOwner()) view.ClaimOwnership();
                    if (!patch.Compiler.IsOwner()) return false;
                    Load.Invoke(patch.Compiler, null);
                    // The compiler keeps one entry per vertex; for example, a width of 64 gives 65
                    // * 65 = 4225.
                    int count = (patch.Map.m_width + 1) * (patch.Map.m_width + 1);
                    if (patch.Heights.Count > 0)
                    {
                        patch.HeightFlags = GetArray<bool>(ModifiedHeight, patch.Compiler, count);
                        patch.Levels = GetArray<float>(LevelDelta, patch.Compiler, count);
                        patch.Smooth = GetArray<float>(SmoothDelta, patch.Compiler, count);
                        patch.Map.Poke(0);
                    }
                    if (patch.Colors.Count > 0)
                    {
                        patch.PaintFlags = GetArray<bool>(ModifiedPaint, patch.Compiler, count);
                        patch.Mask = GetArray<Color>(PaintMask, patch.Compiler, count);
                        patch.Snow = GetArray<bool>(SnowSettled, patch.Compiler, count);
                    }
                }
                foreach (Patch patch in patches)
                {
                    int width = patch.Map.m_width + 1;
                    foreach (KeyValuePair<int, float> edit in patch.Heights)
                    {
                        int index = edit.Key;
                        float current = patch.Map.GetHeight(index % width, index / width);
                        // The new level is the old level plus the old smooth delta plus target
                        // minus current height, with the smooth delta folded in and then zeroed.
                        // For example, level 1, smooth 0.5, target 10 and current 4 give 7.5. The
                        // result is clamped to the range -8 to 8.
                        patch.Levels[index] = Mathf.Clamp(patch.Levels[index] + patch.Smooth[index] + edit.Value - current, -8f, 8f);
                        patch.Smooth[index] = 0f;
                        patch.HeightFlags[index] = true;
                    }
                    foreach (KeyValuePair<int, Color> edit in patch.Colors)
                    {
                        patch.PaintFlags[edit.Key] = true;
                        patch.Mask[edit.Key] = edit.Value;
                        // Painted vertices also have their settled-snow flag cleared.
                        patch.Snow[edit.Key] = false;
                    }
                    Vector3 center = patch.Map.transform.position;
                    float radius = patch.Map.m_width * patch.Map.m_scale * 0.5f;
                    // Counts one more operation, sets the last operation's point and radius to
                    // cover the whole map, and saves.
                    Operations.SetValue(patch.Compiler, (int)Operations.GetValue(patch.Compiler) + 1);
                    LastOpPoint.SetValue(patch.Compiler, center);
                    LastOpRadius.SetValue(patch.Compiler, radius);
                    Save.Invoke(patch.Compiler, new object[] { false });
                    patch.Map.Poke(1, patch.Heights.Count == 0);
                    if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(center, radius);
                }
                return true;
            }

            /// <summary>
            /// Returns the compiler's array only when it has exactly one entry per vertex;
            /// otherwise it throws.
            /// </summary>
            private static T[] GetArray<T>(FieldInfo field, TerrainComp compiler, int length)
            {
                if (field.GetValue(compiler) is T[] array && array.Length == length) return array;
                throw new InvalidOperationException("Saved terrain data does not match the loaded terrain grid.");
            }
        }

        // Temporarily stop Valheim's random vegetation placement inside a managed
        // platform while leaving natural terrain outside untouched.
        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        private static class VegetationScope
        {
            /// <summary>
            /// Saves the outer flag and sets it; the finalizer restores it even when placement
            /// throws.
            /// </summary>
            [HarmonyPrefix] private static void Prefix(out bool __state) { __state = _placingVegetation; _placingVegetation = true; }
            [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, bool __state) { _placingVegetation = __state; return __exception; }
        }

        [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
        private static class VegetationCheck
        {
            [HarmonyPostfix] private static void Postfix(Vector3 point, ref bool __result)
            {
                // Only widens the result: during vegetation placement, points inside any site's
                // vegetation radius count as a clear area.
                if (__result || !_placingVegetation) return;
                __result = Sites.Any(site => Inside(point, site.Center, site.VegetationRadius));
            }
        }

        [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
        private static class ClutterScope
        {
            [HarmonyPrefix] private static void Prefix(out bool __state) { __state = _placingClutter; _placingClutter = true; }
            [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, bool __state) { _placingClutter = __state; return __exception; }
        }

        [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
        private static class ClutterCheck
        {
            [HarmonyPostfix] private static void Postfix(Vector3 p, ref bool __result)
            {
                // During clutter generation, ground inside a site's clutter radius reports
                // failure, so no grass is placed there.
                if (!__result || !_placingClutter) return;
                foreach (Site site in Sites)
                    if (site.ClutterRadius > 0 && Inside(p, site.Center, site.ClutterRadius))
                    { __result = false; return; }
            }
        }

        [HarmonyPatch(typeof(Heightmap), "ApplyModifier")]
        private static class ClearedTerrainPaint
        {
            [HarmonyPrefix]
            private static void Prefix(TerrainModifier modifier, out bool __state)
            {
                // Paint clearing by a non-player modifier inside a vegetation radius is turned off
                // for this one call. The finalizer turns it back on, even when the call throws.
                __state = modifier.m_paintCleared && !modifier.m_playerModifiction
                    && Sites.Any(site => Inside(modifier.transform.position, site.Center, site.VegetationRadius));
                if (__state) modifier.m_paintCleared = false;
            }
            [HarmonyFinalizer] private static Exception Finalizer(TerrainModifier modifier, bool __state, Exception __exception)
            { if (__state) modifier.m_paintCleared = true; return __exception; }
        }

        // Keeps the managed platform visible until nearby world edits finish rebuilding it.
        private sealed class TerrainPass
        {
            internal Heightmap Map;
            /// <summary>
            /// The last enabled, non-player modifier that affects this map, in the order
            /// GetAllInstances returns them.
            /// </summary>
            internal TerrainModifier LastWorldModifier;
        }

        private static TerrainPass _terrainPass;

        [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
        private static class PersistentBlend
        {
            /// <summary>
            /// Does nothing when no smooth or snapshot site touches the map. With no world
            /// modifiers on the map, managed terrain is applied right away in the prefix. Otherwise
            /// it is deferred until that last world modifier has been applied.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Heightmap __instance, out TerrainPass __state)
            {
                __state = _terrainPass;
                _terrainPass = null;
                if (!Sites.Any(site => (site.Smooth || site.HasSnapshot) && Intersects(__instance, site))) return;
                TerrainModifier last = null;
                foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
                    if (modifier.enabled && !modifier.m_playerModifiction && __instance.TerrainVSModifier(modifier))
                        last = modifier;
                if (last == null)
                    ApplyManagedTerrain(__instance);
                else
                    _terrainPass = new TerrainPass { Map = __instance, LastWorldModifier = last };
            }
            /// <summary>
            /// Restores the outer pass so that nested or failing rebuilds leave the state as it
            /// was.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(TerrainPass __state, Exception __exception)
            { _terrainPass = __state; return __exception; }
        }

        [HarmonyPatch(typeof(Heightmap), "ApplyModifier")]
        private static class WorldTerrainBoundary
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Heightmap __instance, TerrainModifier modifier)
            {
                // Fires once, only for the recorded map and modifier; clearing the pass first
                // stops a second application. The last priority lets other postfixes run first.
                if (_terrainPass == null || _terrainPass.Map != __instance || _terrainPass.LastWorldModifier != modifier) return;
                _terrainPass = null;
                ApplyManagedTerrain(__instance);
            }
        }
    }
}
