/*
 * Adds three custom character skins, two for CommandoBody and one for CrocoBody, built from an
 * asset bundle embedded in the assembly. Start loads the bundle, puts the game's HGStandard shader
 * on two bundle materials, hooks Language.LoadStrings so the skins' name tokens resolve, and
 * defers skin creation until BodyCatalog is available. The skin methods run while SkinDef.Awake is
 * detoured to a no-op. Each builds a SkinDef from bundle assets and fixed renderer indices,
 * appends it to the model's ModelSkinController and copies that array into BodyCatalog.skins. The
 * bundle must be loaded before anything else reads it, which Start's order ensures.
 */
using BepInEx;
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;

namespace Gupmando
{
    /// <summary>
    /// GUID, display name and version that BepInEx uses to identify and load the plugin.
    /// </summary>
    [BepInPlugin("com.JaltaZo.Gupmando", "Gupmando", "1.0.2")]
    public class GupmandoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Start; the static skin methods read Config through it, so they depend on Start
        /// having run.
        /// </summary>
        internal static GupmandoPlugin Instance { get; private set; }
        /// <summary>
        /// Yields null while Instance is unset, so logging through it only works after Start.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;
        /// <summary>
        /// Gains one entry per material path each time LoadMaterialsWithReplacedShader runs.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Loaded once in Start; every icon, material and mesh lookup below reads from it.
        /// </summary>
        private static AssetBundle assetBundle;

        private void Start()
        {
            Instance = this;

            // The resource name is the assembly's namespace prefix plus the bundle file name; the
            // stream is disposed when the using block ends.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Gupmando.jaltazogupmando"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            // Skins can only be added once BodyCatalog has body prefabs and skin arrays to look up
            // and modify.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Installs a detour on Language.LoadStrings; the game's own method arrives as the orig
            // argument of LanguageLoadStrings.
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            // Must come after the bundle load, because LoadMaterialsWithReplacedShader reads
            // assetBundle.
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // These two material paths match the defaultMaterial paths the skin methods load.
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader",
                "Assets/Resources/Gupmando.mat",
                "Assets/Resources/Gupcrid.mat"
            );
        }

        /// <summary>
        /// Loads the shader through Addressables and blocks on WaitForCompletion, so the shader is
        /// ready before it is assigned. Each named bundle material then gets that shader and is
        /// recorded in materialsWithRoRShader.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs the original loader first so the language's normal strings are in place, then adds
        /// the three tokens used as nameToken by the skin methods.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);
            self.SetStringByToken("JALTAZO_SKIN_GUPMANDO_NAME", "Gupmando");
            self.SetStringByToken("JALTAZO_SKIN_GUPMANDOBIG_NAME", "Giga-Gupmando");
            self.SetStringByToken("JALTAZO_SKIN_GUPCRID_NAME", "Gupcrid");
        }

        /// <summary>
        /// Never calls orig, so SkinDef.Awake's body is skipped while this hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        /// <summary>
        /// Hooks SkinDef.Awake to Nothing before the skins are created, so
        /// ScriptableObject.CreateInstance&lt;SkinDef&gt; does not run the game's Awake on a
        /// SkinDef whose fields are still empty. The hook is removed afterwards so SkinDefs created
        /// later behave normally.
        /// </summary>
        private static void BodyCatalogInit()
        {
            var original = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(original, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // Call order sets the order of appended skins: on Commando, Gupmando lands before
            // GupmandoBig.
            AddCommandoBodyGupmandoSkin();
            AddCommandoBodyGupmandoBigSkin();
            AddCrocoBodyGupcridSkin();

            HookEndpointManager.Remove(original, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        private static void AddCommandoBodyGupmandoSkin()
        {
            // Bind creates the "Gupmando"/"Enabled" config entry with a default of true if it is
            // missing; false skips this skin entirely.
            if (!Instance.Config.Bind("Gupmando", "Enabled", true).Value) return;

            var targetBody = "CommandoBody";
            var skinName = "Gupmando";

            try
            {
                // A missing body, ModelLocator or controller throws a NullReferenceException here,
                // caught below. That exception has no InnerException, so the error log gets null.
                var bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                var model = modelLocator.modelTransform.gameObject;

                var skinController = model.GetComponent<ModelSkinController>();
                // Passing true includes inactive renderers. The fixed indices used below depend on
                // that and on the model's hierarchy order.
                var renderers = model.GetComponentsInChildren<Renderer>(true);


                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each TryCatchThrow label becomes the message of the wrapping exception, which
                // the catch block logs as the field causing the issue.
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Gupmando\Icons\GupmandoIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALTAZO_SKIN_GUPMANDO_NAME";
                skin.rootObject = model;
                // The controller's first skin is the base, so parts this skin does not set come
                // from it.
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/Gupmando.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Gupmando\Meshes\CommandoMesh.mesh"),
                        renderer = renderers[6]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Array.Resize swaps in a copy one slot longer. For example, 3 existing skins
                // become 4, and the new skin goes at index 3.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // BodyCatalog keeps a skin array per body index; assigning the resized array keeps
                // it in step with the controller.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBody}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Same steps as the Gupmando skin. Only the config section, icon, name token and mesh
        /// differ, and it reuses the Gupmando material on renderer 6.
        /// </summary>
        private static void AddCommandoBodyGupmandoBigSkin()
        {
            // Separate config section "GupmandoBig", so each skin can be turned off independently.
            if (!Instance.Config.Bind("GupmandoBig", "Enabled", true).Value) return;

            var targetBody = "CommandoBody";
            var skinName = "GupmandoBig";

            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                var model = modelLocator.modelTransform.gameObject;

                var skinController = model.GetComponent<ModelSkinController>();
                var renderers = model.GetComponentsInChildren<Renderer>(true);


                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Gupmando\Icons\GupmandoBigIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALTAZO_SKIN_GUPMANDOBIG_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/Gupmando.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[6]
                    }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] {
                    new SkinDef.MeshReplacement
                    {
                        // Only this mesh and the icon distinguish the large variant from the
                        // regular Gupmando skin.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Gupmando\Meshes\GigaCommandoMesh.mesh"),
                        renderer = renderers[6]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception ex)
            {
                // A failure here leaves the skin arrays as they were, because the resize and
                // catalog update come last in the try block.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBody}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Unlike the Commando skins, this one also turns off the GameObject of renderer 3. Its
        /// material and mesh go to renderer 2.
        /// </summary>
        private static void AddCrocoBodyGupcridSkin()
        {
            // Own "Gupcrid" config section, defaulting to enabled.
            if (!Instance.Config.Bind("Gupcrid", "Enabled", true).Value) return;

            var targetBody = "CrocoBody";
            var skinName = "Gupcrid";

            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(targetBody);
                var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                var model = modelLocator.modelTransform.gameObject;

                var skinController = model.GetComponent<ModelSkinController>();
                var renderers = model.GetComponentsInChildren<Renderer>(true);


                var skin = ScriptableObject.CreateInstance<SkinDef>();

                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Gupmando\Icons\GupcridIcon.png"));
                skin.name = skinName;
                skin.nameToken = "JALTAZO_SKIN_GUPCRID_NAME";
                skin.rootObject = model;
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = new SkinDef.GameObjectActivation[] {
                    new SkinDef.GameObjectActivation
                    {
                        // shouldActivate false deactivates this object whenever the skin is
                        // applied.
                        gameObject = renderers[3].gameObject,
                        shouldActivate = false
                    }
                });
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[] {
                    new CharacterModel.RendererInfo
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/Gupcrid.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    }
                });
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] {
                    new SkinDef.MeshReplacement
                    {
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Gupmando\Meshes\CrocoMesh.mesh"),
                        renderer = renderers[2]
                    }
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Looks up the body index from the same prefab, so the CrocoBody entry is the one
                // replaced.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception ex)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{targetBody}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
        }

        /// <summary>
        /// Runs the action and rethrows any failure wrapped in a new Exception whose message is the
        /// label, with the original as InnerException. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new Exception(message, ex);
            }
        }
    }
}
