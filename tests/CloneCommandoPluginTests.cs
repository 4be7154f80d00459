using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace CloneCommando.Tests;

// The plug-in's fields, the catalog and the hooks are static: these tests share one class, so they
// run one after another, and each sets the game up afresh and starts the plug-in as BepInEx does.
public class CloneCommandoPluginTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can put it back, since the logger writes its warnings with
    /// Console.WriteLine into the captured writer.
    /// </summary>
    private readonly TextWriter consoleBefore = Console.Out;
    private readonly StringWriter console = new();
    private readonly Shader hgStandard = new() { name = "HGStandard" };
    private readonly SkinDef defaultSkin = new() { name = "skinCommandoDefault" };

    public CloneCommandoPluginTests()
    {
        Console.SetOut(console);
        // A fresh availability, because an instance already made available runs new callbacks at
        // once, and these tests must call MakeAvailable themselves, after SetBody.
        BodyCatalog.availability = new ResourceAvailability();
        // Set before the plug-in is added, since AddComponent runs its Awake and Start at once,
        // and a load of a key missing here throws KeyNotFoundException.
        Addressables.assets["RoR2/Base/Shaders/HGStandard.shader"] = hgStandard;
        new GameObject("BepInEx_Manager").AddComponent<CloneCommandoPlugin>();
    }

    public void Dispose() => Console.SetOut(consoleBefore);

    /// <summary>
    /// Reads the plug-in's private static assetBundle; LoadAsset makes an asset on its first load
    /// and returns that same object after, so Assert.Same can compare against it.
    /// </summary>
    private static Material BundleMaterial(string path) =>
        ((AssetBundle)typeof(CloneCommandoPlugin).GetField("assetBundle", BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null)!).LoadAsset<Material>(path);

    // The game's side: a body with the parts asked for, set in the body catalog; returns its model
    private GameObject SetBody(string bodyName = "CommandoBody", bool modelLocator = true,
        bool skinController = true, string meshName = "CommandoMesh")
    {
        // Builds body, then model, then mesh, with the one Renderer on the mesh; each flag leaves
        // out a part, and meshName changes only the mesh object's name.
        var body = new GameObject(bodyName);
        var model = new GameObject("mdlCommandoDualies");
        var mesh = new GameObject(meshName);
        model.transform.SetParent(body.transform);
        mesh.transform.SetParent(model.transform);
        mesh.AddComponent<Renderer>();
        if (modelLocator)
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
        if (skinController)
            model.AddComponent<ModelSkinController>().skins = [defaultSkin];
        // The catalog takes the first ModelSkinController's array as skins[0], or an empty array
        // when there is none.
        BodyCatalog.SetBodyPrefabs([body]);
        return model;
    }

    [Fact]
    public void StartGivesTheBundleMaterialsTheGamesShader()
    {
        Assert.Same(hgStandard, BundleMaterial("Assets/Rex/New Material 1.mat").shader);
        Assert.Same(hgStandard, BundleMaterial("Assets/Cody/New Material.mat").shader);
    }

    [Fact]
    public void EveryLanguageLoadedNamesBothSkins()
    {
        foreach (var language in new[] { new Language(), new Language() })
        {
            language.LoadStrings();
            Assert.Equal("Captain Rex", language.GetLocalizedStringByToken("BRIBEFEN_SKIN_CPTREXSKINDEF_NAME"));
            Assert.Equal("Commander Cody", language.GetLocalizedStringByToken("BRIBEFEN_SKIN_CMDCODYSKINDEF_NAME"));
        }
    }

    [Fact]
    public void TheCatalogBecomingAvailableAddsRexThenCodyToCommando()
    {
        GameObject model = SetBody();
        BodyCatalog.availability.MakeAvailable();

        SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
        // The same array object, so whatever sets the controller's skins also sets the catalog's
        // entry.
        Assert.Same(skins, BodyCatalog.skins[0]);
        Assert.Equal(["skinCommandoDefault", "CptRexSkinDef", "CmdCodySkinDef"], skins.Select(skin => skin.name));
        Renderer commandoMesh = model.GetComponentsInChildren<Renderer>(true).Single();
        foreach (var (skin, token, material, mesh) in new[]
        {
            (skins[1], "BRIBEFEN_SKIN_CPTREXSKINDEF_NAME", "Assets/Rex/New Material 1.mat", "CmdRex"),
            (skins[2], "BRIBEFEN_SKIN_CMDCODYSKINDEF_NAME", "Assets/Cody/New Material.mat", "CmdCody"),
        })
        {
            Assert.Equal(skin.name + "Icon", skin.icon.name);
            Assert.Equal(token, skin.nameToken);
            Assert.Same(model, skin.rootObject);
            Assert.Equal([defaultSkin], skin.baseSkins);
            CharacterModel.RendererInfo rendererInfo = Assert.Single(skin.rendererInfos);
            Assert.Same(BundleMaterial(material), rendererInfo.defaultMaterial);
            Assert.Same(commandoMesh, rendererInfo.renderer);
            SkinDef.MeshReplacement meshReplacement = Assert.Single(skin.meshReplacements);
            Assert.Equal(mesh, meshReplacement.mesh.name);
            Assert.Same(commandoMesh, meshReplacement.renderer);
            Assert.Empty(skin.gameObjectActivations);
            Assert.Empty(skin.minionSkinReplacements);
            Assert.Empty(skin.projectileGhostReplacements);
        }

        // The hold on SkinDef.Awake is lifted: an empty SkinDef fails its bake again
        Assert.Throws<ArgumentNullException>(() => ScriptableObject.CreateInstance<SkinDef>());
        // Nothing logged, so no warning or error was written while either skin was added.
        Assert.Empty(console.ToString());
    }

    /// <summary>
    /// Each case breaks one part: a body name other than "CommandoBody", no ModelLocator, no
    /// ModelSkinController, or a mesh named other than "CommandoMesh".
    /// </summary>
    [Theory]
    [InlineData("Body", true, true, "CommandoMesh", "skin because \"CommandoBody\" doesn't exist")]
    [InlineData("CommandoBody", false, true, "CommandoMesh", "skin to \"CommandoBody\" because it doesn't have \"ModelLocator\" component")]
    [InlineData("CommandoBody", true, false, "CommandoMesh", "skin to \"CommandoBody\" because it doesn't have \"ModelSkinController\" component")]
    [InlineData("CommandoBody", true, true, "Mesh", "skin to \"CommandoBody\"\n[Warning:Clone Commando] Field causing issue: Renderer Infos")]
    public void ASkinThatFailsIsLoggedAndLeftOut(string bodyName, bool modelLocator, bool skinController, string meshName, string reason)
    {
        SetBody(bodyName, modelLocator, skinController, meshName);
        // Taken before MakeAvailable to show that a failed skin leaves the entry as the very same
        // array.
        SkinDef[] skinsBefore = BodyCatalog.skins[0];
        BodyCatalog.availability.MakeAvailable();

        foreach (string skinName in new[] { "CptRexSkinDef", "CmdCodySkinDef" })
            Assert.Contains($"[Warning:Clone Commando] Failed to add \"{skinName}\" {reason}\n", console.ToString());
        Assert.Same(skinsBefore, BodyCatalog.skins[0]);
    }
}
