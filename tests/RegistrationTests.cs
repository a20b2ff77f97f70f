/*
 * Tests registration of locations from prefabs and from blueprint files, and the loading and
 * unloading of the plugin's patches. A valid source must appear in ZoneSystem.m_locations with
 * derived radius, biome area and child transforms. A blueprint's terrain-height snapshot can widen
 * the platform. A faulty source must make Register return false, log an error that names the
 * location, and stay out of the location list. Patches are checked through damage on a
 * legacy-marked wall, which is refused while the plugin is loaded and applied once it is
 * destroyed.
 */
using System.Linq;
using BepInEx.Bootstrap;
using MelteRo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class RegistrationTests : GameTest
{
    [Fact]
    public void Loading_the_plugin_applies_its_patches_and_destroying_it_removes_them()
    {
        Start(Flat);
        // The "start" prefix makes the "start_parent" key a protection mark for the wall below.
        Structures.RegisterLegacyPrefix("start", true);
        GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), Vector3.zero, Quaternion.identity);
        wall.GetComponent<ZNetView>().GetZDO().Set("start_parent", "old");
        WearNTear wear = wall.GetComponent<WearNTear>();
        Assert.False(wear.ApplyDamage(10f));
        Object.DestroyImmediate(Plugin);
        // With the plugin object destroyed, the damage lands (100 to 90). After the reload it is
        // refused again, so the health stays at 90.
        Assert.True(wear.ApplyDamage(10f));
        Plugin = Chainloader.LoadPlugin(typeof(LocationGeneratorPlugin));
        Assert.False(wear.ApplyDamage(10f));
        Assert.Equal(90f, wear.m_health);
    }

    /// <summary>
    /// The root is made inactive before the wall is copied under it, so the copy is also inactive
    /// in the hierarchy. networkedRoot adds a ZNetView to the root, which the faulty-prefab test
    /// uses as one of its faults.
    /// </summary>
    private static GameObject Prefab(string name, bool networkedRoot = false)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        if (networkedRoot) prefab.AddComponent<ZNetView>();
        Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), prefab.transform, false);
        return prefab;
    }

    [Fact]
    public void A_prefab_location_is_registered_with_the_zone_system()
    {
        Start(Flat);
        string name = Unique("prefab");
        Assert.True(Generator.Register(Prefab(name), new LocationOptions { ExteriorRadius = 40f, PlatformRadius = 10f, SmoothTerrain = true }));
        ZoneSystem.ZoneLocation location = Assert.Single(ZoneSystem.instance.m_locations, l => l.m_prefabName == name);
        // The registered exterior radius is 25, not the ExteriorRadius of 40 given in the options.
        Assert.Equal(25f, location.m_exteriorRadius);
        Assert.Equal(Heightmap.BiomeArea.Median, location.m_biomeArea);
        // The child keeps the "(Clone)" name that Instantiate gave it, so the prefab's own
        // children are stored as they are.
        Assert.Equal("wood_wall(Clone)", location.m_prefab.Asset.transform.GetChild(0).name);
    }

    /// <summary>
    /// Each fault alone must make registration fail: a nonzero vertical offset, a ZNetView on the
    /// root, a negative protection radius, or smoothing with the default options.
    /// </summary>
    [Theory]
    [InlineData("offset")]
    [InlineData("networked")]
    [InlineData("radius")]
    [InlineData("smoothing")]
    public void A_faulty_prefab_location_is_refused_and_logged(string fault)
    {
        Start(Flat);
        string name = Unique(fault);
        LocationOptions options = new LocationOptions
        {
            VerticalOffset = fault == "offset" ? 1f : 0f, ProtectionRadius = fault == "radius" ? -1f : 0f, SmoothTerrain = fault == "smoothing"
        };
        Assert.False(Generator.Register(Prefab(name, fault == "networked"), options));
        Assert.Contains(Logged, line => line.StartsWith($"[Error:MelteRo] Could not register location '{name}'"));
        Assert.DoesNotContain(ZoneSystem.instance.m_locations, l => l.m_prefabName == name);
    }

    [Fact]
    public void A_blueprint_location_holds_its_pieces_at_the_blueprint_transforms()
    {
        Start(Flat);
        string name = Unique("blueprint");
        // After the type, each record gives a position and a rotation quaternion. The first wall
        // adds a scale of 2,2,2 and an encoded string, and the second wall is turned 90° about y.
        // The raise_ground record has type T.
        string path = Blueprint("#Name:test", "#Pieces",
            "wood_wall;B;1;0;2;0;0;0;1;;2;2;2;CAAAAAElP8+TAwAAAA==",
            "wood_wall;B;3;0;2;0;0.7071068;0;0.7071068;",
            "stone_pillar;B;-2;1;0;0;0;0;1;",
            "raise_ground;T;0;0;0;0;0;0;1;");
        Assert.True(Generator.Register(name, path, new LocationOptions { VerticalOffset = 0.5f }));
        Transform container = ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == name).m_prefab.Asset.transform;
        // Only the three B records become children, in file order. The T record is not placed as a
        // piece.
        Assert.Equal(new[] { "wood_wall", "wood_wall", "stone_pillar" }, Enumerable.Range(0, container.childCount).Select(i => container.GetChild(i).name));
        BlueprintSpawn scaled = container.GetChild(0).GetComponent<BlueprintSpawn>(), plain = container.GetChild(1).GetComponent<BlueprintSpawn>();
        // SaveScale is true only for the record that carried a scale, and a record with no extra
        // data has a null Encoded.
        Assert.Equal(("CAAAAAElP8+TAwAAAA==", true), (scaled.Encoded, scaled.SaveScale));
        Assert.Equal((null, false), (plain.Encoded, plain.SaveScale));
        // VerticalOffset 0.5 is added to every y: the wall at y 0 lands at 0.5, and the pillar at
        // y 1 lands at 1.5.
        Assert.Equal(new Vector3(1f, 0.5f, 2f), container.GetChild(0).localPosition);
        Assert.Equal(new Vector3(2f, 2f, 2f), container.GetChild(0).localScale);
        Assert.Equal(new Vector3(-2f, 1.5f, 0f), container.GetChild(2).localPosition);
        Assert.Null(container.GetChild(2).GetComponent<BlueprintSpawn>());
    }

    [Fact]
    public void A_blueprint_with_terrain_height_widens_the_platform_to_the_snapshot()
    {
        Start(Flat);
        string name = Unique("snapshot");
        string path = Blueprint("#Pieces", "wood_wall;B;0;0;0;0;0;0;1;", "#TerrainHeight:0,5,0;0;2", "1;1;1", "1;2;1", "1;1;1");
        Assert.True(Generator.Register(name, path, new LocationOptions { PlatformRadius = 2f, TerrainHeight = true }));
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        ZoneSystem.instance.SpawnZone(ZoneSystem.GetZone(Instances(name)[0].m_position));
        // The platform grows from the requested 2 m to the length of (2, 2) plus 2, about 4.828,
        // to cover the snapshot.
        Assert.Equal(new Vector2(2f, 2f).magnitude + 2f, Sites().Single().Platform, 3);
    }

    /// <summary>
    /// Each record fails at a different check: an unknown prefab, a NaN coordinate, and a blueprint
    /// whose only record is a terrain entry.
    /// </summary>
    [Theory]
    [InlineData("nothing_here;B;0;0;0;0;0;0;1;", "Missing prefab 'nothing_here'")]
    [InlineData("wood_wall;B;NaN;0;0;0;0;0;1;", "Prefab 'wood_wall' has an invalid position")]
    [InlineData("raise_ground;T;0;0;0;0;0;0;1;", "The blueprint contains no placeable pieces.")]
    public void A_faulty_blueprint_location_is_refused_and_logged(string record, string error)
    {
        Start(Flat);
        string name = Unique("faulty");
        Assert.False(Generator.Register(name, Blueprint("#Pieces", record), new LocationOptions()));
        Assert.Contains(Logged, line => line.StartsWith($"[Error:MelteRo] Could not register location '{name}': {error}"));
    }
}
