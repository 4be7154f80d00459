using BepInEx;
using RoR2;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;
using MonoMod.RuntimeDetour;
using UnityEngine.AddressableAssets;

namespace CloneCommando
{
    [BepInPlugin("com.Bribefen.CloneCommando", "Clone Commando", "1.5.0")]
    public class CloneCommandoPlugin : BaseUnityPlugin
    {
        // Keeps the materials whose shader was replaced with RoRs one, for both skins (Rex & Cody)
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// This marks failures from the TryCatchThrow steps so the catch blocks can log which field
        /// failed. Its Message holds the label passed to TryCatchThrow.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        // Need this so I can hand it to every loading function
        private static AssetBundle? assetBundle;

        private void Start()
        {
            Instance = this;

            // Load the asset bundle embedded in this assembly
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CloneCommando.eggyfyclonecommando"))
            {
                // The bundle stays loaded after the stream is closed, and every later LoadAsset
                // call depends on it. If the resource is missing, the stream is null and
                // assetBundle is left null.
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // This is a RoR2 thing, we want to run code for our skin declarations once the body catalog
            // has been initialised, BodyCatalogInit will be called once it is
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Hooking RoR2.Language.LoadStrings allows us to insert our custom strings into RoRs languages
            // It basically means that when RoR gets to the "hey load all the languages" function,
            // We can let it do its thing, then go and insert our stuff afterwards
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Add(
                typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // This runs after the CallWhenAvailable registration, but it finishes inside Start. If
            // BodyCatalog is already available, CallWhenAvailable may call BodyCatalogInit right
            // away, before the shaders are swapped.
            ReplaceShaders();
        }

        internal static CloneCommandoPlugin Instance { get; private set; }

        /// <summary>
        /// This is null until Start has run, because Instance is only set there.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                new[] {
                    "Assets/Rex/New Material 1.mat",
                    "Assets/Cody/New Material.mat",
                });
        }

        // Essentially, a given material will have its shader set to RoRs version, instead of our one
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load is done, so the shader is ready
            // before any material is changed.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string materialPath in materialPaths)
            {
                // If the path is not in the bundle, LoadAsset returns null and the next line
                // throws. The materials after it are then left unchanged.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                // Keeping a static reference holds these materials in memory for the life of the
                // plugin.
                materialsWithRoRShader.Add(material);
            }
        }

        // LoadStrings hook
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original runs first so that the game's strings are already loaded. The custom
            // tokens are set afterwards, so they are not overwritten.
            orig(self); // Let RoR2 do its thing with the languages

            // These tokens have to match the nameToken values set on the skins below, or the skins
            // will show without a display name.
            self.SetStringByToken("BRIBEFEN_SKIN_CPTREXSKINDEF_NAME", "Captain Rex"); // Insert custom string stuff
            self.SetStringByToken("BRIBEFEN_SKIN_CMDCODYSKINDEF_NAME", "Commander Cody");
        }

        // Replaces SkinDef.Awake with a no-op while the skins are created
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        // Remember BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit)? This is it
        private static void BodyCatalogInit()
        {
            // Keep SkinDef.Awake from running while our skins are being built
            MethodInfo? skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // The hook has to be in place before ScriptableObject.CreateInstance<SkinDef> runs,
            // because CreateInstance calls Awake straight away, while the skin's fields are still
            // empty.
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Add(
                skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Rex is added before Cody, so Rex ends up with the lower skin index. Swapping these
            // calls swaps the order of the two skins in the list.
            AddCommandoBodyCptRexSkinDefSkin(); // Where the magic happens
            AddCommandoBodyCmdCodySkinDefSkin();

            // Removing the same delegate that was added restores the real SkinDef.Awake. Only
            // SkinDef objects created between the Add and this Remove skip Awake. If a skin method
            // throws past its own catch, this line is never reached and Awake stays replaced, but
            // both skin methods catch every exception themselves.
            MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Remove(
                skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            // Back to normal
        }

        private static void AddCommandoBodyCptRexSkinDefSkin()
        {
            const string bodyPrefabName = "CommandoBody";
            const string skinDefSkinName = "CptRexSkinDef";

            try
            {
                // Gets comando, stops everything else from happening if we have issues
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
                // The Unity implicit bool operator is used here, so a destroyed prefab counts as
                // missing, the same as null.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin because "
                        + $"\"{bodyPrefabName}\"" + " doesn't exist");

                    return;
                }

                // Gets modelLocator from comando,
                // stops everything else from happening if we have issues and it doesnt exist
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                        + $"\"{bodyPrefabName}\"" + " because it doesn't have "
                        + $"\"ModelLocator\" component");

                    return;
                }

                // Gets game object of the comando model,
                // stops everything else from happening if we have issues and it doesnt exist
                GameObject model = modelLocator.modelTransform.gameObject;
                // Unity's overloaded bool check treats a destroyed object as false, so model is
                // tested before GetComponent is called.
                var skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                        + $"\"{bodyPrefabName}\"" + " because it doesn't have "
                        + $"\"ModelSkinController\" component");

                    return;
                }

                // Gets a reference to each renderer attached to a game object
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                // This is where I create my skin
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // * * * The important part

                //////// Skin Icon ////////
                TryCatchThrow("Icon", () =>
                   skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\CloneCommando\\Icons\\CptRexSkinDefIcon.png"));

                //////// Skin Definition Name ////////
                skin.name = skinDefSkinName;

                //////// Skin Name """"Token"""" :/
                skin.nameToken = "BRIBEFEN_SKIN_CPTREXSKINDEF_NAME";


                //////// Skin Root Object ////////
                skin.rootObject = model;


                //////// Skin Base Skins ////////
                TryCatchThrow("Base Skins", () =>
                    skin.baseSkins = new[] { skinController.skins[0] });


                //////// Skin Unlockable Name Definition ////////
                TryCatchThrow("Unlockable Name", () =>
                    skin.unlockableDef = null);


                //////// Game Object Activations ////////
                TryCatchThrow("Game Object Activations", () =>
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                //////// Skin Renderer Infos ////////
                TryCatchThrow("Renderer Infos", () =>
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            // This is the same Material object that ReplaceShaders already loaded
                            // and gave the game's shader, provided ReplaceShaders ran first.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Rex/New Material 1.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CommandoMesh"),
                        }
                    });

                //////// Mesh Replacements ////////
                TryCatchThrow("Mesh Replacements", () =>
                    skin.meshReplacements = new[] { new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Rex/CmdRex.mesh"),
                        renderer = renderers.First(r => r.name == "CommandoMesh"),
                    }});



                //////// Minion Skin Replacements ////////
                TryCatchThrow("Minion Skin Replacements", () =>
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                //////// Project Ghost Replacements ////////
                TryCatchThrow("Projectile Ghost Replacements", () =>
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // * * *


                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Length - 1 is the slot that Array.Resize just added, so this appends the skin
                // after every existing one and overwrites nothing.
                skinController.skins[skinController.skins.Length - 1] = skin;
                // The catalog entry is overwritten with the controller's resized array, because
                // Array.Resize made a new array and the catalog would otherwise keep the old one.
                // Example: if Commando has 2 skins, the array grows to 3 and the new skin sits at
                // index 2. The Cody method then grows it to 4.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning(
                    "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                    + $"\"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning(
                    "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                    + $"\"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        private static void AddCommandoBodyCmdCodySkinDefSkin()
        {
            const string bodyPrefabName = "CommandoBody";
            const string skinDefSkinName = "CmdCodySkinDef";

            try
            {
                // Gets comando, stops everything else from happening if we have issues
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin because "
                        + $"\"{bodyPrefabName}\"" + " doesn't exist");

                    return;
                }

                // Gets modelLocator from comando,
                // stops everything else from happening if we have issues and it doesnt exist
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                        + $"\"{bodyPrefabName}\"" + " because it doesn't have "
                        + $"\"ModelLocator\" component");

                    return;
                }

                // Gets game object of the comando model,
                // stops everything else from happening if we have issues and it doesnt exist
                GameObject model = modelLocator.modelTransform.gameObject;
                var skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning(
                        "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                        + $"\"{bodyPrefabName}\"" + " because it doesn't have "
                        + $"\"ModelSkinController\" component");

                    return;
                }

                // Gets a reference to each renderer attached to a game object
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                // This is where I create my skin
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // * * * The important part

                //////// Skin Icon ////////
                TryCatchThrow("Icon", () =>
                   skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\CloneCommando\\Icons\\CmdCodySkinDefIcon.png"));

                //////// Skin Definition Name ////////
                skin.name = skinDefSkinName;

                //////// Skin Name """"Token"""" :/
                skin.nameToken = "BRIBEFEN_SKIN_CMDCODYSKINDEF_NAME";


                //////// Skin Root Object ////////
                skin.rootObject = model;


                //////// Skin Base Skins ////////
                TryCatchThrow("Base Skins", () =>
                    skin.baseSkins = new[] { skinController.skins[0] });


                //////// Skin Unlockable Name Definition ////////
                TryCatchThrow("Unlockable Name", () =>
                    skin.unlockableDef = null);


                //////// Game Object Activations ////////
                TryCatchThrow("Game Object Activations", () =>
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                //////// Skin Renderer Infos ////////
                TryCatchThrow("Renderer Infos", () =>
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Cody/New Material.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers.First(r => r.name == "CommandoMesh"),
                        }
                    });

                //////// Mesh Replacements ////////
                TryCatchThrow("Mesh Replacements", () =>
                    skin.meshReplacements = new[] { new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets/Cody/CmdCody.mesh"),
                        renderer = renderers.First(r => r.name == "CommandoMesh"),
                    }});



                //////// Minion Skin Replacements ////////
                TryCatchThrow("Minion Skin Replacements", () =>
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                //////// Project Ghost Replacements ////////
                TryCatchThrow("Projectile Ghost Replacements", () =>
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // * * *


                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                InstanceLogger.LogWarning(
                    "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                    + $"\"{bodyPrefabName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning(
                    "Failed to add " + $"\"{skinDefSkinName}\"" + " skin to "
                    + $"\"{bodyPrefabName}\"");
                InstanceLogger.LogError(e);
            }
        }

        // Sets a field, and throws a different exception if it fails.
        // If it fails, you have a message to determine where the error is
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }
}
