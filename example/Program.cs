// The start: plays the game's part around PostalDude, as BepInEx loads it, and prints Bandit2Body's skins.
using PostalDude;
using RoR2;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Addressables here indexes its dictionary directly, so loading this key before it is registered
// throws.
Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", new Shader() { name = "HGStandard" });
GameObject body = Game.Bandit2Body();
// Added before SetBodyPrefabs, so callbacks given to BodyCatalog.availability in the meantime wait
// and run inside it; the tests add the plugin after.
new GameObject("BepInEx_Manager").AddComponent<PostalDudePlugin>();
BodyCatalog.SetBodyPrefabs(body);
Language language = new Language();
language.LoadStrings();

foreach (SkinDef skin in BodyCatalog.skins[(int) BodyCatalog.FindBodyIndex(body)]) {
    Console.WriteLine($"{skin.name}: \"{language.GetLocalizedStringByToken(skin.nameToken)}\"");
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos) {
        // With no matching replacement, FirstOrDefault gives a default MeshReplacement whose mesh
        // is null, printed as "none".
        Mesh mesh = skin.meshReplacements.FirstOrDefault(replacement => replacement.renderer == info.renderer).mesh;
        Console.WriteLine($"    {info.renderer.name}: {info.defaultMaterial.name} ({info.defaultMaterial.shader.name}), mesh {mesh?.name ?? "none"}");
    }
}

public static class Game {
    // Bandit2Body: a ModelLocator whose model holds a ModelSkinController with the default skin and eight renderers.
    public static GameObject Bandit2Body() {
        GameObject body = new GameObject("Bandit2Body");
        GameObject model = new GameObject("mdlBandit2");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
        skin.name = "skinBandit2Default";
        skin.nameToken = "BANDIT2_DEFAULT_SKIN_NAME";
        // Empty, so the listing prints no renderers under the default skin and never reads its
        // unset meshReplacements.
        skin.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        model.AddComponent<ModelSkinController>().skins = new SkinDef[] { skin };
        for (int index = 0; index < 8; index++) {
            // AddComponent copies the object's name, so the renderers are named "renderer 0" to
            // "renderer 7", and SetParent puts them under the model in that order.
            new GameObject($"renderer {index}").AddComponent<Renderer>().gameObject.transform.SetParent(model.transform);
        }
        return body;
    }
}
