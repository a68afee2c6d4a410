/*
 * Starts the plug-in as its host does, doing the host's part and no more: BepInEx's chain loader
 * adds the plug-in to a GameObject, the game builds its vanilla rug, and Jotunn raises its event
 * once the vanilla prefabs exist. Then it prints every piece in the hammer's table.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Carpets.Example
{
    public static class Host
    {
        /// <summary>
        /// BepInEx's part: the plug-in's BaseUnityPlugin type that carries BepInPlugin is added as
        /// a component, and AddComponent calls its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin()
        {
            var type = Assembly.Load("Carpets").GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin)));
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        /// <summary>The game's part: its straw rug, a LODGroup root with one textured model.</summary>
        public static GameObject VanillaRug()
        {
            var rug = new GameObject("rug_straw");
            rug.AddComponent<LODGroup>();
            var material = new Material { name = "rug_straw_mat" };
            material.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false, false));
            var model = new GameObject("default");
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            model.transform.SetParent(rug.transform, false);
            return rug;
        }

        /// <summary>The pieces now in the hammer's table, in the order they were added.</summary>
        public static System.Collections.Generic.List<Jotunn.Entities.CustomPiece> HammerPieces()
        {
            return PieceManager.Instance.Pieces.Values.Where(p => p.Config.PieceTable == "Hammer").ToList();
        }

        public static void Main()
        {
            LoadPlugin();
            // Jotunn's part, once the game has its prefabs.
            PrefabManager.LoadVanillaPrefabs(VanillaRug());

            foreach (var piece in HammerPieces())
            {
                var material = piece.PiecePrefab.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial;
                var main = material.GetTexture("_MainTex");
                Console.WriteLine(piece.PiecePrefab.name + ": " + piece.Config.Name + " [" + piece.Config.Category + "] " +
                    string.Join(", ", piece.Config.Requirements.Select(r => r.Amount + " " + r.Item)) +
                    "; " + material.name + " " + main.width + "x" + main.height);
            }
            Console.WriteLine(HammerPieces().Count + " pieces");
        }
    }
}
