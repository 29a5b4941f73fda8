/*
 * Runs the game around PostalDudePlugin under xUnit and checks three things: the plugin adds a
 * skin to Bandit2Body, the skin is named once the game loads its strings, and the log says why
 * when no skin is added. Each test builds a body, and Load makes it the catalog's only prefab,
 * adds the plugin and returns what was written to the console. The assertions then read the body's
 * ModelSkinController, BodyCatalog.skins or a fresh Language. The game's state is static and
 * carries over between tests, so the constructor registers a new shader before each one.
 */
using RoR2;
using RoR2.ContentManagement;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace PostalDude.Tests {
    // One class: the stand-in game's state is static.
    public class PostalDudePluginTests {
        private readonly Shader hgStandard = new Shader();

        public PostalDudePluginTests() {
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", hgStandard);
        }

        // The game makes the body catalog available, BepInEx loads the plugin; returns its log.
        private static string Load(GameObject body) {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            BodyCatalog.SetBodyPrefabs(body);
            // SetBodyPrefabs has already made BodyCatalog.availability available, so any callback
            // given to it from here on runs at once, inside AddComponent, and its log lands in
            // output.
            new GameObject("BepInEx_Manager").AddComponent<PostalDudePlugin>();
            return output.ToString();
        }

        [Fact]
        public void AddsTheSkinToBandit2Body() {
            UnlockableDef unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            unlockable.cachedName = "postal dude";
            ContentManager.unlockableDefs = new UnlockableDef[] { ScriptableObject.CreateInstance<UnlockableDef>(), unlockable };
            GameObject body = Game.Bandit2Body();
            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            // Read before Load: the controller is expected to get a new array holding this default
            // skin followed by the new skin.
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;

            Assert.Equal("", Load(body));

            SkinDef[] newSkins = model.GetComponent<ModelSkinController>().skins;
            SkinDef skin = newSkins.Last();
            Assert.Equal(new SkinDef[] { skins[0], skin }, newSkins);
            Assert.Same(newSkins, BodyCatalog.skins[0]);
            Assert.Equal(skins, skin.baseSkins);
            Assert.Same(unlockable, skin.unlockableDef);
            Assert.Equal("TORSARIO_SKIN_NEW_SKIN_DEFINITION_NAME", skin.nameToken);
            Assert.NotNull(skin.icon);
            // Renderer 5 gets no entry. Renderer 6 has a replacement with a null mesh, which
            // FileName turns into null and the interpolation into an empty string, hence the
            // trailing space. Single requires exactly one replacement per renderer.
            Assert.Equal(new string[] { "renderer 1 posti.mat PostalDude.002.mesh", "renderer 2 posti.mat PostalDude.002.mesh", "renderer 3 posti.mat PostalDude.002.mesh", "renderer 0 posti.mat PostalDude.002.mesh", "renderer 6 posti.mat ", "renderer 4 1.mat SK_Shotgun.001.mesh", "renderer 7 2.mat SK_Pickup_Magnum.001.mesh" },
                skin.rendererInfos.Select(info => $"{info.renderer.name} {FileName(info.defaultMaterial)} {FileName(skin.meshReplacements.Single(replacement => replacement.renderer == info.renderer).mesh)}"));
            Assert.All(skin.rendererInfos, info => Assert.Same(hgStandard, info.defaultMaterial.shader));
        }

        private static string FileName(UnityEngine.Object asset) {
            // Keeps the part after the last slash or backslash, so "a/b/posti.mat" gives
            // "posti.mat"; a null asset gives null.
            return asset?.name.Split('/', '\\').Last();
        }

        [Fact]
        public void NamesTheSkinAfterTheGameLoadsItsStrings() {
            Load(Game.Bandit2Body());
            Language language = new Language();
            // LoadStrings clears the strings inside its hooks, so the token resolves only if a
            // hook sets it after calling orig; otherwise the token itself comes back.
            language.LoadStrings();

            Assert.Equal("postal dude", language.GetLocalizedStringByToken("TORSARIO_SKIN_NEW_SKIN_DEFINITION_NAME"));
        }

        // parts: 0, a bare body; 1, with a ModelLocator; 2, whose model has a ModelSkinController with no skins.
        [Theory]
        [InlineData("CommandoBody", 0, "skin because \"Bandit2Body\" doesn't exist")]
        [InlineData("Bandit2Body", 0, "skin to \"Bandit2Body\" because it doesn't have \"ModelLocator\" component")]
        [InlineData("Bandit2Body", 1, "skin to \"Bandit2Body\" because it doesn't have \"ModelSkinController\" component")]
        [InlineData("Bandit2Body", 2, "skin to \"Bandit2Body\"\n[Warning:postal dude] Field causing issue: Base Skins\n[Error:postal dude] System.IndexOutOfRangeException")]
        public void ReportsWhyTheSkinIsNotAdded(string bodyName, int parts, string warning) {
            GameObject body = new GameObject(bodyName);
            if (parts > 0) {
                GameObject model = new GameObject("mdlBandit2");
                body.AddComponent<ModelLocator>().modelTransform = model.transform;
                if (parts > 1) {
                    model.AddComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
                }
            }

            Assert.Contains($"[Warning:postal dude] Failed to add \"New Skin Definition\" {warning}", Load(body));
            // SetBodyPrefabs leaves one catalog entry: an empty array for parts 0 and 1, where no
            // controller is found, and the controller's own empty array for parts 2, which must
            // still be empty.
            Assert.Empty(BodyCatalog.skins.Single());
        }
    }
}
