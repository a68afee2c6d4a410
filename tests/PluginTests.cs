/*
 * Starts the carpet plug-in through Host the way the example starts it, captures everything
 * written to the console as its log, then inspects the registered hammer pieces, their prefabs,
 * materials and log lines. Some tests first add masks to CarpetPainter or write the config file,
 * so the next Start paints those patterns or uses that setting. Tests share static painter and
 * manager state and a config file on disk, so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Carpets.Example;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

// CarpetPainter and the stand-in managers are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Carpets.Tests
{
    /// <summary>The plug-in started as the example starts it, through the embedded bundle and palettes.</summary>
    public class PluginTests
    {
        /// <summary>
        /// Built from the plug-in GUID; the resolution test writes this file before each start and
        /// deletes it afterwards.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/" + CarpetsPlugin.PluginGuid + ".cfg";

        /// <summary>Starts the plug-in with these vanilla prefabs and returns what it logged.</summary>
        private static string Start(params GameObject[] vanilla)
        {
            var log = new StringWriter();
            // Restored in the finally block even if loading throws, so later output stops going
            // into this test's StringWriter.
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                Host.LoadPlugin();
                // Runs after the plug-in has loaded; with no prefabs passed, the missing-template
                // test expects an error and no pieces.
                PrefabManager.LoadVanillaPrefabs(vanilla);
            }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        internal static Texture2D Mask(string name, int width, int height, byte code)
        {
            var mask = new Texture2D(width, height, TextureFormat.Alpha8, false, false) { name = name };
            // Alpha8 holds one byte per pixel, so width * height copies of code fill the whole
            // mask, e.g. 8 * 8 gives 64 bytes.
            mask.LoadRawTextureData(Enumerable.Repeat(code, width * height).ToArray());
            return mask;
        }

        private static Material ModelMaterial(string prefabName)
        {
            return PieceManager.Instance.Pieces[prefabName].PiecePrefab.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial;
        }

        [Fact]
        public void StartRegistersEveryVariantOfTheBundlePatternInEveryColour()
        {
            Start(Host.VanillaRug());

            // Each colour in the palette list yields 16 jute pieces.
            Assert.Equal(CarpetPainter.Palettes.Count * 16, Host.HammerPieces().Count(p => p.PiecePrefab.name.Contains("_jute_")));
            var piece = PieceManager.Instance.Pieces["ModularCarpets_Floor_2x2_corner_jute_blue"];
            Assert.Equal("Jute carpet corner (dark blue)", piece.Config.Name);
            Assert.Equal("Modular Carpets - Jute", piece.Config.Category);
            Assert.Equal("piece_workbench", piece.Config.CraftingStation);
            // The blue corner costs 4 leather scraps plus one blueberry, while the natural stair
            // needs only 6 scraps.
            Assert.Equal(new[] { "LeatherScraps 4", "Blueberries 1" }, piece.Config.Requirements.Select(r => r.Item + " " + r.Amount));
            Assert.Equal(new[] { "LeatherScraps 6" },
                PieceManager.Instance.Pieces["ModularCarpets_Stair_straight_jute_natural"].Config.Requirements.Select(r => r.Item + " " + r.Amount));

            // The vanilla children give way to the model, which alone fills the one LOD level.
            var model = piece.PiecePrefab.transform.Find("model").GetComponent<MeshRenderer>();
            Assert.Equal(new[] { "model" }, piece.PiecePrefab.transform.Cast<Transform>().Select(t => t.name));
            Assert.Same(model, piece.PiecePrefab.GetComponent<LODGroup>().GetLODs().Single().renderers.Single());
            // Palette index 1 is the dark blue colour used by this piece.
            Assert.Same(CarpetPainter.Get("jute", "corner", 1), model.sharedMaterial);
            Assert.Equal("carpet_jute__corner__blue", model.sharedMaterial.name);
            // A floor and a stair of the same kind and colour share one material.
            Assert.Same(ModelMaterial("ModularCarpets_Floor_2x2_straight_jute_red"), ModelMaterial("ModularCarpets_Stair_straight_jute_red"));
        }

        [Fact]
        public void UnlistedPatternFollowsTheListedOnesAndSkipsTheKindsItLacks()
        {
            // The aztec pattern has only noise and straight masks, so only straight pieces can be
            // painted.
            CarpetPainter.Init(new[] { Mask("carpet_aztec__noise", 256, 1, 0x80), Mask("carpet_aztec__straight", 8, 8, 0x60) }, new Material(), "");

            var log = Start(Host.VanillaRug());

            var names = Host.HammerPieces().Select(p => p.PiecePrefab.name).ToList();
            var aztec = names.Where(n => n.Contains("_aztec_")).ToList();
            // Two straight pieces per colour, a floor and a stair.
            Assert.Equal(CarpetPainter.Palettes.Count * 2, aztec.Count);
            Assert.All(aztec, n => Assert.Contains("_straight_", n));
            Assert.True(names.IndexOf(aztec[0]) > names.FindLastIndex(n => n.Contains("_jute_")));
            Assert.Contains("Pattern 'aztec' has no 'corner' mask; skipping carpet corner", log);
            // Each colour skips 14 of its 16 variants, with one warning per skip.
            Assert.Equal(CarpetPainter.Palettes.Count * 14, log.Split('\n').Count(l => l.StartsWith("[Warning") && l.Contains("'aztec'")));
        }

        [Fact]
        public void FullResolutionSettingPaintsAtTheMaskSizeAndOtherwiseAtHalf()
        {
            // The 8x4 mask keeps its size at full resolution and is halved to 4x2 otherwise, so
            // height is always half the width.
            foreach (var (setting, pattern, width) in new[] { ("true", "fullres", 8), ("false", "halfres", 4) })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, "[Graphics]\nFull resolution textures = " + setting + "\n");
                CarpetPainter.Init(new[] { Mask("carpet_" + pattern + "__noise", 256, 1, 0x80), Mask("carpet_" + pattern + "__straight", 8, 4, 0x60) }, new Material(), "");

                Start(Host.VanillaRug());

                var texture = ModelMaterial("ModularCarpets_Floor_2x2_straight_" + pattern + "_natural").GetTexture("_MainTex");
                Assert.Equal((width, width / 2), (texture.width, texture.height));
            }
            File.Delete(ConfigPath);
        }

        [Fact]
        public void MissingTemplateLogsAnErrorAndRegistersNothing()
        {
            // No vanilla prefabs are given, so the rug_straw template cannot be found.
            var log = Start();

            Assert.Contains("[Error  :Modular Carpets] Vanilla template 'rug_straw' not found", log);
            Assert.Empty(Host.HammerPieces());
        }
    }
}
