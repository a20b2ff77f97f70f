/*
 * Stand-in for the game's terrain: Heightmap (a zone's vertex grid and paint mask, rebuilt after a
 * Poke from natural heights, then ApplyModifiers calling ApplyModifier per TerrainModifier, then the
 * zone's TerrainComp edits), TerrainComp (saved per-vertex edits on its ZDO), TerrainModifier,
 * TerrainOp and ClutterSystem (grass patches per loaded zone).
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Heightmap : MonoBehaviour
{
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    /// <summary>Paint of untouched ground, and of ground a modifier has cleared.</summary>
    public static readonly Color NaturalPaint = Color.black, ClearedPaint = new Color(1f, 0f, 0f, 1f);
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    private float[] m_heights;
    private Texture2D m_paintMask;
    private float m_rebuildTime = -1f;

    public bool IsDistantLod => m_isDistantLod;
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(map => map.IsPointInside(point));

    private void Awake()
    {
        m_heights = new float[(m_width + 1) * (m_width + 1)];
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        return Mathf.Abs(point.x - transform.position.x) <= half && Mathf.Abs(point.z - transform.position.z) <= half;
    }

    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];
    public void SetHeight(int x, int z, float height) => m_heights[z * (m_width + 1) + x] = height;
    public Texture2D GetPaintMask() => m_paintMask;
    public Color GetPaintMask(int x, int z) => m_paintMask.GetPixel(x, z);
    public Vector3 VertexMaskToWorld(int x, int z) => transform.position + new Vector3(x * m_scale, 0f, z * m_scale) - Corner;
    private Vector3 Corner => new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);

    /// <summary>The surface height at a world point, interpolated between the four vertices around it.</summary>
    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (!IsPointInside(point)) return false;
        Vector3 local = (point - transform.position + Corner) / m_scale;
        int x = Mathf.Min(Mathf.FloorToInt(local.x), m_width - 1), z = Mathf.Min(Mathf.FloorToInt(local.z), m_width - 1);
        float tx = local.x - x, tz = local.z - z;
        float near = Mathf.Lerp(GetHeight(x, z), GetHeight(x + 1, z), tx), far = Mathf.Lerp(GetHeight(x, z + 1), GetHeight(x + 1, z + 1), tx);
        height = transform.position.y + Mathf.Lerp(near, far, tz);
        return true;
    }

    /// <summary>Asks for a rebuild: now when the delay is 0, otherwise after that many seconds. A paint-only poke rebuilds the whole map too.</summary>
    public void Poke(float delay, bool paintOnly = false)
    {
        if (delay <= 0f) { m_rebuildTime = -1f; Regenerate(); }
        else if (m_rebuildTime < 0f) m_rebuildTime = Time.time + delay;
    }

    private void Update()
    {
        if (m_rebuildTime >= 0f && Time.time >= m_rebuildTime) { m_rebuildTime = -1f; Regenerate(); }
    }

    private void Regenerate()
    {
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                SetHeight(x, z, WorldGenerator.instance.GetHeight(VertexMaskToWorld(x, z)) - transform.position.y);
                m_paintMask.SetPixel(x, z, NaturalPaint);
            }
        ApplyModifiers();
        m_paintMask.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers()
    {
        foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances().ToArray())
            if (modifier.enabled && TerrainVSModifier(modifier)) ApplyModifier(modifier);
        TerrainCompiler?.ApplyTo(this);
    }

    /// <summary>Levels the ground around the modifier to its height and, when it clears paint, paints it cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifier(TerrainModifier modifier)
    {
        Vector3 center = modifier.transform.position;
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 vertex = VertexMaskToWorld(x, z);
                float distance = new Vector2(vertex.x - center.x, vertex.z - center.z).magnitude;
                if (modifier.m_level && distance <= modifier.m_levelRadius) SetHeight(x, z, center.y - transform.position.y);
                if (modifier.m_paintCleared && distance <= modifier.m_paintRadius) m_paintMask.SetPixel(x, z, ClearedPaint);
            }
    }

    public bool TerrainVSModifier(TerrainModifier modifier)
    {
        float reach = m_width * m_scale * 0.5f + Mathf.Max(modifier.m_levelRadius, modifier.m_paintRadius);
        Vector3 offset = modifier.transform.position - transform.position;
        return Mathf.Abs(offset.x) <= reach && Mathf.Abs(offset.z) <= reach;
    }

    private TerrainComp TerrainCompiler => TerrainComp.s_instances.Find(compiler => compiler && IsPointInside(compiler.transform.position));

    /// <summary>The zone's networked terrain compiler, created when it has none.</summary>
    public TerrainComp GetAndCreateTerrainCompiler() =>
        TerrainCompiler ?? Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), transform.position, Quaternion.identity).GetComponent<TerrainComp>();
}

public sealed class TerrainComp : MonoBehaviour
{
    internal static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private static readonly int s_dataKey = "TCData".GetStableHashCode();
    private const int Width = 64;
    private bool[] m_modifiedHeight, m_modifiedPaint, m_snowSettled;
    private float[] m_levelDelta, m_smoothDelta;
    private Color[] m_paintMask;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
    public bool IsOwner() => GetComponent<ZNetView>().IsOwner();

    /// <summary>Loads the saved edits from the ZDO the first time they are needed.</summary>
    private void CheckLoad()
    {
        if (m_modifiedHeight != null) return;
        int count = (Width + 1) * (Width + 1);
        m_modifiedHeight = new bool[count]; m_modifiedPaint = new bool[count]; m_snowSettled = new bool[count];
        m_levelDelta = new float[count]; m_smoothDelta = new float[count]; m_paintMask = new Color[count];
        byte[] data = GetComponent<ZNetView>().GetZDO()?.GetByteArray(s_dataKey);
        if (data == null) return;
        ZPackage package = new ZPackage(data);
        m_operations = package.ReadInt();
        m_lastOpPoint = package.ReadVector3();
        m_lastOpRadius = package.ReadSingle();
        for (int i = 0; i < count; i++)
        {
            m_modifiedHeight[i] = package.ReadBool(); m_levelDelta[i] = package.ReadSingle(); m_smoothDelta[i] = package.ReadSingle();
            m_modifiedPaint[i] = package.ReadBool(); m_snowSettled[i] = package.ReadBool();
            m_paintMask[i] = new Color(package.ReadSingle(), package.ReadSingle(), package.ReadSingle(), package.ReadSingle());
        }
    }

    /// <summary>Stores the edits on the ZDO; with pokeHeightmaps the zone's heightmap rebuilds with them.</summary>
    private void Save(bool pokeHeightmaps)
    {
        ZPackage package = new ZPackage();
        package.Write(m_operations);
        package.Write(m_lastOpPoint);
        package.Write(m_lastOpRadius);
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            package.Write(m_modifiedHeight[i]); package.Write(m_levelDelta[i]); package.Write(m_smoothDelta[i]);
            package.Write(m_modifiedPaint[i]); package.Write(m_snowSettled[i]);
            Color c = m_paintMask[i];
            package.Write(c.r); package.Write(c.g); package.Write(c.b); package.Write(c.a);
        }
        GetComponent<ZNetView>().GetZDO().Set(s_dataKey, package.GetArray());
        if (pokeHeightmaps) Heightmap.FindHeightmap(transform.position)?.Poke(0);
    }

    internal void ApplyTo(Heightmap map)
    {
        CheckLoad();
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            int x = i % (Width + 1), z = i / (Width + 1);
            if (m_modifiedHeight[i]) map.SetHeight(x, z, map.GetHeight(x, z) + m_levelDelta[i] + m_smoothDelta[i]);
            if (m_modifiedPaint[i]) map.GetPaintMask().SetPixel(x, z, m_paintMask[i]);
        }
    }
}

public sealed class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public bool m_playerModifiction;
    public bool m_level = true;
    public float m_levelRadius = 4f;
    public bool m_paintCleared = true;
    public float m_paintRadius = 4f;

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    private void Awake()
    {
        s_instances.Add(this);
        foreach (Heightmap map in Heightmap.GetAllHeightmaps()) if (map.TerrainVSModifier(this)) map.Poke(1);
    }

    private void OnDestroy() => s_instances.Remove(this);
}

/// <summary>
/// Empty in this stub, while the game's TerrainOp carries terrain-edit settings and applies them
/// when spawned.
/// </summary>
public sealed class TerrainOp : MonoBehaviour { }

public sealed class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    /// <summary>Grass positions per zone.</summary>
    public readonly Dictionary<Vector2s, List<Vector3>> m_grass = new Dictionary<Vector2s, List<Vector3>>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Grass every 4 units of the zone, wherever ground is found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateVegPatch(Vector2s zone)
    {
        List<Vector3> grass = new List<Vector3>();
        Vector3 corner = ZoneSystem.GetZoneCorner(zone);
        for (float x = 2f; x < ZoneSystem.ZoneSize; x += 4f)
            for (float z = 2f; z < ZoneSystem.ZoneSize; z += 4f)
                if (GetGroundInfo(corner + new Vector3(x, 0f, z), out Vector3 ground)) grass.Add(ground);
        m_grass[zone] = grass;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point)
    {
        point = p;
        Heightmap map = Heightmap.FindHeightmap(p);
        if (map == null || !map.GetWorldHeight(p, out point.y)) return false;
        return true;
    }

    /// <summary>Removes the grass of every zone the circle reaches; Update grows it again.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
        foreach (Vector2s zone in m_grass.Keys.ToArray())
        {
            Vector3 offset = ZoneSystem.GetZonePos(zone) - center;
            float dx = Mathf.Max(0f, Mathf.Abs(offset.x) - ZoneSystem.ZoneSize / 2f), dz = Mathf.Max(0f, Mathf.Abs(offset.z) - ZoneSystem.ZoneSize / 2f);
            if (dx * dx + dz * dz < radius * radius) m_grass.Remove(zone);
        }
    }

    private void Update()
    {
        foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
        {
            Vector2s zone = ZoneSystem.GetZone(map.transform.position);
            if (!m_grass.ContainsKey(zone)) GenerateVegPatch(zone);
        }
    }
}
