// Stand-in for the game: its language, body catalog, skins and the components that carry them.
using MonoMod.RuntimeDetour.HookGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class Language
    {
        private readonly Dictionary<string, string> gameStrings;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(Dictionary<string, string> gameStrings)
        {
            this.gameStrings = gameStrings;
        }

        public void LoadStrings() => HookEndpointManager.Call(typeof(Language).GetMethod(nameof(LoadStrings)), this, language =>
        {
            foreach (var pair in language.gameStrings) language.strings[pair.Key] = pair.Value;
        });

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public class ResourceAvailability
    {
        private bool available;
        private event Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins;

        public static GameObject[] bodyPrefabs { get; private set; }

        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins).ToArray();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    /// <summary>
    /// Only holds the skins in this stub; the game's ModelSkinController also applies a chosen skin
    /// to the model.
    /// </summary>
    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    /// <summary>
    /// Empty here, with none of the game's unlock data.
    /// </summary>
    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public CharacterModel.RendererInfo[] bakedRendererInfos;

        // Bakes the base skins' renderer infos under the skin's own, so it fails on a skin whose fields are unset.
        private void Awake() => HookEndpointManager.Call(typeof(SkinDef).GetMethod(nameof(Awake), BindingFlags.NonPublic | BindingFlags.Instance), this, skin =>
        {
            skin.bakedRendererInfos = skin.baseSkins.SelectMany(baseSkin => baseSkin.rendererInfos).Concat(skin.rendererInfos).ToArray();
        });

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }
}
