/*
 * Registers carpet and stair-runner build pieces once the game's own prefabs exist, painting every
 * pattern, dye colour and mask kind into DXT1 materials first. CarpetsPlugin loads the embedded
 * bundle at startup and waits; AddPieces then hands the bundle's mask textures, the vanilla rug
 * material and the palettes text to CarpetPainter. It paints every needed combination in one
 * parallel pass, then clones the vanilla rug once per piece, swaps in the bundle model and a
 * cached material, and adds the piece to the hammer. CarpetPainter's static dictionaries carry
 * masks, noise and finished materials from that pass to each AddPiece call. Downscale and Init
 * must be set before any painting.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Carpets
{
    /// <summary>
    /// Jotunn refuses to connect a client and server unless both run this mod with the same version
    /// up to its minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class CarpetsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance in Awake.
        /// </summary>
        public const string PluginGuid = "modularcarpets.valheim";
        public const string PluginName = "Modular Carpets";
        public const string PluginVersion = "0.3.0";

        /// <summary>
        /// Manifest resource names must match exactly, since GetManifestResourceStream does an
        /// exact lookup.
        /// </summary>
        private const string BundleResource = "carpets";
        private const string PalettesResource = "palettes.txt";
        /// <summary>
        /// Every piece is a clone of this vanilla prefab, and its renderer's material is the base
        /// that each painted material copies.
        /// </summary>
        private const string TemplatePrefab = "rug_straw";
        private const string BaseItem = "LeatherScraps";
        private const int IconSize = 64;

        /// <summary>One piece shape: a bundle model, a mask kind, a menu label and its scrap cost.</summary>
        private sealed class Variant
        {
            public readonly string Asset;   // prefab name in the bundle
            public readonly string Kind;    // which kind of mask the variant uses
            public readonly string Label;   // used for the build-menu name
            /// <summary>
            /// Leather scraps per piece; the dye cost is derived from it by DyeAmount.
            /// </summary>
            public readonly int Scraps;

            public Variant(string asset, string kind, string label, int scraps)
            {
                Asset = asset; Kind = kind; Label = label; Scraps = scraps;
            }
        }

        /// <summary>
        /// Each pattern and colour gets one piece per entry; entries sharing a Kind share one mask
        /// and one material, so the floor "straight" and stair "straight" of the same pattern and
        /// colour use the same texture on different models.
        /// </summary>
        private static readonly Variant[] Variants =
        {
            new Variant("Carpet_Floor_2x2", "straight",      "carpet",               4),
            new Variant("Carpet_Floor_2x2", "end",           "carpet end",           4),
            new Variant("Carpet_Floor_2x2", "corner",        "carpet corner",        4),
            new Variant("Carpet_Floor_2x2", "tee",           "carpet T-junction",    4),
            new Variant("Carpet_Floor_2x2", "cross",         "carpet crossing",      4),
            new Variant("Carpet_Floor_2x2", "edge",          "carpet edge",          4),
            new Variant("Carpet_Floor_2x2", "outer_corner",  "carpet outer corner",  4),
            new Variant("Carpet_Floor_2x2", "edge_inner_se", "carpet edge, inner corner left",  4),
            new Variant("Carpet_Floor_2x2", "edge_inner_ne", "carpet edge, inner corner right", 4),
            new Variant("Carpet_Floor_2x2", "fill",          "carpet fill",          4),
            new Variant("Carpet_Floor_2x2", "fill_inner",    "carpet fill, inner corner", 4),

            new Variant("Carpet_Floor_4x2", "reducer",       "wide-to-narrow reducer", 8),

            new Variant("Carpet_Stair", "straight",          "stair runner",         6),
            new Variant("Carpet_Stair", "edge_mirror",       "stair runner, left edge", 6),
            new Variant("Carpet_Stair", "edge",              "stair runner, right edge", 6),
            new Variant("Carpet_Stair", "fill",              "stair runner, fill",   6),
        };

        /// <summary>
        /// Kept loaded after Awake because AddPiece loads the model prefabs from it later.
        /// </summary>
        private AssetBundle _bundle;

        /// <summary>Full resolution has four times the texel density, for a sharper close look.</summary>
        private ConfigEntry<bool> _fullResolution;

        public const string PrefabPrefix = "ModularCarpets_";

        /// <summary>
        /// When the bundle is missing this returns before the setting is bound and before AddPieces
        /// is subscribed, so no pieces are ever added.
        /// </summary>
        private void Awake()
        {
            _bundle = LoadEmbeddedBundle(BundleResource);
            if (_bundle == null)
            {
                Logger.LogError("Embedded AssetBundle '" + BundleResource + "' not found");
                return;
            }

            _fullResolution = Config.Bind("Graphics", "Full resolution textures", false,
                "Paint carpets at 256 px per metre instead of 128. " +
                "Uses four times the video memory (about 240 MB instead of 60 MB for all carpets). " +
                "Takes effect after a restart.");

            // Deferred because the template is a vanilla prefab that cannot be fetched at Awake
            // time.
            PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
            // Applies every Harmony patch class in this assembly.
            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());
        }

        // Pattern families, in the order they should appear in the build menu.
        // Any other patterns follow, alphabetically.
        private static readonly string[] PatternOrder =
        {
            "jute", "twill", "tartan", "crosses",
            "kilim", "jarl", "selbu", "peel", "hail", "cabin", "medallion",
        };

        private void AddPieces()
        {
            // Unsubscribing first means a later raise of the event cannot register the pieces a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;

            var template = PrefabManager.Instance.GetPrefab(TemplatePrefab);
            if (template == null) { Logger.LogError("Vanilla template '" + TemplatePrefab + "' not found"); return; }

            var timer = Stopwatch.StartNew();

            // Must precede any painting, because Render reads the factor; 2 halves each mask side,
            // so the setting takes effect only at the next start.
            CarpetPainter.Downscale = _fullResolution.Value ? 1 : 2;
            // Palettes must be parsed here before the colour loops below read Palettes.Count; an
            // empty palettes text leaves zero colours and so zero pieces.
            CarpetPainter.Init(
                _bundle.LoadAllAssets<Texture2D>(),
                template.GetComponentInChildren<MeshRenderer>(true).sharedMaterial,
                ReadEmbeddedText(PalettesResource));
            var preload = timer.Elapsed.TotalSeconds;

            // Known families keep their PatternOrder position; any other pattern sorts to
            // int.MaxValue and then alphabetically, so "jute" comes first and an unlisted "zigzag"
            // follows "medallion".
            var patterns = CarpetPainter.Patterns
                .OrderBy(p => Array.IndexOf(PatternOrder, p) < 0 ? int.MaxValue : Array.IndexOf(PatternOrder, p))
                .ThenBy(p => p)
                .ToList();

            // Only combinations whose mask is loaded are painted.
            CarpetPainter.PaintAll(patterns.SelectMany(pattern => Enumerable.Range(0, CarpetPainter.Palettes.Count)
                .SelectMany(colour => Variants.Select(variant => new { pattern, colour, variant })))
                .Where(b => CarpetPainter.HasMask(b.pattern, b.variant.Kind))
                .Select(b => new CarpetPainter.Job(b.pattern, b.variant.Kind, b.colour)));
            // Painting everything in one call lets AddPiece's CarpetPainter.Get calls hit the
            // cache instead of painting one job at a time; the times are sums over every batch,
            // and the thread count is the last batch's.
            Logger.LogInfo("Carpet textures: bundle " + preload.ToString("0.00") + " s, read masks " + CarpetPainter.ReadSeconds.ToString("0.00") + " s, " +
                "paint " + CarpetPainter.PaintSeconds.ToString("0.00") + " s on " + CarpetPainter.Threads + " threads, upload " + CarpetPainter.UploadSeconds.ToString("0.00") + " s");

            // Marks the end of painting so the final log can separate piece and icon time.
            var painted = timer.Elapsed.TotalSeconds;

            int count = 0;
            foreach (var pattern in patterns)
            {
                for (int colour = 0; colour < CarpetPainter.Palettes.Count; colour++)
                {
                    foreach (var variant in Variants)
                    {
                        // Same filter as the paint step, so Get below only asks for painted
                        // materials; the warning repeats once per colour for a missing mask.
                        if (!CarpetPainter.HasMask(pattern, variant.Kind))
                        {
                            Logger.LogWarning("Pattern '" + pattern + "' has no '" + variant.Kind + "' mask; skipping " + variant.Label);
                            continue;
                        }
                        if (AddPiece(template, variant, pattern, colour)) count++;
                    }
                }
            }

            Logger.LogInfo("Registered " + count + " carpet pieces (" + patterns.Count + " patterns x " + CarpetPainter.Palettes.Count + " colours) " +
                "in " + timer.Elapsed.TotalSeconds.ToString("0.0") + " s (pieces and icons " + (timer.Elapsed.TotalSeconds - painted).ToString("0.00") + " s)");
        }

        /// <summary>
        /// "Carpet_Floor_2x2" with kind "corner", pattern "jute" and palette Id "blue" gives
        /// "ModularCarpets_Floor_2x2_corner_jute_blue"; each name must differ because it identifies
        /// a separate prefab.
        /// </summary>
        private static string PrefabName(Variant variant, string pattern, Palette palette)
        {
            // "Carpet_Floor_2x2" loses its common prefix: the piece table already says carpets.
            return PrefabPrefix + variant.Asset.Substring("Carpet_".Length)
                + "_" + variant.Kind + "_" + pattern + "_" + palette.Id;
        }

        /// <summary>
        /// Returns false only when the bundle lacks the variant's model; everything else is
        /// expected to exist.
        /// </summary>
        private bool AddPiece(GameObject template, Variant variant, string pattern, int colour)
        {
            var source = _bundle.LoadAsset<GameObject>(variant.Asset);
            if (source == null) { Logger.LogError("Prefab '" + variant.Asset + "' missing from bundle"); return false; }

            var palette = CarpetPainter.Palettes[colour];
            var clone = PrefabManager.Instance.CreateClonedPrefab(PrefabName(variant, pattern, palette), template);

            // The vanilla children are copied to a list before destroying them, since destroying
            // while enumerating the transform changes the set being walked.
            foreach (var old in clone.transform.Cast<Transform>().ToList()) UnityEngine.Object.DestroyImmediate(old.gameObject);

            // Copy the bundle model's children into the clone, keeping their names.
            foreach (Transform part in source.transform)
            {
                // Passing false keeps each part's local position relative to the clone; the name
                // is reset because Instantiate appends "(Clone)" and the Find below needs the
                // exact name.
                var copy = UnityEngine.Object.Instantiate(part.gameObject, clone.transform, false);
                copy.name = part.name;
            }

            // The bundle model must have a child named "model" with a MeshRenderer, or this line
            // throws.
            var model = clone.transform.Find("model").GetComponent<MeshRenderer>();
            // All pieces with the same pattern, kind and colour share this one material instance.
            model.sharedMaterial = CarpetPainter.Get(pattern, variant.Kind, colour);

            var lod = clone.GetComponent<LODGroup>();
            // Replaces the template's LOD levels with a single level holding only the new model,
            // culled once it covers under 2% of screen height.
            if (lod != null) lod.SetLODs(new[] { new LOD(0.02f, new Renderer[] { model }) });

            // Amount per level 0 and recover true, so deconstructing refunds the materials.
            var requirements = new[]
            {
                new RequirementConfig(BaseItem, variant.Scraps, 0, true),
            };
            // When a palette's dye item is leather scraps itself no second requirement is added,
            // so the cost stays a single line of scraps.
            if (palette.Item != BaseItem)
                requirements = requirements.Append(new RequirementConfig(palette.Item, DyeAmount(variant.Scraps), 0, true)).ToArray();

            // Pattern "jarl", variant "carpet corner" and label "Dark Blue" give the name "Jarl
            // carpet corner (dark blue)"; each pattern gets its own hammer category.
            var config = new PieceConfig
            {
                Name = Title(pattern) + " " + variant.Label + " (" + palette.Label.ToLowerInvariant() + ")",
                Description = "A " + pattern.Replace('_', ' ') + " " + variant.Label + " in " + palette.Label.ToLowerInvariant() + " colours.",
                PieceTable = "Hammer",
                Category = "Modular Carpets - " + Title(pattern),
                CraftingStation = "piece_workbench",
                Requirements = requirements,
            };

            // Renders an isometric 64x64 icon of the clone; UseCache lets later starts reuse the
            // render, and a null result leaves the piece without its own icon.
            var icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(clone)
            {
                Rotation = RenderManager.IsometricRotation,
                Width = IconSize,
                Height = IconSize,
                UseCache = true,
                TargetPlugin = Info.Metadata,
            });
            if (icon != null) config.Icon = icon;

            PieceManager.Instance.AddPiece(new CustomPiece(clone, false, config));
            return true;
        }

        /// <summary>
        /// Integer division rounds up: 4 scraps give 1 dye, 6 give 2 (9 / 4), 8 give 2 (11 / 4).
        /// </summary>
        private static int DyeAmount(int scraps)
        {
            return (scraps + 3) / 4;            // a quarter of the scraps, rounded up
        }

        /// <summary>
        /// Null when the resource is missing, which Awake checks.
        /// </summary>
        private static AssetBundle LoadEmbeddedBundle(string resourceName)
        {
            var data = ReadEmbedded(resourceName);
            return data == null ? null : AssetBundle.LoadFromMemory(data);
        }

        /// <summary>
        /// A missing resource becomes an empty string, which ParsePalettes turns into no palettes.
        /// </summary>
        private static string ReadEmbeddedText(string resourceName)
        {
            return Encoding.UTF8.GetString(ReadEmbedded(resourceName) ?? new byte[0]);
        }

        private static byte[] ReadEmbedded(string resourceName)
        {
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full or the stream ends.
            using var stream = typeof(CarpetsPlugin).Assembly.GetManifestResourceStream(resourceName);
            if (stream == null) return null;
            var bytes = new byte[stream.Length];
            for (int done = 0; done < bytes.Length;)
            {
                int n = stream.Read(bytes, done, bytes.Length - done);
                if (n <= 0) break;
                done += n;
            }
            return bytes;
        }

        /// <summary>
        /// Underscores become spaces before title-casing: "jarl" gives "Jarl", and a two-word "a_b"
        /// gives "A B".
        /// </summary>
        private static string Title(string pattern)
        {
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(pattern.Replace('_', ' '));
        }
    }

    /// <summary>One dye colour.</summary>
    internal sealed class Palette
    {
        public string Id;               // "blue"
        public string Item;             // item used as the dye
        public string Label;            // "dark blue", for names and descriptions
        /// <summary>
        /// Indexed by the top two bits of a mask code in Render.
        /// </summary>
        public Color[] Roles;           // four colours, darkest to lightest
    }

    /// <summary>
    /// Turns the bundle's mask textures into painted DXT1 materials: each texel code picks one of a
    /// palette's four role colours and a brightness, fibre noise varies it, and the result is
    /// shrunk, mip-chained, encoded on worker threads and uploaded on the calling thread. Materials
    /// are cached by pattern, kind and colour so each is painted once.
    /// </summary>
    internal static class CarpetPainter
    {
        /// <summary>The dye colours, read from the palettes text.</summary>
        public static readonly System.Collections.Generic.List<Palette> Palettes = new System.Collections.Generic.List<Palette>();

        /// <summary>
        /// Factor by which masks are shrunk while painting; 1 keeps full resolution.
        /// Set before painting.
        /// </summary>
        public static int Downscale = 2;

        /// <summary>Masks keyed by texture asset name.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Masks = new System.Collections.Generic.Dictionary<string, Texture2D>();

        /// <summary>Noise lattices keyed by pattern name, read from the "__noise" masks.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, byte[]> Noise = new System.Collections.Generic.Dictionary<string, byte[]>();

        /// <summary>Finished materials, keyed by pattern|kind|colour.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, Material> Cache = new System.Collections.Generic.Dictionary<string, Material>();

        /// <summary>Brightness factor for each noise value.</summary>
        private static readonly float[] Fibre = Enumerable.Range(0, 256).Select(v => v / 255f + 0.5f).ToArray();

        /// <summary>One texture to paint: a pattern, a mask kind and a dye colour.</summary>
        internal sealed class Job
        {
            /// <summary>
            /// Pattern, kind and colour identify the job; Key joins them for the cache.
            /// </summary>
            public readonly string Pattern;
            public readonly string Kind;
            public readonly int Colour;

            // Painting state, filled in while the job is painted.
            internal byte[] Codes;
            /// <summary>
            /// Noise lattice rows of 256 bytes, shared by every job of the pattern.
            /// </summary>
            internal byte[] Noise;
            /// <summary>
            /// The encoded mip chain, written by Render and uploaded by PaintAll.
            /// </summary>
            internal byte[] Dxt;
            /// <summary>
            /// Width and Height are the mask size; OutWidth and OutHeight are after downscaling by
            /// s.
            /// </summary>
            internal int Width, Height, OutWidth, OutHeight, MipCount;

            public Job(string pattern, string kind, int colour)
            {
                Pattern = pattern; Kind = kind; Colour = colour;
            }
        }

        /// <summary>Per-thread buffers reused across jobs.</summary>
        private sealed class Scratch
        {
            /// <summary>
            /// 256 codes times three channels; Render refills it for each job's palette.
            /// </summary>
            public readonly float[] Lut = new float[768];
            /// <summary>
            /// Passed to Dxt1.Encode as working space, along with Pal.
            /// </summary>
            public readonly int[] Block = new int[48];
            public readonly int[] Pal = new int[6];
            private byte[] _level = new byte[0];
            private byte[] _other = new byte[0];

            /// <summary>
            /// Grows only, so a thread painting many jobs allocates its level buffer once per new
            /// largest size.
            /// </summary>
            public byte[] Level(int n)
            {
                return _level.Length < n ? (_level = new byte[n]) : _level;
            }

            public byte[] Other(int n)
            {
                return _other.Length < n ? (_other = new byte[n]) : _other;
            }
        }

        /// <summary>
        /// Totals accumulate across batches and calls and are only read for the log.
        /// </summary>
        public static double ReadSeconds, PaintSeconds, UploadSeconds;
        public static int Threads;

        /// <summary>
        /// Masks are added or overwritten by asset name and the palettes are replaced; must run
        /// before Patterns, HasMask or any painting.
        /// </summary>
        public static void Init(System.Collections.Generic.IEnumerable<Texture2D> masks, Material baseMaterial, string palettesText)
        {
            _base = baseMaterial;
            _flatNormal = CreateFlatNormalMap();
            foreach (var m in masks) Masks[m.name] = m;

            Palettes.Clear();
            Palettes.AddRange(ParsePalettes(palettesText));
        }

        /// <summary>
        /// Only patterns with a noise mask are listed: "carpet_jute__noise" yields "jute".
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Patterns
        {
            get
            {
                return Masks.Keys
                    .Where(n => n.EndsWith(NoiseSuffix))
                    .Select(n => n.Substring("carpet_".Length, n.Length - "carpet_".Length - NoiseSuffix.Length));
            }
        }

        /// <summary>True when the bundle holds the given mask, so a pattern with a kind missing can be skipped.</summary>
        public static bool HasMask(string pattern, string kind)
        {
            // Pattern "jute" and kind "edge" look for "carpet_jute__edge".
            return Masks.ContainsKey(MaskName(pattern, kind));
        }

        /// <summary>
        /// Copied for every material, so the painted materials keep the vanilla rug's shader
        /// settings.
        /// </summary>
        private static Material _base;
        private static Texture2D _flatNormal;

        /// <summary>
        /// On a cache miss this paints the one job synchronously through the same path as the bulk
        /// pass.
        /// </summary>
        public static Material Get(string pattern, string kind, int colour)
        {
            Material m;
            if (!Cache.TryGetValue(Key(pattern, kind, colour), out m) || m == null)
            {
                PaintAll(new[] { new Job(pattern, kind, colour) });
                m = Cache[Key(pattern, kind, colour)];
            }
            return m;
        }

        /// <summary>
        /// Paints every job not painted yet, spreading the work across all the cores this machine
        /// has, then uploads the results as textures and materials.
        /// </summary>
        public static void PaintAll(System.Collections.Generic.IEnumerable<Job> jobs)
        {
            // Skip what is already painted and paint each key once.
            var todo = jobs.Where(j => !Cache.ContainsKey(Key(j.Pattern, j.Kind, j.Colour))).GroupBy(j => Key(j.Pattern, j.Kind, j.Colour))
                .Select(g => g.First()).ToList();

            // Paint in batches of 240 jobs.
            for (int from = 0; from < todo.Count; from += 240)
            {
                // Each job's encoded chain stays alive until its batch uploads, so batches of 240
                // cap how many are held at once.
                var batch = todo.GetRange(from, Math.Min(240, todo.Count - from));

                var timer = Stopwatch.StartNew();
                // Masks are shared by all colours of a pattern and kind, so their raw data is read
                // once per batch and handed to every such job.
                var codes = new System.Collections.Generic.Dictionary<string, byte[]>();
                foreach (var job in batch)
                {
                    var name = MaskName(job.Pattern, job.Kind);
                    var mask = Masks[name];
                    // Raw mask data is treated as one code byte per texel by Render.
                    if (!codes.TryGetValue(name, out job.Codes))
                        codes[name] = job.Codes = mask.GetRawTextureData();
                    job.Width = mask.width;
                    job.Height = mask.height;
                    // Noise and mask data are fetched here on the calling thread, so worker
                    // threads never touch the dictionaries or Unity textures.
                    job.Noise = NoiseOf(job.Pattern);
                }
                ReadSeconds += timer.Elapsed.TotalSeconds;

                timer = Stopwatch.StartNew();
                // Math.Max keeps a zero or negative Downscale from dividing by zero in Render.
                RunOnAllCores(batch, Math.Max(1, Downscale));
                PaintSeconds += timer.Elapsed.TotalSeconds;

                timer = Stopwatch.StartNew();
                foreach (var job in batch)
                {
                    var palette = Palettes[job.Colour];
                    // Clamped across and repeating along the texture's length; the mip count must
                    // equal the chain Render encoded.
                    var texture = new Texture2D(job.OutWidth, job.OutHeight, TextureFormat.DXT1, job.MipCount, false)
                    {
                        name = "carpet_" + job.Pattern + "__" + job.Kind + "__" + palette.Id,
                        wrapModeU = TextureWrapMode.Clamp,
                        wrapModeV = TextureWrapMode.Repeat,
                        anisoLevel = 4,
                        filterMode = FilterMode.Trilinear,
                    };
                    texture.LoadRawTextureData(job.Dxt);
                    // Mipmaps are not regenerated, since the chain was loaded, and the CPU copy is
                    // dropped to save memory.
                    texture.Apply(false, true);

                    var material = new Material(_base) { name = texture.name };
                    material.SetTexture("_MainTex", texture);
                    material.SetTexture("_BumpMap", _flatNormal);
                    Cache[Key(job.Pattern, job.Kind, job.Colour)] = material;

                    // The buffers are no longer needed once the texture holds the data.
                    job.Dxt = null;
                    // Releasing the buffers lets the shared mask and noise arrays and the chain be
                    // collected once no job holds them.
                    job.Codes = job.Noise = null;
                }
                UploadSeconds += timer.Elapsed.TotalSeconds;
            }
        }

        /// <summary>Renders the jobs on one thread per core; the first failure stops all threads and is rethrown.</summary>
        private static void RunOnAllCores(System.Collections.Generic.List<Job> part, int s)
        {
            // Starts at -1 so the first Interlocked.Increment hands out index 0, and each index
            // goes to exactly one thread.
            int next = -1;
            Exception failure = null;
            System.Threading.ThreadStart work = () =>
            {
                try
                {
                    // Each thread has its own scratch buffers, so jobs never share working memory.
                    var scratch = new Scratch();
                    int index;
                    // Threads stop taking new jobs once any thread records a failure; a job in
                    // progress still finishes.
                    while (failure == null && (index = System.Threading.Interlocked.Increment(ref next)) < part.Count)
                        Render(part[index], s, scratch);
                }
                catch (Exception e)
                {
                    failure = e;
                }
            };

            // At most one thread per job: 3 jobs on 8 cores start 3 threads, and an empty list
            // still starts one that exits at once.
            Threads = Math.Max(1, Math.Min(Environment.ProcessorCount, part.Count));
            var threads = new System.Threading.Thread[Threads];
            for (int t = 0; t < threads.Length; t++)
            {
                threads[t] = new System.Threading.Thread(work) { IsBackground = true, Name = "CarpetPainter" };
                threads[t].Start();
            }
            // Joining all threads before rethrowing means no worker is still writing jobs when the
            // caller sees the error.
            foreach (var thread in threads) thread.Join();

            if (failure != null) throw new InvalidOperationException("Painting carpets failed", failure);
        }

        // Flat normal map: every colour shares one light response.
        private static Texture2D CreateFlatNormalMap()
        {
            // Linear 4x4 texture whose every texel encodes a tangent-space normal pointing
            // straight out, so the surface gets no bump detail.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "carpet_flat_normal" };
            tex.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 1f, 1f), 16).ToArray());
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Pattern "jute", kind "edge" and colour 3 give "jute|edge|3".
        /// </summary>
        private static string Key(string pattern, string kind, int colour) { return pattern + "|" + kind + "|" + colour; }
        private static string MaskName(string pattern, string kind) { return "carpet_" + pattern + "__" + kind; }

        /// <summary>
        /// Paints one job: maps the mask codes through the palette and the fibre noise, downscales
        /// by s and encodes the whole DXT1 mip chain.
        /// </summary>
        private static void Render(Job job, int s, Scratch scratch)
        {
            var palette = Palettes[job.Colour];
            var lut = scratch.Lut;
            // The top two bits choose the role, so codes 0–63 use role 0 and 192–255 role 3.
            for (int code = 0; code < 256; code++)
            {
                var role = palette.Roles[code >> 6];
                // The low six bits scale the role: 0 is black, 32 gives the role colour itself,
                // and 63 gives nearly twice it, clamped later by Byte.
                float level = (code & 63) / 32f * 255f;
                lut[code * 3]     = role.r * level;
                lut[code * 3 + 1] = role.g * level;
                lut[code * 3 + 2] = role.b * level;
            }

            var codes = job.Codes;
            var noise = job.Noise;
            int w = job.Width;
            // Integer division drops leftover texels: a 257-wide mask at s = 2 gives 128 columns.
            int ow = w / s, oh = job.Height / s;
            // The lattice is 256 wide with nTiles rows; the flat fallback has a single row.
            var nTiles = noise.Length / 256;
            // Averages the s×s source texels into one output texel.
            float inv = 1f / (s * s);
            var level0 = scratch.Level(ow * oh * 3);

            for (int oy = 0; oy < oh; oy++)
                for (int ox = 0; ox < ow; ox++)
                {
                    float r = 0, g = 0, b = 0;
                    for (int sy = oy * s; sy < oy * s + s; sy++)
                    {
                        int row = sy * w;
                        // Rows wrap with the lattice height and columns with its 256 width, so the
                        // fibre pattern repeats across the mask.
                        int ny = (sy % nTiles) * 256;
                        for (int sx = ox * s; sx < ox * s + s; sx++)
                        {
                            int o = codes[row + sx] * 3;
                            // Fibre scales brightness between 0.5 and 1.5; the flat value 0x80
                            // gives about 1.0.
                            float f = Fibre[noise[ny + (sx & 255)]];
                            r += lut[o] * f; g += lut[o + 1] * f; b += lut[o + 2] * f;
                        }
                    }
                    int di = (oy * ow + ox) * 3;
                    level0[di]     = Byte(r * inv);
                    level0[di + 1] = Byte(g * inv);
                    level0[di + 2] = Byte(b * inv);
                }

            // The whole chain, down to 1x1, is written into the variant's one texture.
            int total = 0, mips = 0;
            // Counts levels down to 1x1: 512x256 needs 10 levels, ending 4x2, 2x1, 1x1.
            for (int mipWidth = ow, mipHeight = oh; ; )
            {
                total += Dxt1.Size(mipWidth, mipHeight);
                mips++;
                if (mipWidth == 1 && mipHeight == 1) break;
                mipWidth = Math.Max(1, mipWidth / 2);
                mipHeight = Math.Max(1, mipHeight / 2);
            }
            job.OutWidth = ow;
            job.OutHeight = oh;
            job.MipCount = mips;
            // Sized to hold every level back to back.
            job.Dxt = new byte[total];

            // Holds the next level, at most a quarter of this one; the 3 extra bytes cover clamped
            // sizes such as 1x2 halving to 1x1.
            var small = scratch.Other(ow * oh * 3 / 4 + 3);
            int cw = ow, ch = oh, p = 0;
            while (true)
            {
                // The returned byte count advances p to the next level's start.
                p += Dxt1.Encode(level0, cw, ch, job.Dxt, p, scratch.Block, scratch.Pal);
                if (cw == 1 && ch == 1) break;
                // The two buffers swap roles each round, so halving never reads and writes the
                // same array.
                HalfSize(level0, cw, ch, small, out cw, out ch);
                var tmp = level0; level0 = small; small = tmp;
            }
        }

        /// <summary>Box-filters an interleaved RGB level to half its size. Odd sizes and 1x1 clamp.</summary>
        private static void HalfSize(byte[] src, int w, int h, byte[] dst, out int nw, out int nh)
        {
            // Odd sizes drop their last row or column (5 becomes 2), while a side of 1 stays 1.
            nw = Math.Max(1, w / 2);
            nh = Math.Max(1, h / 2);
            for (int y = 0; y < nh; y++)
            {
                // The clamp repeats the last row when a side of 1 has no second row.
                int y0 = Math.Min(y * 2, h - 1), y1 = Math.Min(y * 2 + 1, h - 1);
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(x * 2, w - 1), x1 = Math.Min(x * 2 + 1, w - 1);
                    // Adding 2 before shifting rounds to nearest: 7, 8, 9 and 10 average to (34 +
                    // 2) >> 2 = 9.
                    for (int ch = 0; ch < 3; ch++)
                        dst[(y * nw + x) * 3 + ch] = (byte)((
                            src[(y0 * w + x0) * 3 + ch] + src[(y0 * w + x1) * 3 + ch] +
                            src[(y1 * w + x0) * 3 + ch] + src[(y1 * w + x1) * 3 + ch] + 2) >> 2);
                }
            }
        }

        private const string NoiseSuffix = "__noise";

        /// <summary>
        /// The noise lattice of a pattern, from its noise mask, or flat when it has none.
        /// Read once and kept.
        /// </summary>
        private static byte[] NoiseOf(string pattern)
        {
            byte[] noise;
            if (!Noise.TryGetValue(pattern, out noise))
            {
                Texture2D mask;
                // Called only from PaintAll on the calling thread, so this dictionary is never
                // written by worker threads.
                Noise[pattern] = noise = Masks.TryGetValue(MaskName(pattern, "noise"), out mask)
                    ? mask.GetRawTextureData()
                    : Enumerable.Repeat((byte)0x80, 256).ToArray();   // flat: one fibre level, brightness only
            }
            return noise;
        }

        private static byte Byte(float v)
        {
            // Clamps to 0–255 and rounds: 254.6 becomes 255 and 300 becomes 255.
            return v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)(v + 0.5f);
        }

        /// <summary>Name, item, label, then four roles from darkest (dark warp and outline) to lightest (weft).</summary>
        private static System.Collections.Generic.IEnumerable<Palette> ParsePalettes(string text)
        {
            // Splitting on '\n' and trimming also strips a trailing '\r'; anything after '#' is a
            // comment.
            foreach (var line in text.Split('\n'))
            {
                var row = line.Split('#')[0].Trim();
                if (row.Length == 0) continue;

                var t = row.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Parsing is lazy, so this is thrown while Init fills Palettes.
                if (t.Length < 7) throw new System.FormatException("palettes.txt: bad line '" + line.Trim() + "'");
                // The label is every token between item and the last four: seven tokens give a
                // one-word label, eight a two-word label.
                yield return new Palette
                {
                    Id = t[0],
                    Item = t[1],
                    Label = string.Join(" ", t.Skip(2).Take(t.Length - 6)),
                    Roles = t.Skip(t.Length - 4).Select(Hex).ToArray(),
                };
            }
        }

        private static Color Hex(string h)
        {
            // Reads the first six hex digits as red, green and blue pairs divided by 255; alpha is
            // left at 1, and a shorter token throws.
            return new Color((float)int.Parse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber) / 255,
                             (float)int.Parse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber) / 255,
                             (float)int.Parse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber) / 255);
        }
    }
}
