// Does the mod loader's part: starts the plug-in as BepInEx does in the game, then prints what the
// game gets from it, and what a scene load that brings HDRP/Lit changes.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using IrnBruScrap;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

// The plug-in keeps its settings file under BepInEx/config in the working folder, so a second run
// reads back what the first one wrote.
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
// Adding the component runs its Awake during this call, so registration is finished before
// Items.scrapItems is read below.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// With a rarity of 0 the list stays empty, but the prefab is still built, so the lines below still
// have an item to print.
if (Items.scrapItems.Count == 0)
{
    Console.WriteLine("Registered scrap: none");
}
foreach (Items.ScrapItem scrap in Items.scrapItems)
{
    Console.WriteLine($"Registered scrap: {scrap.item.itemName}, rarity {scrap.rarity}, levels {scrap.spawnLevels}");
}

// Single throws unless exactly one network prefab was registered.
GameObject prefab = NetworkPrefabs.Prefabs.Single();
Item item = prefab.GetComponent<PhysicsProp>().itemProperties;
// Credits are the stored values × 0.4, with halves rounded to even. The default 50-138 prints as
// 20-55, since 138 × 0.4 = 55.2.
Console.WriteLine($"Item: {item.name} \"{item.itemName}\", stored value {item.minValue}-{item.maxValue} "
    + $"({Mathf.RoundToInt(item.minValue * 0.4f)}-{Mathf.RoundToInt(item.maxValue * 0.4f)} credits), weight {item.weight}");
Console.WriteLine($"Holding offsets: position {item.positionOffset}, rotation {item.rotationOffset}");
Console.WriteLine($"Prefab: {prefab.name}, tag {prefab.tag}, layer {prefab.layer}, components "
    + string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name)));
Mesh mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
// Each submesh's index count divided by three gives its triangle count, so the can prints 48 +
// 144.
Console.WriteLine($"Mesh: {mesh.name}, {mesh.vertices.Length} vertices, triangles "
    + string.Join(" + ", Enumerable.Range(0, mesh.subMeshCount).Select(i => mesh.GetTriangles(i).Length / 3))
    + $", bounds size {mesh.bounds.size}");
Material[] materials = prefab.GetComponent<MeshRenderer>().sharedMaterials;
// The function reads the same array both times, so the second call shows the swap that the scene
// load made to these same materials.
void PrintMaterials()
{
    foreach (Material material in materials)
    {
        Texture2D texture = material.mainTexture;
        Console.WriteLine($"Material: {material.name}, shader {material.shader.name}, texture "
            + (texture == null ? "none" : $"{texture.name} {texture.width}x{texture.height}"));
    }
}
PrintMaterials();
Console.WriteLine($"Icon: {item.itemIcon.name}, {item.itemIcon.texture.width}x{item.itemIcon.texture.height}");
Console.WriteLine($"Grab sound: {item.grabSFX.name}, {item.grabSFX.samples} frames, "
    + $"{item.grabSFX.channels} channel(s), {item.grabSFX.frequency} Hz");
// Find returns null for a missing child, and .gameObject then throws.
GameObject scanNode = prefab.transform.Find("ScanNode").gameObject;
ScanNodeProperties scan = scanNode.GetComponent<ScanNodeProperties>();
Console.WriteLine($"Scan node: layer {scanNode.layer}, header \"{scan.headerText}\", sub text \"{scan.subText}\"");

// The game's render pipeline brings HDRP/Lit; then a scene loads.
Shader.Loaded.Add("HDRP/Lit");
// The stub raises sceneLoaded before LoadScene returns, so the plug-in's hook has already swapped
// the shaders by the next print.
SceneManager.LoadScene("SampleSceneRelay");
Console.WriteLine("After a scene load with HDRP/Lit:");
PrintMaterials();
