/*
 * Checks the protections a generated site gives. Vegetation and grass are cleared within set
 * radii. World terrain modifiers no longer paint the site, while player ones still do. Building is
 * blocked inside the protection radius. Marked pieces and bushes take no wear or damage and cannot
 * be removed. Location validity changes when Server Devcommands is loaded before the generator
 * plugin. Each test starts on flat ground and makes unique location names, so the tests don't
 * share instances.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Common;
using MelteRo;
using ServerDevcommands;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class ProtectionTests : GameTest
{
    /// <summary>
    /// Measures distance on the XZ plane only, so a bush or grass blade standing higher or lower
    /// than the site center still counts by its map distance.
    /// </summary>
    private static float Distance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void Vegetation_grass_and_world_paint_are_kept_off_the_site()
    {
        Start(Flat);
        string name = Unique("clear");
        Generate(name, new LocationOptions { VegetationRadius = 20f, ClutterRadius = 12f }, Wall);
        Vector3 center = Assert.Single(Instances(name)).m_position;
        Vector3[] bushes = Zdos("Bush").Select(zdo => zdo.GetPosition()).ToArray();
        // The second assertion proves that bushes do grow nearby, so the empty 20 m circle comes
        // from VegetationRadius and not from sparse vegetation.
        Assert.DoesNotContain(bushes, bush => Distance(bush, center) < 20f);
        Assert.Contains(bushes, bush => Distance(bush, center) < 30f);
        Vector3[] grass = ClutterSystem.instance.m_grass.Values.SelectMany(patch => patch).ToArray();
        // Grass is checked the same way: nothing within ClutterRadius 12, but some blades between
        // 12 and 20 m.
        Assert.DoesNotContain(grass, blade => Distance(blade, center) < 12f);
        Assert.Contains(grass, blade => Distance(blade, center) < 20f);

        GameObject level = ZNetScene.instance.GetPrefab("terrain_level");
        Object.Instantiate(level, center + new Vector3(5f, 0f, 0f), Quaternion.identity);
        // Only this copy is flagged as a player modification. The one at +5 acts as a world
        // modifier.
        Object.Instantiate(level, center - new Vector3(5f, 0f, 0f), Quaternion.identity).GetComponent<TerrainModifier>().m_playerModifiction = true;
        Simulation.Run(1.5f);
        // The world modifier leaves the site's natural paint in place, while the player modifier
        // at -5 still paints cleared ground.
        Assert.Equal(Heightmap.NaturalPaint, Paint(center + new Vector3(5f, 0f, 0f)));
        Assert.Equal(Heightmap.ClearedPaint, Paint(center - new Vector3(5f, 0f, 0f)));
    }

    [Fact]
    public void Building_is_forbidden_only_inside_a_protection_radius()
    {
        Start(Flat);
        string guarded = Unique("guarded"), open = Unique("open");
        // Registration must come before ServerLoadWorld and GenerateLocations, because generation
        // only places the locations that are registered.
        Assert.True(Generator.Register(guarded, Blueprint(Wall), new LocationOptions { ProtectionRadius = 30f }));
        Assert.True(Generator.Register(open, Blueprint(Wall), new LocationOptions()));
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        Restart(Flat, World, guarded, open);
        Vector3 center = Instances(guarded)[0].m_position;
        // The point just inside 30 m along +x is protected, and the point just outside along -z is
        // not, which fixes the edge at the 30 m radius.
        Assert.True(Location.IsInsideNoBuildLocation(center + new Vector3(29.9f, 0f, 0f)));
        Assert.False(Location.IsInsideNoBuildLocation(center + new Vector3(0f, 0f, -30.1f)));
        // A location registered with default options gets no no-build area at all.
        Assert.False(Location.IsInsideNoBuildLocation(Instances(open)[0].m_position));
    }

    /// <summary>
    /// "view" is the wall spawned by the site and "holder" is the pillar found by name. "legacy" is
    /// a new wall marked with the "guard_parent" key that belongs to the prefix registered below.
    /// "unmarked" is a new floor with no mark, used as the control.
    /// </summary>
    [Theory]
    [InlineData("view")]
    [InlineData("holder")]
    [InlineData("legacy")]
    [InlineData("unmarked")]
    public void Protected_pieces_take_no_wear_or_damage_and_cannot_be_removed(string mark)
    {
        Start(Flat);
        string name = Unique("guarded");
        Generate(name, new LocationOptions { ProtectPieces = true }, "#Pieces", "wood_wall;B;0;0;0;0;0;0;1;", "stone_pillar;B;3;0;0;0;0;0;1;");
        Structures.RegisterLegacyPrefix("guard", true);
        GameObject piece = mark == "view" ? ZNetScene.instance.FindInstance(Zdos("wood_wall")[0].m_uid)
            : mark == "holder" ? GameObject.Find("stone_pillar")
            : Object.Instantiate(ZNetScene.instance.GetPrefab(mark == "legacy" ? "wood_wall" : "stone_floor"), new Vector3(100f, 40f, 0f), Quaternion.identity);
        if (mark == "legacy") piece.GetComponent<ZNetView>().GetZDO().Set("guard_parent", "old");
        bool guarded = mark != "unmarked";
        WearNTear wear = piece.GetComponent<WearNTear>();
        wear.UpdateWear();
        wear.RPC_Damage(0L, 10f);
        // Unguarded, the piece ends at 79 health after the wear update and both hits. Guarded, it
        // keeps 100 and ApplyDamage returns false.
        Assert.Equal(!guarded, wear.ApplyDamage(10f));
        Assert.Equal(guarded ? 100f : 79f, wear.m_health);
        wear.SetHealthVisual(0.25f);
        // A guarded piece keeps its health visual at 1 whatever value is set.
        Assert.Equal(guarded ? 1f : 0.25f, wear.m_healthVisual);
        Assert.Equal(!guarded, piece.GetComponent<Piece>().CanBeRemoved());
        wear.RPC_Remove(0L);
        wear.Destroy();
        Simulation.Frame();
        // UnityEngine.Object converts to false once destroyed, so true here means the removal and
        // destroy calls left a guarded piece in place.
        Assert.Equal(guarded, (bool)piece);

        GameObject bush = Object.Instantiate(ZNetScene.instance.GetPrefab("Bush"), new Vector3(110f, 40f, 0f), Quaternion.identity);
        // Bushes follow the same rule through Destructible. A bush is guarded only by the legacy
        // key, so only marked bushes must survive damage and Destroy.
        if (guarded) bush.GetComponent<ZNetView>().GetZDO().Set("guard_parent", "old");
        bush.GetComponent<Destructible>().RPC_Damage(0L, 5f);
        bush.GetComponent<Destructible>().Destroy();
        Simulation.Frame();
        Assert.Equal(guarded, (bool)bush);
    }

    [Fact]
    public void With_Server_Devcommands_loaded_first_locations_without_a_valid_prefab_are_invalid()
    {
        Start(Flat);
        ZoneSystem.ZoneLocation broken = new ZoneSystem.ZoneLocation { m_prefabName = "broken" };
        ZoneSystem.ZoneLocation disabled = new ZoneSystem.ZoneLocation { m_prefabName = "off", m_enable = false, m_prefab = new SoftReference<GameObject>(new GameObject("off")) };
        // With only this plugin loaded, a location without a prefab still counts as valid.
        Assert.True(ServerIds.IsValid(broken));

        Object.DestroyImmediate(Plugin);
        // Server Devcommands is loaded first, then the generator plugin is reloaded after it,
        // which turns on the stricter check.
        Chainloader.LoadPlugin(typeof(ServerDevcommandsPlugin));
        Plugin = Chainloader.LoadPlugin(typeof(LocationGeneratorPlugin));
        Assert.False(ServerIds.IsValid(broken));
        Assert.False(ServerIds.IsValid(disabled));
        // A disabled location stays invalid until it is enabled, even though it has a prefab.
        disabled.m_enable = true;
        Assert.True(ServerIds.IsValid(disabled));

        Object.DestroyImmediate(Plugin);
        // Removing Server Devcommands from PluginInfos and reloading the generator plugin returns
        // the plain check. Nothing mentioning Server Devcommands may be logged.
        Chainloader.PluginInfos.Remove("server_devcommands");
        Plugin = Chainloader.LoadPlugin(typeof(LocationGeneratorPlugin));
        Assert.True(ServerIds.IsValid(broken));
        Assert.DoesNotContain(Logged, line => line.Contains("Server Devcommands"));
    }
}
