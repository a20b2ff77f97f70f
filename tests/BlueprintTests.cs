/*
 * Tests blueprint handling at two levels. Structure terrain from a blueprint reaches a zone's
 * terrain compiler only once the zone is loaded, only once, and turned with its parent. Parsing
 * keeps only piece records. The hash and parsed pieces stay as first read, name lookup accepts
 * only plain file names, and footprint centring moves pieces horizontally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MelteRo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class BlueprintTests : GameTest
{
    [Fact]
    public void Structure_terrain_is_written_into_the_loaded_zones_once_at_the_parent_rotation()
    {
        Start(Flat);
        GameObject parent = Object.Instantiate(ZNetScene.instance.GetPrefab("stone_floor"), new Vector3(10f, 40f, 10f), Quaternion.Euler(0f, 90f, 0f)), holder = null;
        LocationOptions options = new LocationOptions { BlueprintPath = Blueprint(Snapshot), TerrainHeight = true, TerrainPaint = true };
        ZDO root = parent.GetComponent<ZNetView>().GetZDO();
        Assert.True(Structures.Update(ref holder, parent.transform, options));
        Simulation.Run(6f);
        // No zone is spawned yet, so after the update and six simulated seconds nothing has been
        // written under this key.
        Assert.Equal("", root.GetString("belbevan.location.structureTerrain"));

        // Zone (0, 0) spans -32 to 32 on x and z, so it holds the parent at (10, 10); loading it
        // lets the terrain be written.
        ZoneSystem.instance.SpawnZone(new Vector2s(0, 0));
        Simulation.Run(6f);
        Assert.NotEqual("", root.GetString("belbevan.location.structureTerrain"));
        // A yaw of 90 degrees sends local (5, 0, 0) to world (0, 0, -5), so this point is (10, 40,
        // 5) and the next check reads (10, 40, 15).
        Vector3 east = parent.transform.position + parent.transform.rotation * new Vector3(5f, 0f, 0f);
        Assert.Equal(44f, Ground(east), 2);
        Assert.Equal(40f, Ground(parent.transform.position + parent.transform.rotation * new Vector3(-5f, 0f, 0f)), 2);
        Assert.Equal(new Color(0f, 0f, 1f, 1f), Paint(east));

        byte[] saved = Assert.Single(Zdos("_TerrainCompiler")).GetByteArray("TCData".GetStableHashCode());
        Assert.True(Structures.Update(ref holder, parent.transform, options));
        Simulation.Run(6f);
        // Assert.Same compares references, so a second write of equal bytes would still fail the
        // test.
        Assert.Same(saved, Zdos("_TerrainCompiler")[0].GetByteArray("TCData".GetStableHashCode()));
    }

    [Fact]
    public void Parse_reads_only_piece_records_and_names_the_line_of_a_short_one()
    {
        // Only the B records are expected back: M and T types are skipped and spaces around a name
        // are trimmed. The three-field line after #SnapPoints raises no error, so that section is
        // not read as pieces.
        string path = Blueprint("#Name:house", "#Pieces", "LocationProxy;M;0;0;0;0;0;0;1;", "terrain_flat;T;0;0;0;0;0;0;1;",
            "raise_x;T;0;0;0;0;0;0;1;", "sfx_x;T;0;0;0;0;0;0;1;", "vfx_x;T;0;0;0;0;0;0;1;",
            " wood_wall ;B;1.5;2;3;0;0.7071068;0;0.7071068;info;2;3;4;CAAAAAElP8+TAwAAAA==", "stone_floor;B;0;0;0;0;0;0;1;",
            "#SnapPoints", "not;a;record");
        Blueprints.BlueprintPiece[] pieces = Blueprints.Parse(path).ToArray();
        Assert.Equal(new[] { "wood_wall", "stone_floor" }, pieces.Select(p => p.Prefab));
        // In the first record the three fields after the info text are its scale, and the last
        // field is its data.
        Assert.Equal((new Vector3(1.5f, 2f, 3f), new Vector3(2f, 3f, 4f), true), (pieces[0].Position, pieces[0].Scale, pieces[0].Data.HasFields));
        Assert.Equal((Vector3.one, false), (pieces[1].Scale, pieces[1].Data.HasFields));
        Assert.NotEqual(pieces[0].Record, pieces[1].Record);

        // This record has five fields and is the third line, counting from one.
        FormatException error = Assert.Throws<FormatException>(() => Blueprints.Parse(Blueprint("#Name:x", "#Pieces", "wood_wall;B;0;0;0")));
        Assert.Equal("piece record at line 3 has fewer than 10 fields", error.Message);
    }

    [Fact]
    public void Hash_is_the_sha256_of_the_file_and_stays_as_first_read()
    {
        string path = Blueprint("#Pieces", "wood_wall;B;0;0;0;0;0;0;1;");
        byte[] expected = SHA256.HashData(File.ReadAllBytes(path));
        Assert.Equal(expected, Blueprints.Hash(path));
        // The file changes on disk, but the hash and the parsed piece both keep its first content.
        File.WriteAllLines(path, new[] { "#Pieces", "stone_floor;B;0;0;0;0;0;0;1;" });
        Assert.Equal(expected, Blueprints.Hash(path));
        Assert.Equal("wood_wall", Assert.Single(Blueprints.Parse(path)).Prefab);
    }

    [Fact]
    public void Resolve_accepts_only_plain_names_of_files_in_the_folder()
    {
        string path = Path.Combine(Config, "house.blueprint");
        File.WriteAllText(path, "#Pieces");
        Assert.Equal(path, Blueprints.Resolve(Config, "house"));
        Assert.Equal(path, Blueprints.Resolve(Config, "house.blueprint"));
        // Path separators, a leading "..", a name with no file and a blank name all give null.
        Assert.All(new[] { "a/house", "a\\house", "..house", "missing", " " }, name => Assert.Null(Blueprints.Resolve(Config, name)));
    }

    [Fact]
    public void CenterFootprint_centres_the_pieces_horizontally_and_returns_the_shift()
    {
        var pieces = new[] { new Vector3(0f, 2f, 2f), new Vector3(10f, 6f, 6f), new Vector3(4f, 3f, 3f) }
            .Select(position => new Blueprints.BlueprintPiece { Position = position }).ToList();
        // x spans 0 to 10 and z spans 2 to 6, so the shift is their midpoints, 5 and 4, and y is
        // left alone; an empty list gives no shift.
        Assert.Equal(new Vector3(5f, 0f, 4f), Blueprints.CenterFootprint(pieces));
        Assert.Equal(new[] { new Vector3(-5f, 2f, -2f), new Vector3(5f, 6f, 2f), new Vector3(-1f, 3f, -1f) }, pieces.Select(p => p.Position));
        Assert.Equal(Vector3.zero, Blueprints.CenterFootprint(new System.Collections.Generic.List<Blueprints.BlueprintPiece>()));
    }
}
