// Stand-in for Risk of Rain 2's RoR2 classes: only the members that are called.
using MonoMod.RuntimeDetour.HookGen;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
    public class ResourceAvailability {
        private Action onAvailable;

        private bool available;

        public void CallWhenAvailable(Action callback) {
            if (available) {
                callback();
            } else {
                onAvailable += callback;
            }
        }

        public void MakeAvailable() {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex { }

    public static class BodyCatalog {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        // Stand-in only: the game sets its body prefabs, takes each one's skins and makes the catalog available.
        public static void SetBodyPrefabs(params GameObject[] prefabs) {
            bodyPrefabs = prefabs;
            // A body without a ModelSkinController gets an empty skin list, so indices still line
            // up with bodyPrefabs.
            skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) {
            return bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) {
            return (BodyIndex) Array.IndexOf(bodyPrefabs, bodyPrefab);
        }
    }

    public class Language {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // Runs through its hooks; the stand-in has no language files to read.
        public void LoadStrings() {
            HookEndpointManager.Run(typeof(Language).GetMethod(nameof(LoadStrings)), self => self.strings.Clear(), this);
        }

        public void SetStringByToken(string token, string localizedString) {
            strings[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token) {
            return strings.TryGetValue(token, out string localizedString) ? localizedString : token;
        }
    }

    public class SkinDef: ScriptableObject {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        // The game bakes the skin here.
        private void Awake() { }

        public struct GameObjectActivation { }

        public struct MeshReplacement {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class CharacterModel {
        public struct RendererInfo {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelSkinController: MonoBehaviour {
        public SkinDef[] skins;
    }

    public class ModelLocator: MonoBehaviour {
        public Transform modelTransform;
    }

    public class UnlockableDef: ScriptableObject {
        public string cachedName;
    }
}

namespace RoR2.ContentManagement {
    public static class ContentManager {
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
