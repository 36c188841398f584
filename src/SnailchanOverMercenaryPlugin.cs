/*
 * Adds a custom skin to the body named "MercBody" from an asset bundle embedded in this assembly.
 * Start loads the bundle into the static field that every later step reads, gives two of its
 * materials the game's HGStandard shader, hooks Language.LoadStrings to supply the skin's display
 * name, and defers skin creation until BodyCatalog is available. Skin creation builds a SkinDef
 * from bundle meshes and materials while SkinDef.Awake is temporarily replaced by an empty hook.
 * It then appends the skin to both the model's ModelSkinController and BodyCatalog.skins. Failures
 * are wrapped in FieldException so the log names the field that failed.
 */
using BepInEx;
using RoR2.ContentManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx.Logging;
using RoR2;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;

namespace SnailchanOverMercenary
{
    [BepInPlugin("com.Raldevan.SnailchanOverMercenary", "SnailchanOverMercenary", "1.0.5")]

    public class SnailchanOverMercenaryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Collects each material whose shader LoadMaterialsWithReplacedShader swapped, keeping a
        /// static reference to it.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Assigned once in Start; ReplaceShaders and the skin build both read it and assume the
        /// load succeeded.
        /// </summary>
        private static AssetBundle assetBundle;
        internal static SnailchanOverMercenaryPlugin Instance { get; private set; }
        /// <summary>
        /// Gives null until Start assigns Instance, and Unity's bool conversion also treats a
        /// destroyed plugin as false.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance ? Instance.Logger : null;

        private void Start()
        {
            // Assigned first so that InstanceLogger works in the callbacks registered below.
            Instance = this;

            // The resource name must match the bundle embedded in this assembly; the stream is
            // disposed once LoadFromStream returns.
            using (var assetStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("SnailchanOverMercenary.veosnailchanovermercenary"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // Skin creation needs the body prefabs, so it waits for the catalog instead of running
            // here.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // LoadStrings is found by reflection and wrapped, so LanguageLoadStrings runs on every
            // string load; this hook is never removed.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

            ReplaceShaders();
        }

        /// <summary>
        /// These are the same two material paths that the skin's rendererInfos load later.
        /// </summary>
        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/SkinResources/SnailchanMod/mat/ModernScissorMaterial02.mat",
                "Assets/SkinResources/SnailchanMod/mat/SnailMaterial.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the addressable shader loads, and every listed
            // material receives this one shader.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                // If a path is missing from the bundle, the next line throws on a null material
                // and the loop stops part-way.
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The original load runs first so the game's own strings are in place before the
            // skin's token is written.
            orig(self);

            self.SetStringByToken("RALDEVAN_SKIN_SKINMODDEF_NAME", "Snail-Chan");

            // English is always set first. Only "de" and "ja" override it, so any other language
            // shows the English name.
            switch (self.name.ToLower())
            {
                // The name is lowercased first, so "DE" and "de" both match.
                case "de":
                    self.SetStringByToken("RALDEVAN_SKIN_SKINMODDEF_NAME", "Schnekchen");
                    break;

                case "ja":
                    self.SetStringByToken("RALDEVAN_SKIN_SKINMODDEF_NAME", "巻き貝ちゃん");
                    break;
            }
        }

        /// <summary>
        /// Stands in for SkinDef.Awake and never calls orig, so the original Awake body is skipped
        /// while this hook is active.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        private static void BodyCatalogInit()
        {
            // Awake is a non-public instance method, so the lookup needs these binding flags.
            MethodInfo awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));

            // Any exception inside is caught there, so the Remove below still runs and Awake is
            // skipped only around this skin's creation.
            AddMercBodySkinModDefSkin();

            HookEndpointManager.Remove(awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        private static void AddMercBodySkinModDefSkin()
        {
            // These names are used both to look up the body and in every log message.
            string targetBodyName = "MercBody";
            string skinName = "SkinModDef";

            try
            {
                var targetBody = BodyCatalog.FindBodyPrefab(targetBodyName);
                if (!targetBody)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{targetBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = targetBody.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // If modelTransform is null this line throws, and the general catch at the end
                // logs it.
                var model = modelLocator.modelTransform.gameObject;
                var modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Passing true includes inactive renderers; the indices 3 and 4 below refer to
                // this order, and fewer than five renderers makes those blocks throw
                // IndexOutOfRangeException, which is wrapped as a FieldException.
                var renderers = model.GetComponentsInChildren<Renderer>(true);

                // Created while Awake is hooked to Nothing, so Awake's original body does not run
                // for this instance.
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                try
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\SnailchanOverMercenary\Icons\SkinModDefIcon.png");
                }
                catch (Exception exception)
                {
                    throw new FieldException("Icon", exception);
                }

                skin.name = skinName;
                skin.nameToken = "RALDEVAN_SKIN_SKINMODDEF_NAME";
                skin.rootObject = model;

                try
                {
                    // The new skin builds on the controller's first skin; an empty skins array
                    // throws here, reported as "Base Skins".
                    skin.baseSkins = new[]
                    {
                        modelSkinController.skins[0]
                    };
                }
                catch (Exception exception)
                {
                    throw new FieldException("Base Skins", exception);
                }

                try
                {
                    // Matches the unlockable by cachedName; when none matches, FirstOrDefault
                    // leaves unlockableDef null.
                    skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Snail-Chan");
                }
                catch (Exception exception)
                {
                    throw new FieldException("Unlockable Name", exception);
                }

                // TryCatchThrow applies the same wrapping as the explicit try blocks, for one-line
                // assignments.
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                // ignoreOverlays is false so they can be affected by overlays
                try
                {
                    // Renderer 4 gets the scissor material and renderer 3 the snail material, the
                    // same pairing that meshReplacements uses, so each renderer's mesh and
                    // material belong together.
                    skin.rendererInfos = new[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/SkinResources/SnailchanMod/mat/ModernScissorMaterial02.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[4]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/SkinResources/SnailchanMod/mat/SnailMaterial.mat"),
                            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                }
                catch (Exception exception)
                {
                    throw new FieldException("Renderer Infos", exception);
                }

                try
                {
                    skin.meshReplacements = new[]
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\SnailchanOverMercenary\Meshes\scissors_mesh.mesh"),
                            renderer = renderers[4]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\SnailchanOverMercenary\Meshes\snailchan_mesh.mesh"),
                            renderer = renderers[3]
                        }
                    };
                }
                catch (Exception exception)
                {
                    throw new FieldException("Mesh Replacements", exception);
                }

                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // add skin
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                // Resize copies the array into one that is longer by one, so existing skins keep
                // their indices; with 3 skins the new one lands at index 3.
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
                // The catalog's entry for this body is pointed at the same resized array, so the
                // controller and the catalog list the same skins.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(targetBody)] = modelSkinController.skins;
            }
            catch (FieldException exception)
            {
                // The Message is the field label given to FieldException, and the InnerException
                // holds the real error.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {exception.Message}");
                InstanceLogger.LogError(exception.InnerException);
            }
            catch (Exception exception)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBodyName}\"");
                InstanceLogger.LogError(exception);
            }
        }

        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                // A null action does nothing instead of throwing.
                action?.Invoke();
            }
            catch (Exception exception)
            {
                throw new FieldException(message, exception);
            }
        }

        /// <summary>
        /// Carries only a field label plus the original exception, so the outer catch can report
        /// which field failed.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {

            }
        }
    }
}
