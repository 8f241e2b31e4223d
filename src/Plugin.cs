/*
 * Builds an Irn-Bru can scrap item at plugin start-up entirely from code and embedded resources,
 * then registers it with LethalLib for every moon. Awake reads the config, loads the label, icon
 * and grab sound from the assembly's embedded resources, generates the can mesh, builds two
 * materials and assembles a network prefab with collider, audio, scan node and PhysicsProp. The
 * materials use HDRP/Lit if it can be found at start-up; otherwise a fallback shader is used and
 * OnSceneLoaded swaps HDRP/Lit in on a later scene load. The two material fields and the label
 * texture are shared between Awake, the scene hook and ApplyMaterialProperties.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;

namespace IrnBruScrap
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "jalribex.irnbruscrap";
        public const string NAME = "IrnBruScrap";
        public const string VERSION = "1.0.0";

        // Can geometry.
        private const float Radius = 0.04f;
        /// <summary>
        /// The three vertical sections stack bottom to top into Height, which works out to 0.008 +
        /// 0.1136 + 0.014 = 0.1356.
        /// </summary>
        private const float BottomTaper = 0.008f;
        private const float LabelHeight = 0.1136f;
        private const float TopTaper = 0.014f;
        private const float Height = BottomTaper + LabelHeight + TopTaper;
        private const int Segments = 24;

        /// <summary>
        /// Set first in Awake so BuildMaterials can log through it.
        /// </summary>
        internal static ManualLogSource Log;
        private Material labelMaterial;
        private Material metalMaterial;
        private Texture2D labelTexture;

        /// <summary>
        /// Order matters: the label texture must be loaded before BuildMaterials, because
        /// ApplyMaterialProperties reads labelTexture.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            ConfigEntry<int> rarity = Config.Bind(
                "Spawning",
                "Rarity",
                8,
                "Spawn weight on every moon. Vanilla scrap usually sits between 5 and 100, so lower = rarer. 0 disables spawning."
            );
            ConfigEntry<int> minValue = Config.Bind(
                "Value",
                "MinValue",
                20,
                "Lowest scrap value in credits."
            );
            ConfigEntry<int> maxValue = Config.Bind(
                "Value",
                "MaxValue",
                55,
                "Highest scrap value in credits."
            );
            ConfigEntry<Vector3> positionOffset = Config.Bind(
                "Holding",
                "PositionOffset",
                new Vector3(0f, 0.06f, 0f),
                "Position of the can relative to the player's hand. Tweak if it looks off when held."
            );
            ConfigEntry<Vector3> rotationOffset = Config.Bind(
                "Holding",
                "RotationOffset",
                new Vector3(0f, 90f, 0f),
                "Rotation (degrees) of the can relative to the player's hand."
            );

            // Only the label gets mipmaps; the icon is shown flat in the UI.
            labelTexture = LoadTexture("label.png", true);
            Texture2D icon = LoadTexture("icon.png", false);
            AudioClip grabSFX = LoadWav("canabru.wav", "canabru");

            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("IrnBruCan");
            // The collider is 0.096 wide against the mesh's 0.08 diameter, and Height tall to
            // match the mesh's vertical extent, which is centred on the origin.
            prefab.tag = "PhysicsProp";
            prefab.layer = LayerMask.NameToLayer("Props");
            prefab.AddComponent<MeshFilter>().sharedMesh = BuildCanMesh();
            MeshRenderer renderer = prefab.AddComponent<MeshRenderer>();
            BuildMaterials();
            // The order of this array must match the submesh order in BuildCanMesh: index 0 is the
            // label, index 1 the metal.
            renderer.sharedMaterials = new Material[] { labelMaterial, metalMaterial };

            BoxCollider physicsCollider = prefab.AddComponent<BoxCollider>();
            physicsCollider.size = new Vector3(0.096f, Height, 0.096f);
            AudioSource audioSource = prefab.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Fully 3D sound with linear fall-off between 1 and 20 units.
            audioSource.spatialBlend = 1f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 20f;

            GameObject scanNode = new GameObject("ScanNode");
            scanNode.transform.SetParent(prefab.transform, false);
            scanNode.layer = LayerMask.NameToLayer("ScanNode");
            BoxCollider scanCollider = scanNode.AddComponent<BoxCollider>();
            scanCollider.size = new Vector3(0.25f, 0.25f, 0.25f);
            ScanNodeProperties scanProperties = scanNode.AddComponent<ScanNodeProperties>();
            scanProperties.headerText = "Irn-Bru";
            scanProperties.subText = "Value: ";
            scanProperties.nodeType = 2;
            scanProperties.minRange = 1;
            scanProperties.maxRange = 13;
            scanProperties.requiresLineOfSight = true;
            scanProperties.creatureScanID = -1;

            // Normalises the config so 1 <= valueMin < valueMax even if the two are swapped, equal
            // or non-positive. Swapped 60/30 gives 30 and 60; equal 40/40 gives 40 and 41; 0/0
            // gives 1 and 2.
            int valueMin = Mathf.Max(1, Mathf.Min(minValue.Value, maxValue.Value));
            int valueMax = Mathf.Max(valueMin + 1, Mathf.Max(minValue.Value, maxValue.Value));

            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "IrnBruCan";
            item.itemName = "Irn-Bru";
            item.isScrap = true;
            // Item.minValue/maxValue are stored pre-scaled by the scrap value multiplier (default
            // 0.4), so divide by it to make minValue/maxValue round-trip to the config values.
            item.minValue = Mathf.RoundToInt(valueMin / 0.4f);
            item.maxValue = Mathf.RoundToInt(valueMax / 0.4f);
            item.weight = 1.01f;
            item.twoHanded = false;
            item.twoHandedAnimation = false;
            item.requiresBattery = false;
            item.isConductiveMetal = false;
            item.itemSpawnsOnGround = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.allowDroppingAheadOfPlayer = true;
            item.syncGrabFunction = false;
            item.syncDiscardFunction = false;
            item.syncUseFunction = false;

            item.restingRotation = new Vector3(0f, 0f, 0f);
            // The mesh is centred on its pivot, so half the height (0.0678) is the distance from
            // the pivot down to the base.
            item.verticalOffset = Height / 2;
            item.rotationOffset = rotationOffset.Value;
            item.positionOffset = positionOffset.Value;

            item.grabSFX = grabSFX;

            item.itemIcon = Sprite.Create(
                icon,
                new Rect(0, 0, icon.width, icon.height),
                new Vector2(0.5f, 0.5f),
                100f
            );
            item.itemIcon.name = "IrnBruIcon";
            item.itemIcon.hideFlags = HideFlags.HideAndDontSave;
            // HideAndDontSave keeps these generated objects out of every scene, so scene loads do
            // not destroy them.
            item.hideFlags = HideFlags.HideAndDontSave;

            item.spawnPrefab = prefab;

            PhysicsProp script = prefab.AddComponent<PhysicsProp>();
            script.itemProperties = item;
            script.grabbable = true;
            script.grabbableToEnemies = true;
            script.mainObjectRenderer = renderer;

            // Zero or negative rarity skips registration; the prefab and item are still built.
            if (rarity.Value > 0)
            {
                Items.RegisterScrap(item, rarity.Value, Levels.LevelTypes.All);
                Log.LogInfo(
                    "Irn-Bru scrap registered (rarity " + rarity.Value + ", value " + valueMin + "-" + valueMax + ")."
                );
            }
            else
            {
                Log.LogInfo("Irn-Bru scrap loaded but spawning is disabled (rarity 0).");
            }

            // Only hooks scene loads when start-up had to fall back, so the retry costs nothing
            // when HDRP/Lit was already found.
            if (labelMaterial.shader == null || labelMaterial.shader.name != "HDRP/Lit")
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
        }

        /// <summary>
        /// Runs on every scene load until HDRP/Lit is found; it unsubscribes only after a
        /// successful swap, so a miss just waits for the next load.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Shader hdrpLit = Shader.Find("HDRP/Lit");
            if (hdrpLit == null)
            {
                return;
            }
            labelMaterial.shader = hdrpLit;
            metalMaterial.shader = hdrpLit;
            // Re-applies the texture, colours and surface values so they are set against the new
            // shader's properties.
            ApplyMaterialProperties();

            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Both materials share one shader choice, tried in order: HDRP/Lit, then Standard, then
        /// Sprites/Default.
        /// </summary>
        private void BuildMaterials()
        {
            Shader shader = Shader.Find("HDRP/Lit");
            // HDRP/Lit may not be available yet, so fall back to something working now and let
            // OnSceneLoaded swap HDRP/Lit in when it shows up.
            if (shader == null)
            {
                Log.LogWarning(
                    "HDRP/Lit shader not found yet, will retry when a scene loads."
                );
                shader = Shader.Find("Standard");
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
            }

            labelMaterial = new Material(shader);
            labelMaterial.name = "IrnBruLabel";
            metalMaterial = new Material(shader);
            metalMaterial.name = "IrnBruMetal";
            labelMaterial.hideFlags = HideFlags.HideAndDontSave;
            metalMaterial.hideFlags = HideFlags.HideAndDontSave;
            ApplyMaterialProperties();
        }

        /// <summary>
        /// Sets values under both the generic names (mainTexture, color) and the HDRP property
        /// names, so the same call works for both the fallback shader and HDRP/Lit.
        /// </summary>
        private void ApplyMaterialProperties()
        {
            labelMaterial.mainTexture = labelTexture;
            labelMaterial.SetTexture("_BaseColorMap", labelTexture);
            labelMaterial.SetColor("_BaseColor", Color.white);
            labelMaterial.SetFloat("_Metallic", 0.3f);
            labelMaterial.SetFloat("_Smoothness", 0.55f);

            Color metalColor = new Color(0.72f, 0.74f, 0.76f, 1f);
            metalMaterial.color = metalColor;
            metalMaterial.SetColor("_BaseColor", metalColor);
            metalMaterial.SetFloat("_Metallic", 0.9f);
            metalMaterial.SetFloat("_Smoothness", 0.6f);
        }

        /// <summary>
        /// Builds a lathed can from three bands and two caps. Heights run from -0.0678 at the base
        /// to 0.0678 at the top, with the label band between -0.0598 and 0.0538. The bottom band
        /// widens from 0.0328 to the full 0.04 radius, and the top band narrows to a 0.0312 rim.
        /// Label triangles go to submesh 0 and all metal triangles to submesh 1.
        /// </summary>
        private static Mesh BuildCanMesh()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> labelTriangles = new List<int>();
            List<int> metalTriangles = new List<int>();

            float bottomY = -Height / 2;
            float labelBottomY = bottomY + BottomTaper;
            float labelTopY = labelBottomY + LabelHeight;
            float topY = Height / 2;

            float bottomRadius = 0.0328f;
            float rimRadius = Radius * 0.78f;

            AddBand(vertices, normals, uvs, labelTriangles, Radius, labelBottomY, Radius, labelTopY, true);
            AddBand(vertices, normals, uvs, metalTriangles, bottomRadius, bottomY, Radius, labelBottomY, false);
            AddBand(vertices, normals, uvs, metalTriangles, Radius, labelTopY, rimRadius, topY, false);
            AddCap(vertices, normals, uvs, metalTriangles, rimRadius, topY, true);
            AddCap(vertices, normals, uvs, metalTriangles, bottomRadius, bottomY, false);

            Mesh mesh = new Mesh();
            mesh.name = "IrnBruCan";
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(labelTriangles, 0);
            mesh.SetTriangles(metalTriangles, 1);
            mesh.RecalculateBounds();
            // Tangents come after UVs and normals are set because they are derived from both.
            mesh.RecalculateTangents();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        /// <summary>
        /// Emits Segments + 1 vertex pairs, each pair being a bottom ring point and a top ring
        /// point at one angle. The first and last pairs coincide in space, so the label's u can run
        /// from 0 to 1 without wrapping back across the seam. With 24 segments that is 50 vertices
        /// and 48 triangles per band.
        /// </summary>
        private static void AddBand(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
            float rLow, float yLow, float rHigh, float yHigh, bool labelUv)
        {
            int start = verts.Count;
            // The outward normal of a cone side tilts by this slope. For the bottom band, (0.0328
            // - 0.04) / 0.008 = -0.9, so the normal points partly down. For the top band it is
            // about 0.63, so the normal points partly up. For the straight label band it is 0.
            float slope = (rLow - rHigh) / (yHigh - yLow);
            for (int i = 0; i <= Segments; i++)
            {
                float u = i / (float)Segments;
                float angle = u * Mathf.PI * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                Vector3 normal = new Vector3(cos, slope, sin).normalized;
                verts.Add(new Vector3(cos * rLow, yLow, sin * rLow));
                verts.Add(new Vector3(cos * rHigh, yHigh, sin * rHigh));
                norms.Add(normal);
                norms.Add(normal);
                // Only the label band spreads the texture around the can; metal vertices all share
                // one fixed UV.
                uvs.Add(labelUv ? new Vector2(u, 0f) : new Vector2(0.01f, 0.01f));
                uvs.Add(labelUv ? new Vector2(u, 1f) : new Vector2(0.01f, 0.01f));
            }
            for (int i = 0; i < Segments; i++)
            {
                // Each quad joins pair i to pair i + 1; vertices alternate low and high, so the
                // next pair starts two indices on.
                int low0 = start + i * 2;
                int high0 = low0 + 1;
                int low1 = low0 + 2;
                int high1 = low0 + 3;
                tris.Add(low0);
                tris.Add(high0);
                tris.Add(high1);
                tris.Add(low0);
                tris.Add(high1);
                tris.Add(low1);
            }
        }

        /// <summary>
        /// Builds a flat triangle fan: one centre vertex plus Segments + 1 rim vertices, all
        /// sharing the up or down normal.
        /// </summary>
        private static void AddCap(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
            float r, float y, bool up)
        {
            int center = verts.Count;
            Vector3 normal = up ? Vector3.up : Vector3.down;
            verts.Add(new Vector3(0f, y, 0f));
            norms.Add(normal);
            uvs.Add(new Vector2(0.01f, 0.01f));
            for (int i = 0; i <= Segments; i++)
            {
                float angle = i / (float)Segments * Mathf.PI * 2f;
                verts.Add(new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r));
                norms.Add(normal);
                uvs.Add(new Vector2(0.01f, 0.01f));
            }
            for (int i = 0; i < Segments; i++)
            {
                int edge = center + 1 + i;
                // The winding is reversed between the top and bottom caps, so each cap faces the
                // same way as its normal.
                if (up)
                {
                    tris.Add(center);
                    tris.Add(edge + 1);
                    tris.Add(edge);
                }
                else
                {
                    tris.Add(center);
                    tris.Add(edge);
                    tris.Add(edge + 1);
                }
            }
        }

        /// <summary>
        /// Manifest resource names usually carry a namespace prefix, so the lookup matches by
        /// case-insensitive suffix. The first name ending in fileName wins, and it throws if none
        /// matches.
        /// </summary>
        private static byte[] ReadResource(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name.EndsWith(fileName, System.StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        return memory.ToArray();
                    }
                }
            }
            throw new FileNotFoundException("Embedded resource not found: " + fileName);
        }

        private static Texture2D LoadTexture(string fileName, bool mipmaps)
        {
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image's dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
            texture.name = Path.GetFileNameWithoutExtension(fileName);
            texture.LoadImage(ReadResource(fileName));
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        // Minimal PCM WAV reader. Walks the chunks to find the data chunk instead of assuming
        // it directly follows fmt.
        private static AudioClip LoadWav(string fileName, string clipName)
        {
            byte[] bytes = ReadResource(fileName);
            // Rejects anything shorter than a canonical 44-byte header or not starting with RIFF
            // before the chunk walk begins.
            if (bytes.Length < 44 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
            {
                throw new InvalidDataException(fileName + " is not a RIFF/WAV file");
            }

            // These defaults are only used if no fmt chunk appears before the data chunk.
            int channels = 1;
            int sampleRate = 44100;
            int bits = 16;
            int dataStart = -1;
            int dataLength = 0;

            // Chunks begin after the 12-byte RIFF header, which holds the RIFF tag, the size and
            // the form type.
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int size = System.BitConverter.ToInt32(bytes, pos + 4);
                int body = pos + 8;
                if (chunk == "fmt ")
                {
                    // Within the fmt body, the channel count is at offset 2, the sample rate at 4
                    // and the bits per sample at 14.
                    channels = System.BitConverter.ToInt16(bytes, body + 2);
                    sampleRate = System.BitConverter.ToInt32(bytes, body + 4);
                    bits = System.BitConverter.ToInt16(bytes, body + 14);
                }
                else if (chunk == "data")
                {
                    dataStart = body;
                    // Clamped so a data chunk that claims more bytes than the file holds only
                    // reads what is present.
                    dataLength = System.Math.Min(size, bytes.Length - body);
                    break;
                }
                // RIFF chunks are word-aligned, so an odd-sized chunk is followed by one pad byte;
                // a 17-byte chunk advances by 8 + 17 + 1.
                pos = body + size + (size & 1);
            }

            if (dataStart < 0)
            {
                throw new InvalidDataException(fileName + " has no data chunk");
            }

            int bytesPerSample = bits / 8;
            int sampleCount = dataLength / bytesPerSample;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int o = dataStart + (i * bytesPerSample);
                switch (bits)
                {
                    case 8:
                        // 8-bit WAV samples are unsigned around 128, while the other depths are
                        // signed little-endian.
                        samples[i] = (bytes[o] - 128) / 128f;
                        break;
                    case 16:
                        samples[i] = System.BitConverter.ToInt16(bytes, o) / 32768f;
                        break;
                    case 24:
                        // The top byte is cast to sbyte so the 24-bit value is sign-extended;
                        // bytes 00 00 80 give -8388608, which becomes -1.
                        samples[i] = (bytes[o] | (bytes[o + 1] << 8) | ((sbyte)bytes[o + 2] << 16)) / 8388608f;
                        break;
                    case 32:
                        samples[i] = System.BitConverter.ToInt32(bytes, o) / 2147483648f;
                        break;
                    default:
                        throw new InvalidDataException("Unsupported WAV bit depth: " + bits);
                }
            }

            // Samples are interleaved, so a frame holds one sample per channel: 1000 stereo
            // samples make 500 frames.
            int frames = sampleCount / channels;
            AudioClip clip = AudioClip.Create(clipName, frames, channels, sampleRate, false);
            clip.SetData(samples, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
