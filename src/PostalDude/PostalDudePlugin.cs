/*
 * Loads an asset bundle embedded in the assembly and uses it to add one extra skin to the
 * "Bandit2Body" character. Start stores the plugin instance and loads the bundle. It then points
 * three bundle materials at a shader loaded through Addressables and hooks Language.LoadStrings so
 * the skin's name token has display text. Building the skin waits until BodyCatalog is available.
 * The new SkinDef is appended to the model's ModelSkinController, and the grown array is written
 * back into BodyCatalog.skins. Errors while building the skin are logged, and FieldException names
 * the SkinDef field that failed.
 */
using BepInEx;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace PostalDude {
    [BepInPlugin(GUID, NAME, VERSION)]
    public class PostalDudePlugin: BaseUnityPlugin {
        private const string GUID = "com.torsario.PostalDude";
        private const string NAME = "postal dude";
        private const string VERSION = "1.1.3";
        private const string ASSET_BUNDLE_NAME = "torsariopostaldude";

        /// <summary>
        /// Assigned in Start; LoadMaterialsWithRoRShader and the skin builder read it, so both need
        /// Start to have run first.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Keeps a reference to every material whose shader was replaced; the shown code only adds
        /// to it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        internal static PostalDudePlugin Instance { get; private set; } = null;
        /// <summary>
        /// Yields null until Start has assigned Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger { get => Instance?.Logger; }

        private void Start() {
            Instance = this;

            // The manifest resource name is the "PostalDude." prefix joined to ASSET_BUNDLE_NAME.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"PostalDude.{ASSET_BUNDLE_NAME}")) {
                assetBundle = AssetBundle.LoadFromStream(stream);
            }

            // The skin is built only once the catalog can be queried, because it needs
            // FindBodyPrefab, FindBodyIndex and BodyCatalog.skins.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // The hook delegate receives the original LoadStrings as orig plus the Language
            // instance, which lets LanguageLoadStrings run the game's loading first.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>) LanguageLoadStrings);
            // Runs synchronously after the bundle is loaded, because it reads materials from
            // assetBundle.
            ReplaceShaders();
        }

        private static void ReplaceShaders() {
            LoadMaterialsWithRoRShader("RoR2/Base/Shaders/HGStandard.shader",
                                    "Assets/resource/posti.mat",
                                    "Assets/resource/1.mat",
                                    "Assets/resource/2.mat");
        }

        private static void LoadMaterialsWithRoRShader(string shaderAddress, params string[] materialAddresses) {
            // WaitForCompletion blocks until the shader has loaded, so every material below gets
            // the same loaded shader.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderAddress).WaitForCompletion();
            foreach (string address in materialAddresses) {
                // Addresses must match asset names in the bundle; an unmatched name gives null,
                // and setting its shader then throws.
                Material material = assetBundle.LoadAsset<Material>(address);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self) {
            // Calling orig first means the token set below is added after the language's own
            // strings are loaded.
            orig(self);
            self.SetStringByToken("TORSARIO_SKIN_NEW_SKIN_DEFINITION_NAME", "postal dude");
        }

        /// <summary>
        /// Carries a label for the failing SkinDef field as Message and the original error as
        /// InnerException.
        /// </summary>
        class FieldException: Exception {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Replacement for SkinDef.Awake that never calls orig, so Awake does nothing while the
        /// hook is in place.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }
        /// <summary>
        /// ScriptableObject.CreateInstance runs Awake on the new SkinDef before any fields are set.
        /// The hook suppresses that Awake only for this one skin build and is removed afterwards,
        /// so later SkinDefs behave normally.
        /// </summary>
        private static void BodyCatalogInit() {
            MethodInfo skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>) Nothing);
            AddBandit2BodyNewSkinDefinitionSkin();
            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>) Nothing);
        }

        private static void AddBandit2BodyNewSkinDefinitionSkin() {
            string characterName = "Bandit2Body";
            string skinName = "New Skin Definition";
            try {
                SkinDef skin;
                ModelSkinController skinController;
                Renderer[] renderers;

                // FindBodyPrefab gives no object for an unknown name, and Unity's bool conversion
                // also treats a destroyed object as missing.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(characterName);
                if (!bodyPrefab) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{characterName}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                skinController = (model)? model.GetComponent<ModelSkinController>() : null;
                if (!skinController) {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Includes inactive children. The indices used below (0–4, 6 and 7) depend on the
                // hierarchy order. Fewer than eight renderers throws inside TryCatchThrow and is
                // reported under that field's label.
                renderers = model.GetComponentsInChildren<Renderer>(true);

                skin = ScriptableObject.CreateInstance<SkinDef>();
                // Each field assignment is wrapped so a failure is logged with the field's label.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\PostalDude\\Icons\\New Skin DefinitionIcon.png"));
                skin.name = skinName;
                skin.nameToken = "TORSARIO_SKIN_NEW_SKIN_DEFINITION_NAME";
                skin.rootObject = model;
                // Uses the controller's first existing skin as the base; an empty skins array
                // fails here as "Base Skins".
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                // FirstOrDefault gives null when no unlockable has the cached name "postal dude".
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "postal dude"));
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                // Seven entries, all casting shadows. posti.mat goes on renderers 1, 2, 3, 0 and
                // 6, 1.mat on renderers[4] and 2.mat on renderers[7].
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] { new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/posti.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[1] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/posti.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[2] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/posti.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[3] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/posti.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[0] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/posti.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[6] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/1.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[4] }, new CharacterModel.RendererInfo() { defaultMaterial = assetBundle.LoadAsset<Material>("Assets/resource/2.mat"), defaultShadowCastingMode = ShadowCastingMode.On, ignoreOverlays = false, renderer = renderers[7] } });
                // Entries use the same renderer order as rendererInfos. PostalDude.002 goes on
                // renderers 1, 2, 3 and 0, and renderers[6] is given a null mesh.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] { new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\PostalDude.002.mesh"), renderer = renderers[1] }, new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\PostalDude.002.mesh"), renderer = renderers[2] }, new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\PostalDude.002.mesh"), renderer = renderers[3] }, new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\PostalDude.002.mesh"), renderer = renderers[0] }, new SkinDef.MeshReplacement() { mesh = null, renderer = renderers[6] }, new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\SK_Shotgun.001.mesh"), renderer = renderers[4] }, new SkinDef.MeshReplacement() { mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\PostalDude\\Meshes\\SK_Pickup_Magnum.001.mesh"), renderer = renderers[7] } });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize swaps in a copy one slot longer; for example, four skins become
                // five and the new skin lands at index 4.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Stores the resized array under this body's index, so the catalog entry holds the
                // array that contains the new skin.
                BodyCatalog.skins[(int) BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            } catch (FieldException fieldException) {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {fieldException.Message}");
                InstanceLogger.LogError(fieldException.InnerException);
            } catch (Exception exception) {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{characterName}\"");
                InstanceLogger.LogError(exception);
            }
        }

        /// <summary>
        /// Turns any exception from action into a FieldException labelled with message; a null
        /// action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action) {
            try {
                action?.Invoke();
            } catch (Exception exception) {
                throw new FieldException(message, exception);
            }
        }
    }

}
