// The host's part, and no more: the game's content, BepInEx starting the plug-in, the game's body
// catalog and a language; then Commando's skins.
using CloneCommando;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

var hgStandard = new Shader { name = "HGStandard" };
Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = hgStandard;

// BepInEx adds the plug-in to its manager object, and Unity calls its Start
new GameObject("BepInEx_Manager").AddComponent<CloneCommandoPlugin>();

var body = new GameObject("CommandoBody");
var model = new GameObject("mdlCommandoDualies");
var mesh = new GameObject("CommandoMesh");
model.transform.SetParent(body.transform);
mesh.transform.SetParent(model.transform);
body.AddComponent<ModelLocator>().modelTransform = model.transform;
model.AddComponent<ModelSkinController>().skins = new[]
{
    new SkinDef
    {
        name = "skinCommandoDefault",
        nameToken = "SKIN_COMMANDO_DEFAULT",
        rendererInfos = new[]
        {
            new CharacterModel.RendererInfo
            {
                defaultMaterial = new Material { name = "matCommandoDualies", shader = hgStandard },
                renderer = mesh.AddComponent<Renderer>(),
            },
        },
        meshReplacements = Array.Empty<SkinDef.MeshReplacement>(),
    },
};
BodyCatalog.SetBodyPrefabs(new[] { body });
BodyCatalog.availability.MakeAvailable();

var language = new Language();
language.LoadStrings();

foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
    Material material = skin.rendererInfos[0].defaultMaterial;
    Console.WriteLine($"{skin.name} \"{language.GetLocalizedStringByToken(skin.nameToken)}\": "
        + $"mesh {skin.meshReplacements.FirstOrDefault().mesh?.name ?? "(the model's own)"}, "
        + $"material \"{material.name}\", shader {material.shader.name}");
}
