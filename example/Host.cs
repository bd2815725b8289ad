// The host's part, in the game's order: the game's content, the mod loader, the game's start; then a print of the skins.
using BepInEx;
using RoR2;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Example
{
    /// <summary>
    /// BodyCatalog and Addressables are static, so each new Host replaces what an earlier one set
    /// up, while Language is a public field that a test can swap before StartGame.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Keys match what CreateBody builds, e.g. "Croco" gives CROCO_SKIN_DEFAULT_NAME; GetString
        /// returns these texts only after LoadStrings has copied them in.
        /// </summary>
        public Language Language = new Language(new Dictionary<string, string>
        {
            ["COMMANDO_SKIN_DEFAULT_NAME"] = "Default",
            ["CROCO_SKIN_DEFAULT_NAME"] = "Default"
        });

        public Host()
        {
            // A later LoadAssetAsync with this key returns this same object.
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", new Shader { name = "HGStandard" });
            // A catalog not yet available, so that the plug-in waits for it as it does in the game.
            BodyCatalog.availability = new ResourceAvailability();
            // The array order sets the indexes: Commando is 0 and Croco is 1, and
            // BodyCatalog.skins follows the same order.
            BodyCatalog.SetBodyPrefabs(new[]
            {
                CreateBody("Commando", "GunL", "GunR", "Holster", "Belt", "Goggles", "Pack", "Body"),
                CreateBody("Croco", "Tail", "Claws", "Body", "Spikes")
            });
        }

        /// <summary>
        /// The body's ModelLocator points at a separate, unparented model that holds one child
        /// Renderer per name, in the given order, and a ModelSkinController with one default skin.
        /// </summary>
        private static GameObject CreateBody(string character, params string[] rendererNames)
        {
            var model = new GameObject(character + "Model");
            foreach (var rendererName in rendererNames)
            {
                new GameObject(rendererName).AddComponent<Renderer>().transform.parent = model.transform;
            }
            // Arrays are empty, not null, because PrintSkins iterates four of them; no Awake runs
            // on a SkinDef made with new.
            var defaultSkin = new SkinDef
            {
                name = character + "Default",
                nameToken = character.ToUpperInvariant() + "_SKIN_DEFAULT_NAME",
                rootObject = model,
                baseSkins = [],
                rendererInfos = [],
                gameObjectActivations = [],
                meshReplacements = [],
                minionSkinReplacements = [],
                projectileGhostReplacements = []
            };
            // SetBodyPrefabs stores this very array in BodyCatalog.skins, so replacing it later
            // leaves the catalog on the old array unless the catalog is updated too.
            model.AddComponent<ModelSkinController>().skins = [defaultSkin];
            var body = new GameObject(character + "Body");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            return body;
        }

        // As the mod loader does: the class marked [BepInPlugin] in the plug-in's assembly goes onto a GameObject.
        public void LoadPlugin()
        {
            var pluginType = Assembly.Load("Gupmando").GetTypes().First(type => type.IsDefined(typeof(BepInPlugin)));
            // Constructing it runs BaseUnityPlugin's constructor, which reads the attribute for
            // the logger and config path; Awake and Start follow at once.
            new GameObject(pluginType.Name).AddComponent(pluginType);
        }

        public void StartGame()
        {
            BodyCatalog.availability.MakeAvailable();
            Language.LoadStrings();
        }

        public void PrintSkins()
        {
            for (var i = 0; i < BodyCatalog.bodyPrefabs.Length; i++)
            {
                Console.WriteLine(BodyCatalog.bodyPrefabs[i].name);
                foreach (var skin in BodyCatalog.skins[i])
                {
                    var baseSkins = string.Join(", ", skin.baseSkins.Select(baseSkin => baseSkin.name));
                    // For the Commando default skin this prints: CommandoDefault ("Default"): base
                    // skin , icon, with empty lists and no icon.
                    Console.WriteLine($"  {skin.name} (\"{Language.GetString(skin.nameToken)}\"): base skin {baseSkins}, icon {skin.icon?.name}");
                    foreach (var replacement in skin.meshReplacements)
                        Console.WriteLine($"    mesh {replacement.mesh?.name} on {replacement.renderer.gameObject.name}");
                    foreach (var info in skin.rendererInfos)
                        Console.WriteLine($"    material {info.defaultMaterial?.name} with shader {info.defaultMaterial?.shader?.name} on {info.renderer.gameObject.name}");
                    foreach (var activation in skin.gameObjectActivations.Where(activation => !activation.shouldActivate))
                        Console.WriteLine($"    hides {activation.gameObject.name}");
                }
            }
        }
    }
}
