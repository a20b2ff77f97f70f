/*
 * Stand-in for the game's world layout: Vector2s zone coordinates, WorldGenerator (natural heights
 * from a function the host chooses, terrain delta over a disc), ZoneSystem (registered locations,
 * placed instances, a plain location generation loop, zone spawning with heightmap, locations,
 * vegetation and grass), Location (no-build areas of spawned locations) and SoftReference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object other) => other is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

/// <summary>
/// A reference to an asset that is loaded on demand; invalid when it names no asset. The asset is
/// always held in memory here, so Load and Release have nothing to do.
/// </summary>
public struct SoftReference<T> where T : UnityEngine.Object
{
    public SoftReference(T asset) { Asset = asset; }
    public T Asset { get; }
    public bool IsValid => Asset != null;
    public void Load() { }
    public void Release() { }
}

public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly Func<float, float, float> m_height;
    public WorldGenerator(Func<float, float, float> height) { m_height = height; }

    public float GetHeight(Vector3 point) => m_height(point.x, point.z);

    /// <summary>The spread of natural heights over the centre and twelve points on the disc's edge and half radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTerrainDelta(Vector3 center, float radius, out float delta)
    {
        float minimum = GetHeight(center), maximum = minimum;
        for (int i = 0; i < 12; i++)
        {
            float angle = i * Mathf.PI / 6f, distance = i % 2 == 0 ? radius : radius * 0.5f;
            float height = GetHeight(center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance);
            minimum = Mathf.Min(minimum, height);
            maximum = Mathf.Max(maximum, height);
        }
        delta = maximum - minimum;
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public sealed class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public int m_quantity = 1;
        public bool m_unique;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;
        public float m_minAltitude;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 10f;
        public bool m_clearArea = true;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
    }

    public sealed class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public sealed class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    /// <summary>Raised when a zone system starts, so location providers can add their locations.</summary>
    public static event Action<ZoneSystem> Started;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public GameObject m_locationProxyPrefab;
    public float m_waterLevel = 30f;
    /// <summary>Locations are generated in the zones up to this many zones from the world's centre.</summary>
    public int m_worldZones = 6;

    private void Awake()
    {
        instance = this;
        m_locationProxyPrefab = ZNetScene.instance.GetPrefab("_LocationProxy");
        Started?.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
    internal static Vector3 GetZoneCorner(Vector2s zone) => GetZonePos(zone) - new Vector3(ZoneSize / 2f, 0f, ZoneSize / 2f);

    public List<LocationInstance> GetLocationList() => m_locationInstances.Values.ToList();
    public bool IsZoneLoaded(Vector2s zone) => Heightmap.FindHeightmap(GetZonePos(zone)) != null;
    internal HashSet<Vector2s> GeneratedZones => m_generatedZones;

    internal void Load(World world)
    {
        m_locationInstances.Clear();
        foreach ((string name, Vector3 position, bool placed) in world.m_locations)
        {
            ZoneLocation location = m_locations.Find(l => l.m_prefabName == name);
            if (location != null)
                m_locationInstances[GetZone(position)] = new LocationInstance { m_location = location, m_position = position, m_placed = placed };
        }
        m_generatedZones = new HashSet<Vector2s>(world.m_generatedZones);
    }

    /// <summary>The game's loop: forgets unplaced instances, then runs the time-sliced generation of every location.</summary>
    public void GenerateLocations()
    {
        ClearNonPlacedLocations();
        foreach (ZoneLocation location in m_locations.ToArray())
        {
            if (!location.m_enable || location.m_quantity <= 0) continue;
            ZPackage iterations = new ZPackage();
            IEnumerator generation = GenerateLocationsTimeSliced(location, Stopwatch.StartNew(), iterations);
            while (generation.MoveNext()) { }
        }
    }

    /// <summary>
    /// Walks the zones outward from the world's centre, judging each free zone's centre by altitude and
    /// terrain delta, until the quantity is placed; the number of zones tried goes to position 0 of iterationsPkg.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        int target = location.m_unique ? 1 : location.m_quantity;
        int placed = m_locationInstances.Values.Count(i => i.m_location == location), iterations = 0;
        IEnumerable<Vector2s> zones =
            from x in Enumerable.Range(-m_worldZones, m_worldZones * 2 + 1)
            from y in Enumerable.Range(-m_worldZones, m_worldZones * 2 + 1)
            orderby x * x + y * y, x, y
            select new Vector2s(x, y);
        foreach (Vector2s zone in zones)
        {
            if (placed >= target) break;
            iterations++;
            if (m_locationInstances.ContainsKey(zone)) continue;
            Vector3 point = GetZonePos(zone);
            point.y = WorldGenerator.instance.GetHeight(point);
            if (point.y - m_waterLevel < location.m_minAltitude) continue;
            WorldGenerator.instance.GetTerrainDelta(point, location.m_exteriorRadius, out float delta);
            if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;
            RegisterLocation(location, point, false);
            placed++;
            if (timeSliceStopwatch.ElapsedMilliseconds > 100) { yield return null; timeSliceStopwatch.Restart(); }
        }
        iterationsPkg.SetPos(0);
        iterationsPkg.Write(iterations);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated) =>
        m_locationInstances[GetZone(pos)] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearNonPlacedLocations()
    {
        foreach (Vector2s zone in m_locationInstances.Where(pair => !pair.Value.m_placed).Select(pair => pair.Key).ToArray())
            m_locationInstances.Remove(zone);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUnplacedLocations(ZoneLocation location)
    {
        foreach (Vector2s zone in m_locationInstances.Where(pair => !pair.Value.m_placed && pair.Value.m_location == location).Select(pair => pair.Key).ToArray())
            m_locationInstances.Remove(zone);
    }

    /// <summary>Loads a zone: its heightmap, then, the first time, its location and vegetation, then its grass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zone, SpawnMode mode = SpawnMode.Full)
    {
        if (IsZoneLoaded(zone)) return false;
        GameObject root = new GameObject($"Zone {zone}");
        root.transform.position = GetZonePos(zone);
        root.AddComponent<Heightmap>().Poke(0);
        if (!m_generatedZones.Contains(zone))
        {
            if (m_locationInstances.TryGetValue(zone, out LocationInstance instance) && !instance.m_placed)
            {
                // Each zone gets its own steady yaw, in steps of 22.5 degrees.
                Quaternion rotation = Quaternion.Euler(0f, new System.Random(zone.x * 7919 + zone.y).Next(16) * 22.5f, 0f);
                SpawnLocation(instance.m_location, zone.x * 7919 + zone.y, instance.m_position, rotation, mode);
                instance.m_placed = true;
            }
            PlaceVegetation(zone, root.transform);
            m_generatedZones.Add(zone);
        }
        ClutterSystem.instance?.GenerateVegPatch(zone);
        return true;
    }

    /// <summary>Spawns the location's prefab and, unless in client mode, its networked proxy holding the location's name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode)
    {
        location.m_prefab.Load();
        try
        {
            GameObject spawned = Instantiate(location.m_prefab.Asset, pos, rot);
            // Networked objects stand on their own in the world, apart from the location's root.
            foreach (ZNetView view in spawned.GetComponentsInChildren<ZNetView>()) view.transform.SetParent(null, true);
            if (mode != SpawnMode.Client)
                Instantiate(m_locationProxyPrefab, pos, rot).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, location.m_prefabName.GetStableHashCode());
            return spawned;
        }
        finally { location.m_prefab.Release(); }
    }

    /// <summary>A bush every 8 units on the zone's grid, except inside the clear areas of nearby location instances.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zone, Transform root)
    {
        List<ClearArea> areas = m_locationInstances.Values
            .Where(i => i.m_location.m_clearArea && Math.Abs(GetZone(i.m_position).x - zone.x) <= 1 && Math.Abs(GetZone(i.m_position).y - zone.y) <= 1)
            .Select(i => new ClearArea { m_center = i.m_position, m_radius = i.m_location.m_exteriorRadius }).ToList();
        GameObject bush = ZNetScene.instance.GetPrefab("Bush");
        Vector3 corner = GetZoneCorner(zone);
        for (float x = 4f; x < ZoneSize; x += 8f)
            for (float z = 4f; z < ZoneSize; z += 8f)
            {
                Vector3 point = corner + new Vector3(x, 0f, z);
                if (InsideClearArea(areas, point)) continue;
                point.y = WorldGenerator.instance.GetHeight(point);
                Instantiate(bush, point, Quaternion.identity);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InsideClearArea(List<ClearArea> areas, Vector3 point) =>
        areas.Any(area => new Vector2(point.x - area.m_center.x, point.z - area.m_center.z).magnitude < area.m_radius);
}

public sealed class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 10f;
    public bool m_clearArea = true;
    public bool m_noBuild = true;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    /// <summary>True inside the exterior radius of a spawned location that forbids building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l.m_noBuild && new Vector2(point.x - l.transform.position.x, point.z - l.transform.position.z).magnitude < l.m_exteriorRadius);
}
