/*
 * Checks where spawned sites land and how terrain is shaped around them. Each test builds ground
 * from a height function of x and z given to Start. The tests cover several cases. An anchor child
 * is moved to the exact spawn point, and every spawned piece is protected. A smoothed snapshot
 * site saves its height and yaw in its site record and its proxy. A flat platform blends out to
 * natural ground. A terrain snapshot is stamped in the site's yaw and is not overwritten by a
 * later world modifier.
 */
using System.Linq;
using MelteRo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SpawnTests : GameTest
{
    [Fact]
    public void An_anchor_spawns_exactly_at_the_spawn_point_and_every_spawned_view_is_protected()
    {
        // Sloped ground makes sure the exact match below cannot come from flat terrain.
        Start((x, z) => 40f + x * 0.05f);
        GameObject prefab = new GameObject(Unique("anchored"));
        prefab.SetActive(false);
        GameObject anchor = Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), prefab.transform, false);
        anchor.name = "wood_wall";
        // Despite the local offset (5, 1, 3) and the 30° turn, the spawned wall must end exactly
        // at the instance position.
        anchor.transform.localPosition = new Vector3(5f, 1f, 3f);
        anchor.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
        Object.Instantiate(ZNetScene.instance.GetPrefab("stone_floor"), prefab.transform, false).name = "stone_floor";
        // The anchor test matches by name prefix. The copies are renamed above to drop "(Clone)"
        // from their names.
        Assert.True(Generator.Register(prefab, new LocationOptions { ProtectPieces = true, IsAnchor = go => go.name.StartsWith("wood_wall") }));
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        SpawnAround(prefab.name);
        Vector3 point = Assert.Single(Instances(prefab.name)).m_position;
        ZDO spawned = Assert.Single(Zdos("wood_wall"));
        Assert.Equal(point, spawned.GetPosition());
        Assert.Equal(point, ZNetScene.instance.FindInstance(spawned.m_uid).transform.position);
        // Every spawned wall and floor must refuse damage, not just the anchor.
        foreach (ZDO piece in Zdos("wood_wall").Concat(Zdos("stone_floor")))
            Assert.False(ZNetScene.instance.FindInstance(piece.m_uid).GetComponent<WearNTear>().ApplyDamage(5f));
    }

    [Fact]
    public void A_smooth_snapshot_site_spawns_at_its_site_height_and_saves_its_yaw()
    {
        // On V-shaped ground rising away from x = 0, a smoothed site ends at a height other than
        // the raw 40.
        Start((x, z) => 40f + Mathf.Abs(x) * 0.1f);
        string name = Unique("smooth");
        Generate(name, new LocationOptions { PlatformRadius = 8f, SmoothTerrain = true, TerrainHeight = true }, Snapshot);
        SiteRecord site = Assert.Single(Sites());
        ZDO proxy = Assert.Single(Zdos("_LocationProxy"));
        Assert.NotEqual(40f, site.Center.y);
        Assert.Equal(site.Center.y, proxy.GetPosition().y);
        // The site's saved yaw must equal the proxy's y rotation, so later stamping can use it.
        Assert.Equal(proxy.GetRotation().eulerAngles.y, site.Yaw);
    }

    [Fact]
    public void A_rebuilt_heightmap_is_flat_on_the_platform_blends_out_and_leaves_natural_ground_beyond()
    {
        // The ground is flat at 40 for x ≤ 0 and rises 0.15 per metre for x > 0.
        float Natural(float x) => 40f + Mathf.Max(0f, x) * 0.15f;
        Start((x, z) => Natural(x));
        string name = Unique("blend");
        Generate(name, new LocationOptions { PlatformRadius = 10f, SmoothTerrain = true }, Wall);
        SiteRecord site = Assert.Single(Sites());
        // 40.75 equals Natural(5), the expected site height, and 15 is the blend width of the
        // first entry in Widths.
        Assert.Equal(40.75f, site.Center.y, 3);
        Assert.Equal(15f, site.Widths[0], 3);
        foreach (float x in new[] { -9f, 0f, 5f, 10f }) Assert.Equal(site.Center.y, Ground(new Vector3(x, 0f, 0f)), 3);
        // At x = 17 the point is 7 m past the 10 m platform, so the ground lerps from the site
        // height toward Natural(17) by Weight(7/15).
        Assert.Equal(Mathf.Lerp(site.Center.y, Natural(17f), BlendProfile.Weight(7f / 15f)), Ground(new Vector3(17f, 0f, 0f)), 3);
        // At 27 m, beyond 10 + 15, the ground is natural again. On the -x side, 16 m out already
        // reads the natural 40, so the blend there has ended sooner.
        Assert.Equal(Natural(27f), Ground(new Vector3(27f, 0f, 0f)), 3);
        Assert.Equal(40f, Ground(new Vector3(-16f, 0f, 0f)), 3);
    }

    [Fact]
    public void A_snapshot_is_stamped_at_the_spawn_yaw_after_the_world_modifiers()
    {
        Start(Flat);
        string name = Unique("stamp");
        Generate(name, new LocationOptions { TerrainHeight = true, TerrainPaint = true }, Snapshot);
        SiteRecord site = Assert.Single(Sites());
        Quaternion yaw = Quaternion.Euler(0f, site.Yaw.Value, 0f);
        // The probes are rotated by the site's yaw, so east and west are measured in the site's
        // own frame. The snapshot raises only the east side, to 44, and paints it blue.
        Vector3 east = site.Center + yaw * new Vector3(5f, 0f, 0f), west = site.Center + yaw * new Vector3(-5f, 0f, 0f);
        Assert.Equal(44f, Ground(east), 2);
        Assert.Equal(40f, Ground(west), 2);
        Assert.Equal(new Color(0f, 0f, 1f, 1f), Paint(east));

        // A leveler placed 10 m up, beside the stamped point, raises ground 6 m further along to
        // 50 but leaves the stamped 44 alone.
        Object.Instantiate(ZNetScene.instance.GetPrefab("terrain_level"), east + yaw * new Vector3(0f, 0f, 3f) + Vector3.up * 10f, Quaternion.identity);
        Simulation.Run(1.5f);
        Assert.Equal(44f, Ground(east), 2);
        Assert.Equal(50f, Ground(east + yaw * new Vector3(0f, 0f, 6f)), 2);
    }
}
