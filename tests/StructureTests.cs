/*
 * xUnit tests that build a location structure with Structures.Update under a networked stone_floor
 * parent, then let the game run with Simulation so that its pieces spawn as networked objects.
 * Each test finds those pieces again through the parent-identity string stored on their ZDOs, then
 * checks reuse, retirement, content recovery, legacy adoption, failure handling and saved data.
 * Most tests call Start(Flat) before touching ZNetScene or ZDOMan, either directly or through
 * Build.
 */
using System.Linq;
using MelteRo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class StructureTests : GameTest
{
    /// <summary>
    /// Blueprint piece lines; the test at Update_builds... shows the third field is the local x
    /// offset, so Wall2 sits at (2,0,0) from the holder.
    /// </summary>
    private const string Chest = "piece_chest_wood;B;0;0;2;0;0;0;1;", Wall2 = "wood_wall;B;2;0;0;0;0;0;1;", Pillar = "stone_pillar;B;-2;0;0;0;0;0;1;";

    /// <summary>
    /// The parent is rotated 90 degrees about y, so a local offset differs from the world one and
    /// position checks must go through TransformPoint.
    /// </summary>
    private static GameObject Parent() =>
        Object.Instantiate(ZNetScene.instance.GetPrefab("stone_floor"), new Vector3(10f, 40f, 10f), Quaternion.Euler(0f, 90f, 0f));

    private static ZDO[] Children(GameObject parent)
    {
        // Pieces are linked by the string value of the parent's identity key, not by object
        // hierarchy, so lookups survive the parent being unloaded.
        string identity = parent.GetComponent<ZNetView>().GetZDO().GetString("belbevan.location.identity");
        // Only ZDOs that carry the parent key are scanned, then filtered by equal identity; ZDOs
        // of other parents are dropped.
        return ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, "belbevan.location.parent".GetStableHashCode())
            .Select(ZDOMan.instance.GetZDO).Where(zdo => zdo.GetString("belbevan.location.parent") == identity).ToArray();
    }

    /// <summary>
    /// Single throws if the parent has zero or several children of that prefab, so it also asserts
    /// uniqueness.
    /// </summary>
    private static ZDO Child(GameObject parent, string prefab) => Children(parent).Single(zdo => zdo.GetPrefab() == prefab.GetStableHashCode());

    private LocationOptions Options(string key, params string[] pieces) =>
        new LocationOptions { BlueprintPath = Blueprint(new[] { "#Pieces" }.Concat(pieces).ToArray()), ProtectPieces = true, StructureKey = key };

    /// <summary>Starts the game and builds a structure under a new parent, waiting until its pieces exist.</summary>
    private GameObject Build(ref GameObject holder, string key, params string[] pieces)
    {
        Start(Flat);
        GameObject parent = Parent();
        Assert.True(Structures.Update(ref holder, parent.transform, Options(key, pieces)));
        // 2.5 seconds of simulation lets the spawned pieces get their ZDOs before callers inspect
        // them.
        Simulation.Run(2.5f);
        return parent;
    }

    /// <summary>
    /// A missing instance is a destroyed Unity object, which converts to false.
    /// </summary>
    private static GameObject Instance(ZDO zdo) => ZNetScene.instance.FindInstance(zdo.m_uid);

    [Fact]
    public void Update_builds_the_holder_and_keeps_one_piece_per_networked_blueprint_piece()
    {
        Start(Flat);
        GameObject parent = Parent(), holder = null;
        LocationOptions options = Options("k1", Chest, Wall2, Pillar);
        Assert.True(Structures.Update(ref holder, parent.transform, options));
        Assert.Equal(parent.transform, holder.transform.parent);
        // Only the pillar stays as a plain child of the holder; the chest and wall become separate
        // networked pieces, which is why Children finds two below.
        Assert.Equal("stone_pillar", Assert.Single(holder.GetComponentsInChildren<WearNTear>()).name);
        Simulation.Run(2.5f);
        ZDO[] pieces = Children(parent);
        Assert.Equal(2, pieces.Length);
        // Each networked piece carries the structure key, the protected flag and a record string
        // of length 44.
        Assert.All(pieces, zdo => Assert.Equal(("k1", true, 44), (zdo.GetString("belbevan.location.scope"), zdo.GetBool("belbevan.location.protected"), zdo.GetString("belbevan.location.record").Length)));
        ZDO wall = pieces.Single(zdo => zdo.GetPrefab() == "wood_wall".GetStableHashCode());
        Assert.Equal(holder.transform.TransformPoint(new Vector3(2f, 0f, 0f)), wall.GetPosition());
        Assert.True(Structures.IsManaged(Instance(wall).GetComponent<WearNTear>(), "k1"));
        Assert.False(Structures.IsManaged(Instance(wall).GetComponent<WearNTear>(), "k2"));
        Assert.True(Structures.IsManaged(holder.GetComponentInChildren<WearNTear>(), "k1"));
        Assert.False(Structures.IsManaged(parent.GetComponent<WearNTear>()));

        GameObject first = holder;
        Assert.True(Structures.Update(ref holder, parent.transform, options));
        Simulation.Run(8f);
        // Unity's bool conversion is false for a destroyed object, so the first holder was
        // replaced rather than reused.
        Assert.False(first);
        // Equal, sorted IDs prove the second update matched and kept the existing pieces instead
        // of spawning new ones.
        Assert.Equal(pieces.Select(zdo => zdo.m_uid).OrderBy(id => id.ID), Children(parent).Select(zdo => zdo.m_uid).OrderBy(id => id.ID));
    }

    [Fact]
    public void A_changed_blueprint_retires_unmatched_pieces_once_their_storage_is_free()
    {
        GameObject holder = null, parent = Build(ref holder, null, Chest, Wall2);
        ZDO wall = Child(parent, "wood_wall");
        ZDO chest = Children(parent).Single(zdo => zdo != wall);
        Container container = Instance(chest).GetComponent<Container>();
        container.m_items.AddRange(new[] { "Wood", "Wood" });
        container.SetInUse(true);
        // The chest moves from z=2 to z=3, so it no longer matches; because it is in use, it must
        // stay until freed.
        Assert.True(Structures.Update(ref holder, parent.transform, Options(null, "piece_chest_wood;B;0;0;3;0;0;0;1;", Wall2)));
        Simulation.Run(8f);
        Assert.Equal(new[] { wall, chest }.OrderBy(z => z.m_uid.ID), Children(parent).OrderBy(z => z.m_uid.ID));
        container.SetInUse(false);
        Simulation.Run(5f);
        Assert.Null(ZDOMan.instance.GetZDO(chest.m_uid));
        Assert.Contains(wall, Children(parent));
        Assert.Equal(2, Children(parent).Length);
        // The two Wood items left the freed chest as two dropped item ZDOs.
        Assert.Equal(2, Zdos("Wood").Length);
    }

    [Fact]
    public void A_recovery_filter_limits_which_storage_drops_its_contents()
    {
        // With Container excluded for the "stands" key, the in-use chest does not hold up
        // retirement, and its contents are not expected among the drops.
        Structures.SetContentRecoveryFilter("stands", type => type != typeof(Container));
        GameObject holder = null, parent = Build(ref holder, "stands", Chest, "itemstand;B;0;0;-2;0;0;0;1;", "ArmorStand;B;0;0;-4;0;0;0;1;");
        foreach (ZDO zdo in Children(parent))
        {
            GameObject piece = Instance(zdo);
            if (piece.GetComponent<ItemHolder>() is ItemHolder items) items.m_items.Add("Wood");
            if (piece.GetComponent<ArmorStand>() is ArmorStand stand) stand.m_slots[1].m_item = "Wood";
        }
        Instance(Child(parent, "piece_chest_wood")).GetComponent<Container>().SetInUse(true);
        Assert.True(Structures.Update(ref holder, parent.transform, Options("stands", Wall2)));
        Simulation.Run(2.5f);
        Assert.Equal("wood_wall".GetStableHashCode(), Assert.Single(Children(parent)).GetPrefab());
        // Only the item stand's and armor stand's Wood are dropped, giving two.
        Assert.Equal(2, Zdos("Wood").Length);
    }

    [Fact]
    public void Legacy_pieces_are_adopted_with_their_records_and_protection()
    {
        Start(Flat);
        Structures.RegisterLegacyPrefix("old", false);
        GameObject parent = Parent(), holder = null;
        // The legacy parent link uses the "old" prefix keys rather than the new parent key.
        parent.GetComponent<ZNetView>().GetZDO().Set("old_function_id", "legacy-1");
        LocationOptions options = Options("old", Wall2);
        Vector3 position = parent.transform.TransformPoint(new Vector3(2f, 0f, 0f));
        GameObject legacy = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), position, parent.transform.rotation);
        ZDO zdo = legacy.GetComponent<ZNetView>().GetZDO();
        zdo.Set("old_parent", "legacy-1");
        // The stored record has an extra suffix, so adoption must replace it with the current
        // record, as the final assert checks.
        zdo.Set("old_blueprint_record", Blueprints.Parse(options.BlueprintPath)[0].Record + ":y=5");
        // The legacy piece already counts as managed under its prefix before any update runs.
        Assert.True(Structures.IsManaged(legacy.GetComponent<WearNTear>(), "old"));
        Assert.True(Structures.Update(ref holder, parent.transform, options));
        Simulation.Run(2.5f);
        // The hand-placed wall's own ZDO is adopted instead of a new wall being spawned at the
        // same spot.
        Assert.Equal(zdo, Assert.Single(Children(parent)));
        Assert.Equal(("legacy-1", "old", true), (zdo.GetString("belbevan.location.parent"), zdo.GetString("belbevan.location.scope"), zdo.GetBool("belbevan.location.protected")));
        Assert.Equal(Blueprints.Parse(options.BlueprintPath)[0].Record, zdo.GetString("belbevan.location.record"));
    }

    [Fact]
    public void A_failed_update_keeps_the_old_holder_and_warns_once()
    {
        Start(Flat);
        GameObject parent = Parent(), holder = null;
        Assert.True(Structures.Update(ref holder, parent.transform, Options(null, Wall2)));
        GameObject kept = holder;
        LocationOptions broken = Options(null, "no_such_piece;B;0;0;0;0;0;0;1;");
        // Two failed updates in a row must leave the holder untouched, and the log check below
        // expects only one warning for the same blueprint.
        Assert.False(Structures.Update(ref holder, parent.transform, broken));
        Assert.False(Structures.Update(ref holder, parent.transform, broken));
        Simulation.Frame();
        Assert.True(kept && kept == holder && kept.activeSelf);
        Assert.Single(Logged, line => line.StartsWith("[Warning:MelteRo] Could not update location from") && line.Contains("no_such_piece"));
    }

    [Fact]
    public void Pieces_of_a_destroyed_root_are_retired_and_a_waiting_one_later_by_the_orphan_cleanup()
    {
        GameObject holder = null, parent = Build(ref holder, null, Chest, Wall2);
        ZDO chest = Child(parent, "piece_chest_wood");
        Instance(chest).GetComponent<Container>().SetInUse(true);
        ZDO[] pieces = Children(parent);
        ZNetScene.instance.Destroy(parent);
        Simulation.Frame();
        // Destroying the root removes its pieces at once, except the chest, which is in use.
        Assert.Equal(new[] { chest }, pieces.Where(zdo => ZDOMan.instance.GetZDO(zdo.m_uid) != null));
        Instance(chest).GetComponent<Container>().SetInUse(false);
        // Once free, the chest is removed later by the orphan cleanup; 31 seconds of simulation is
        // enough for that pass in this test.
        Simulation.Run(31f);
        Assert.Null(ZDOMan.instance.GetZDO(chest.m_uid));
    }

    [Fact]
    public void Retired_pieces_are_never_created_as_objects()
    {
        Start(Flat);
        Structures.RegisterLegacyPrefix("gone", false);
        ZDO retired = ZDOMan.instance.CreateNewZDO(Vector3.zero, "wood_wall".GetStableHashCode()), live = ZDOMan.instance.CreateNewZDO(Vector3.one, "wood_wall".GetStableHashCode());
        ZDO legacy = ZDOMan.instance.CreateNewZDO(Vector3.up, "wood_wall".GetStableHashCode());
        retired.Set("belbevan.location.parent", "x");
        retired.Set("belbevan.location.retired", true);
        live.Set("belbevan.location.parent", "x");
        legacy.Set("gone_parent", "y");
        // Both the new retired flag and the legacy prefixed retired key must stop an object from
        // being created.
        legacy.Set("gone_function_retired", true);
        Simulation.Frame();
        // Only the live ZDO, which has a parent but no retired flag, gets an instance.
        Assert.Equal((false, true, false), ((bool)Instance(retired), (bool)Instance(live), (bool)Instance(legacy)));
    }

    [Fact]
    public void A_blueprint_piece_gets_its_saved_data_and_scale_and_keeps_the_scale_when_loaded_again()
    {
        Start(Flat);
        string name = Unique("data");
        // The line adds scale 2;2;2 and an encoded data field after the usual fields.
        Generate(name, new LocationOptions(), "#Pieces", "wood_wall;B;0;0;0;0;0;0;1;;2;2;2;CAAAAAElP8+TAwAAAA==");
        ZDO wall = Assert.Single(Zdos("wood_wall"));
        Assert.Equal(3, wall.GetInt("example.level"));
        Assert.Equal(new Vector3(2f, 2f, 2f), Instance(wall).transform.localScale);
        // Restarting loads the world from disk, showing the scale is kept on load and not only
        // when the piece is first spawned.
        Restart(Flat, World, name);
        Simulation.Frame();
        Assert.Equal(new Vector3(2f, 2f, 2f), Instance(Assert.Single(Zdos("wood_wall"))).transform.localScale);
    }
}
