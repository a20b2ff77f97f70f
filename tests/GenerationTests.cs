using System;
using System.IO;
using System.Linq;
using MelteRo;
using UnityEngine;
using Xunit;

public class GenerationTests : GameTest
{
    /// <summary>Level ground at 40 on each disc around (x, 0), rising one unit per unit beyond it.</summary>
    private static Func<float, float, float> Discs(params (float X, float Radius)[] discs) =>
        (x, z) => 40f + Mathf.Max(0f, discs.Min(d => new Vector2(x - d.X, z).magnitude - d.Radius));

    private string WallPath => Blueprint(Wall);

    [Fact]
    public void A_platform_needs_flat_ground_around_it_unless_only_the_fallback_pass_can_place_it()
    {
        Start(Discs((0f, 26f), (192f, 45f)));
        string name = Unique("dense");
        Assert.True(Generator.Register(name, WallPath, new LocationOptions { PlatformRadius = 15f, MaxTerrainDelta = 2f }));
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        Assert.Equal(new Vector3(192f, 40f, 0f), Assert.Single(Instances(name)).m_position);

        Restart(Discs((0f, 26f)), -World, name);
        ZoneSystem.instance.GenerateLocations();
        Assert.Equal(new Vector3(0f, 40f, 0f), Assert.Single(Instances(name)).m_position);
    }

    [Fact]
    public void Locations_keep_off_managed_footprints()
    {
        Start(Flat);
        string first = Unique("wide"), second = Unique("wide"), vanilla = Unique("vanilla");
        Assert.True(Generator.Register(first, WallPath, new LocationOptions { PlatformRadius = 60f }));
        Assert.True(Generator.Register(second, WallPath, new LocationOptions { PlatformRadius = 60f }));
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = vanilla });
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        Vector3 center = Assert.Single(Instances(first)).m_position;
        Assert.True(Vector3.Distance(Assert.Single(Instances(second)).m_position, center) > 120f);
        Assert.True(Vector3.Distance(Assert.Single(Instances(vanilla)).m_position, center) > 70f);
    }

    [Fact]
    public void Site_records_are_saved_per_world_read_back_and_rebuilt_when_corrupt()
    {
        Start(Flat);
        string name = Unique("site");
        Assert.True(Generator.Register(name, WallPath, new LocationOptions
        {
            PlatformRadius = 10f, SmoothTerrain = true, ProtectionRadius = 12f, VegetationRadius = 14f, ClutterRadius = 16f
        }));
        ZNet.instance.ServerLoadWorld();
        ZoneSystem.instance.GenerateLocations();
        Vector3 position = Assert.Single(Instances(name)).m_position;

        Restart(Flat, World, name);
        SiteRecord site = Assert.Single(Sites());
        Assert.Equal((name, 10f, 12f, 14f, 16f, true), (site.Name, site.Platform, site.Protection, site.Vegetation, site.Clutter, site.Smooth));
        Assert.Equal(position, site.Center);
        Assert.Equal(128, site.Widths.Length);
        string file = SiteFile;
        DateTime written = File.GetLastWriteTimeUtc(file);
        byte[] saved = File.ReadAllBytes(file);

        Restart(Flat, World, name);
        Assert.Equal(written, File.GetLastWriteTimeUtc(file));

        File.WriteAllBytes(file, new byte[] { 7, 0, 0, 0, 1 });
        Restart(Flat, World, name);
        Assert.Contains(Logged, line => line.StartsWith("[Warning:MelteRo] Could not load saved location terrain"));
        Assert.Equal(saved, File.ReadAllBytes(file));
    }
}

public class TerrainRuleTests
{
    [Fact]
    public void PlatformRange_judges_the_spread_of_natural_heights_against_the_maximum_delta()
    {
        NaturalTerrain terrain = new NaturalTerrain(new WorldGenerator((x, z) => x * 0.1f));
        Assert.True(terrain.PlatformRange(Vector3.zero, 10f, out float minimum, out float maximum, 2.01f));
        Assert.Equal(-1f, minimum, 3);
        Assert.Equal(1f, maximum, 3);
        Assert.False(terrain.PlatformRange(Vector3.zero, 10f, out _, out _, 1.9f));
        Assert.False(terrain.PlatformRange(Vector3.zero, 10f, out minimum, out maximum, 1.9f, false));
        Assert.Equal(2f, maximum - minimum, 3);
    }

    [Fact]
    public void Blend_widths_grow_where_natural_ground_lies_farther_from_the_platform_and_stop_at_the_maximum()
    {
        Vector3 center = new Vector3(0f, 40f, 0f);
        BlendProfile gentle = BlendProfile.Calculate(center, 10f, 0.2f, 150f, new NaturalTerrain(new WorldGenerator((x, z) => 40f + Mathf.Max(0f, x) * 0.15f)));
        Assert.Equal(30f, gentle.Width(1f, 0f), 3);
        Assert.Equal(1f, gentle.Width(-1f, 0f), 3);
        Assert.Equal(30f, gentle.Maximum, 3);
        BlendProfile steep = BlendProfile.Calculate(center, 10f, 0.2f, 150f, new NaturalTerrain(new WorldGenerator((x, z) => 40f + Mathf.Max(0f, x) * 0.3f)));
        Assert.Equal(150f, steep.Maximum);
        Assert.All(steep.GetWidths(), width => Assert.InRange(width, 1f, 150f));
    }

    [Fact]
    public void Blend_weight_runs_smoothly_from_the_platform_edge_to_the_outer_edge()
    {
        Assert.Equal(new[] { 0f, 0f, 0.15625f, 0.5f, 1f, 1f }, new[] { -1f, 0f, 0.25f, 0.5f, 1f, 2f }.Select(BlendProfile.Weight));
    }
}
