/*
 * Stand-in for Jotunn, the mod library that the plug-in builds on, which no registry here serves.
 * It holds only the members that the plug-in and the example call: the prefab registry and its
 * vanilla-prefabs event, the piece registry, and the icon renderer, which renders nothing and
 * gives a blank sprite of the requested size. The network compatibility check is the host's, so
 * its attribute is only declared.
 */
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    /// <summary>Only declared: the check itself is the host's.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
        public Sprite Icon;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab; Config = pieceConfig;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        /// <summary>Raised once the game's own prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly System.Collections.Generic.Dictionary<string, GameObject> _prefabs = new System.Collections.Generic.Dictionary<string, GameObject>();

        /// <summary>
        /// The host's part: a game session starts with these vanilla prefabs and empty registries,
        /// and the event is raised as Jotunn raises it once the prefabs exist.
        /// </summary>
        public static void LoadVanillaPrefabs(params GameObject[] vanilla)
        {
            Instance = new PrefabManager();
            PieceManager.Instance = new PieceManager();
            foreach (var prefab in vanilla) Instance._prefabs[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>Null when no prefab has that name.</summary>
        public GameObject GetPrefab(string name)
        {
            GameObject prefab;
            return _prefabs.TryGetValue(name, out prefab) ? prefab : null;
        }

        /// <summary>A deep copy of the original, named exactly and registered under that name.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = UnityEngine.Object.Instantiate(prefab, null, false);
            clone.name = name;
            return _prefabs[name] = clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; internal set; } = new PieceManager();

        /// <summary>Each piece under its prefab's name.</summary>
        public readonly System.Collections.Generic.Dictionary<string, CustomPiece> Pieces = new System.Collections.Generic.Dictionary<string, CustomPiece>();

        public void AddPiece(CustomPiece customPiece) { Pieces[customPiece.PiecePrefab.name] = customPiece; }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = new Quaternion(0.25f, 0.43f, -0.13f, 0.86f);

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation;
            public int Width = 128, Height = 128;
            public bool UseCache;
            public BepInPlugin TargetPlugin;

            public RenderRequest(GameObject target) { Target = target; }
        }

        /// <summary>Renders nothing: a blank sprite of the requested size.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            return new Sprite { texture = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false, false) };
        }
    }
}
