/*
 * Starts the plug-in once per test against a fresh temporary config folder and checks what the
 * game is handed: the scrap entry, the item's values and offsets, the can prefab's mesh,
 * materials, collider and scan node, the icon and grab sound, and the later shader swap. Every
 * test goes through Start, which resets the static registries and the HDRP/Lit entry, can seed a
 * settings file, sends console output to a per-test log and adds the Plugin component, whose Awake
 * does all the work during that call. Dispose removes the folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using IrnBruScrap;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-ins keep static state (registered scrap, prefabs, loaded shaders, the config folder).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID folder and never
    /// reads a settings file that another test wrote.
    /// </summary>
    private readonly string configFolder = Path.Combine(Path.GetTempPath(), "irnbruscrap-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter log = new StringWriter();

    private string SettingsFile => Path.Combine(configFolder, "jalribex.irnbruscrap.cfg");

    public void Dispose()
    {
        // The folder exists only once the plug-in has written its file or Start has seeded one, so
        // a test may end with nothing to delete.
        if (Directory.Exists(configFolder))
        {
            Directory.Delete(configFolder, true);
        }
    }

    // Starts the plug-in as the loader does, from this test's own settings file and shader state, and
    // returns the item found from the network prefab.
    private Item Start(string settings = null, bool hdrpLoaded = false)
    {
        // Both registries are static, so without clearing them the Single below would see the
        // previous test's prefab as well and throw.
        Items.scrapItems.Clear();
        NetworkPrefabs.Prefabs.Clear();
        // HDRP/Lit has to be removed explicitly, or an earlier test that added it would let this
        // start find the shader at once.
        if (hdrpLoaded)
        {
            Shader.Loaded.Add("HDRP/Lit");
        }
        else
        {
            Shader.Loaded.Remove("HDRP/Lit");
        }
        Paths.ConfigPath = configFolder;
        if (settings != null)
        {
            Directory.CreateDirectory(configFolder);
            File.WriteAllText(SettingsFile, settings);
        }
        // Output is redirected before the plug-in starts, so its start-up messages land in this
        // test's own log.
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return NetworkPrefabs.Prefabs.Single().GetComponent<PhysicsProp>().itemProperties;
    }

    [Fact]
    public void Job1_DefaultsRegisterTheCanOnAllLevelsAndWriteTheSettingsFile()
    {
        Item item = Start();

        Items.ScrapItem scrap = Assert.Single(Items.scrapItems);
        Assert.Same(item, scrap.item);
        // The stored values are expected to be the credit range over 0.4: 20 / 0.4 = 50, and 55 /
        // 0.4 = 137.5, which is expected as 138.
        Assert.Equal(8, scrap.rarity);
        Assert.Equal(Levels.LevelTypes.All, scrap.spawnLevels);
        Assert.Equal(50, item.minValue);
        Assert.Equal(138, item.maxValue);
        Assert.Contains("Irn-Bru scrap registered (rarity 8, value 20-55).", log.ToString());
        string settings = File.ReadAllText(SettingsFile);
        foreach (string line in new[] { "[Spawning]", "Rarity = 8", "[Value]", "MinValue = 20", "MaxValue = 55", "[Holding]",
            "PositionOffset = (0, 0.06, 0)", "RotationOffset = (0, 90, 0)", "## Lowest scrap value in credits." })
        {
            Assert.Contains(line, settings);
        }

        // The written file reads back as it was.
        Item again = Start();
        Assert.Equal(new Vector3(0f, 0.06f, 0f), again.positionOffset);
        Assert.Equal(138, again.maxValue);
    }

    /// <summary>
    /// In the first row the swapped 60 and 30 are expected as 30-60, stored as 30 / 0.4 = 75 and 60
    /// / 0.4 = 150. In the second row both zeros are expected as 1-2, stored as 2 and 5, so 1 / 0.4
    /// = 2.5 is expected to round to the even 2.
    /// </summary>
    [Theory]
    [InlineData(60, 30, 75, 150, "30-60")]
    [InlineData(0, 0, 2, 5, "1-2")]
    public void Job2_EditedSettingsReachTheItem(int min, int max, int storedMin, int storedMax, string range)
    {
        Item item = Start("[Spawning]\nRarity = 3\n[Value]\nMinValue = " + min + "\nMaxValue = " + max
            + "\n[Holding]\nPositionOffset = (0.1, 0.2, 0.3)\nRotationOffset = (10, 20, 30)\n");

        Assert.Equal(3, Assert.Single(Items.scrapItems).rarity);
        Assert.Equal(storedMin, item.minValue);
        Assert.Equal(storedMax, item.maxValue);
        Assert.Contains("(rarity 3, value " + range + ").", log.ToString());
        Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), item.positionOffset);
        Assert.Equal(new Vector3(10f, 20f, 30f), item.rotationOffset);
    }

    [Fact]
    public void Job3_RarityZeroBuildsTheItemButRegistersNothing()
    {
        Item item = Start("[Spawning]\nRarity = 0\n");

        Assert.Empty(Items.scrapItems);
        Assert.Equal("Irn-Bru", item.itemName);
        // Even when nothing is registered as scrap, the prefab is still built and registered as a
        // network prefab, and the item points back to it.
        Assert.Same(NetworkPrefabs.Prefabs.Single(), item.spawnPrefab);
        Assert.Contains("Irn-Bru scrap loaded but spawning is disabled (rarity 0).", log.ToString());
    }

    [Fact]
    public void Job4_TheCanPrefabHoldsTheMeshMaterialsColliderAndProp()
    {
        Item item = Start();
        GameObject prefab = item.spawnPrefab;

        Assert.Equal("IrnBruCan", prefab.name);
        Assert.Equal("PhysicsProp", prefab.tag);
        Assert.Equal(6, prefab.layer);
        Mesh mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(2, mesh.subMeshCount);
        // The count 24 * 6 equals 24 quads of two triangles each. Submesh 1 adds two more bands of
        // 24 quads and two fans of 24 triangles.
        Assert.Equal(24 * 6, mesh.GetTriangles(0).Length);
        Assert.Equal(2 * 24 * 6 + 2 * 24 * 3, mesh.GetTriangles(1).Length);
        AssertVector(new Vector3(0.08f, 0.1356f, 0.08f), mesh.bounds.size);
        AssertVector(new Vector3(), mesh.bounds.center);
        MeshRenderer renderer = prefab.GetComponent<MeshRenderer>();
        Assert.Equal(new[] { "IrnBruLabel", "IrnBruMetal" }, renderer.sharedMaterials.Select(m => m.name));
        Assert.Equal("label", renderer.sharedMaterials[0].mainTexture.name);
        Assert.Equal(256, renderer.sharedMaterials[0].mainTexture.width);
        Assert.Null(renderer.sharedMaterials[1].mainTexture);
        // The collider is 1.2 times the mesh width on x and z (0.08 * 1.2 = 0.096) and exactly the
        // mesh height.
        Assert.Equal(new Vector3(0.096f, 0.1356f, 0.096f), prefab.GetComponent<BoxCollider>().size);
        Assert.Equal(1f, prefab.GetComponent<AudioSource>().spatialBlend);
        PhysicsProp prop = prefab.GetComponent<PhysicsProp>();
        Assert.Same(item, prop.itemProperties);
        Assert.Same(renderer, prop.mainObjectRenderer);
        Assert.True(prop.grabbable && prop.grabbableToEnemies);

        // Each triangle faces outward, clockwise as the engine's front face, and its vertices' normals
        // (tilted with the tapers, flat on the caps) lie within about 11 degrees of it.
        Vector3[] v = mesh.vertices;
        foreach (int[] triangles in new[] { mesh.GetTriangles(0), mesh.GetTriangles(1) })
        {
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 a = v[triangles[i]], b = v[triangles[i + 1]], c = v[triangles[i + 2]];
                // This is the cross product (b - a) × (c - a) of the triangle's edges. A
                // degenerate triangle normalizes to the zero vector, gives a dot product of 0 and
                // fails the check.
                Vector3 face = new Vector3(
                    (b.y - a.y) * (c.z - a.z) - (b.z - a.z) * (c.y - a.y),
                    (b.z - a.z) * (c.x - a.x) - (b.x - a.x) * (c.z - a.z),
                    (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)).normalized;
                for (int k = i; k < i + 3; k++)
                {
                    Vector3 n = mesh.normals[triangles[k]];
                    // A dot product of 0.98 between unit vectors corresponds to acos 0.98 ≈ 11.5
                    // degrees.
                    Assert.True(face.x * n.x + face.y * n.y + face.z * n.z > 0.98f, "triangle " + i / 3);
                }
            }
        }
    }

    [Fact]
    public void Job5_TheScanNodeIsAChildOnItsOwnLayer()
    {
        // Find only searches direct children, so this also checks that the scan node was parented
        // straight to the prefab.
        GameObject scanNode = Start().spawnPrefab.transform.Find("ScanNode").gameObject;

        Assert.Equal(22, scanNode.layer);
        Assert.Equal(new Vector3(0.25f, 0.25f, 0.25f), scanNode.GetComponent<BoxCollider>().size);
        ScanNodeProperties scan = scanNode.GetComponent<ScanNodeProperties>();
        Assert.Equal("Irn-Bru", scan.headerText);
        Assert.Equal("Value: ", scan.subText);
        Assert.Equal(2, scan.nodeType);
        Assert.Equal(1, scan.minRange);
        Assert.Equal(13, scan.maxRange);
        Assert.True(scan.requiresLineOfSight);
    }

    [Fact]
    public void Job6_IconAndGrabSoundComeFromTheShippedFiles()
    {
        Item item = Start();

        // The shipped icon.png is 64 x 64; canabru.wav is 0.2 s of 16-bit mono at 44100 Hz.
        Assert.Equal("IrnBruIcon", item.itemIcon.name);
        Assert.Equal(64, item.itemIcon.texture.width);
        Assert.Equal(64, item.itemIcon.rect.height);
        Assert.Equal("canabru", item.grabSFX.name);
        // 0.2 s × 44100 Hz gives 8820 frames. With one channel, that is also 8820 samples.
        Assert.Equal(8820, item.grabSFX.samples);
        Assert.Equal(1, item.grabSFX.channels);
        Assert.Equal(44100, item.grabSFX.frequency);
    }

    [Fact]
    public void Job7_FallbackShaderSwapsToHdrpLitAtTheFirstSceneLoadThatFindsIt()
    {
        Material[] materials = Start().spawnPrefab.GetComponent<MeshRenderer>().sharedMaterials;
        Texture2D label = materials[0].mainTexture;

        Assert.Contains("HDRP/Lit shader not found yet, will retry when a scene loads.", log.ToString());
        Assert.All(materials, m => Assert.Equal("Standard", m.shader.name));
        // A scene load while HDRP/Lit is still missing must leave both the hook and the shaders as
        // they were.
        SceneManager.LoadScene("MainMenu");
        Assert.All(materials, m => Assert.Equal("Standard", m.shader.name));

        Shader.Loaded.Add("HDRP/Lit");
        // Clearing the texture first shows that the swap puts back the label texture it kept,
        // rather than keeping whatever the material holds.
        materials[0].mainTexture = null;
        SceneManager.LoadScene("SampleSceneRelay");
        Assert.All(materials, m => Assert.Equal("HDRP/Lit", m.shader.name));
        Assert.Same(label, materials[0].mainTexture);
        // In the stub, mainTexture and the named _BaseColorMap are stored separately, so both are
        // checked.
        Assert.Same(label, materials[0].GetTexture("_BaseColorMap"));

        // The hook is gone: a later load sets nothing again.
        materials[0].mainTexture = null;
        SceneManager.LoadScene("Level1Experimentation");
        Assert.Null(materials[0].mainTexture);
    }

    [Fact]
    public void Job7_HdrpLitLoadedAtStartIsUsedWithNoSceneHook()
    {
        Material[] materials = Start(hdrpLoaded: true).spawnPrefab.GetComponent<MeshRenderer>().sharedMaterials;

        Assert.All(materials, m => Assert.Equal("HDRP/Lit", m.shader.name));
        Assert.DoesNotContain("not found", log.ToString());
        // No hook was added at start, so this later load leaves the cleared texture null.
        materials[0].mainTexture = null;
        SceneManager.LoadScene("SampleSceneRelay");
        Assert.Null(materials[0].mainTexture);
    }

    /// <summary>
    /// Bounds come from summed float coordinates, so they are compared to 4 decimal places rather
    /// than exactly.
    /// </summary>
    private static void AssertVector(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
    }
}
