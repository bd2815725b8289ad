/*
 * Runs the plug-in through Host and checks the result. The constructor deletes the BepInEx folder
 * so that no config file carries over, captures console output for the plug-in's log lines, and
 * builds a fresh Host. Most tests call Run and then read the skins through each body's
 * ModelSkinController and through BodyCatalog.skins. Others first change the setup, with a swapped
 * Language, a config that switches a skin off, or a missing body or default skin, and check which
 * skins go in and what is logged.
 */
using Example;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace Tests
{
    // One class, so that no two tests share the catalog, the hooks or the config file at once.
    public class GupmandoTests
    {
        /// <summary>
        /// The path BaseUnityPlugin builds from the plug-in's GUID; writing it before Run makes the
        /// plug-in's Bind calls read it.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/com.JaltaZo.Gupmando.cfg";
        private readonly StringWriter console = new StringWriter();
        private readonly Host host;

        public GupmandoTests()
        {
            // Bind writes missing entries with their defaults, so otherwise an earlier test's file
            // would remain.
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Console.SetOut(console);
            host = new Host();
        }

        private void Run()
        {
            host.LoadPlugin();
            host.StartGame();
        }

        private static SkinDef[] Skins(string bodyName) => SkinController(bodyName).skins;

        private static ModelSkinController SkinController(string bodyName) => BodyCatalog.FindBodyPrefab(bodyName).GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();

        private static string[] SkinNames(string bodyName) => Skins(bodyName).Select(skin => skin.name).ToArray();

        [Fact]
        public void BothBundleMaterialsCarryTheGameShader()
        {
            Run();
            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            // Distinct compares by reference, so two names remain only if both Commando skins
            // share one material object, which AssetBundle.LoadAsset gives by caching each name.
            var materials = Skins("CommandoBody").Concat(Skins("CrocoBody")).SelectMany(skin => skin.rendererInfos).Select(info => info.defaultMaterial).Distinct();
            Assert.Equal(new[] { "Gupmando", "Gupcrid" }, materials.Select(material => material.name));
            Assert.All(materials, material => Assert.Same(shader, material.shader));
        }

        [Fact]
        public void LanguageNamesTheSkinsOverGameStringsOnEveryLoad()
        {
            // Set before Run so that the plug-in acts on this Language, whose own string for the
            // Gupmando token is expected to be overridden.
            host.Language = new Language(new Dictionary<string, string> { ["JALTAZO_SKIN_GUPMANDO_NAME"] = "Game's own" });
            Run();
            var tokens = new[] { "JALTAZO_SKIN_GUPMANDO_NAME", "JALTAZO_SKIN_GUPMANDOBIG_NAME", "JALTAZO_SKIN_GUPCRID_NAME" };
            Assert.Equal(new[] { "Gupmando", "Giga-Gupmando", "Gupcrid" }, tokens.Select(host.Language.GetString));

            host.Language.SetStringByToken("JALTAZO_SKIN_GUPCRID_NAME", "Changed");
            // A second load after a change checks that the skin names are set again on every
            // LoadStrings call.
            host.Language.LoadStrings();
            Assert.Equal("Gupcrid", host.Language.GetString("JALTAZO_SKIN_GUPCRID_NAME"));
        }

        [Fact]
        public void SkinsAreAddedToTheirBodies()
        {
            Run();

            Assert.Equal(new[] { "CommandoDefault", "Gupmando", "GupmandoBig" }, SkinNames("CommandoBody"));
            Assert.Equal(new[] { "CrocoDefault", "Gupcrid" }, SkinNames("CrocoBody"));
            Assert.Same(Skins("CommandoBody"), BodyCatalog.skins[0]);
            Assert.Same(Skins("CrocoBody"), BodyCatalog.skins[1]);
            // Each row is body, skin index, name token, icon, mesh, material and renderer index; 6
            // on Commando is its seventh renderer, Body, and 2 on Croco is Body too.
            var expected = new[]
            {
                ("CommandoBody", 1, "JALTAZO_SKIN_GUPMANDO_NAME", "GupmandoIcon", "CommandoMesh", "Gupmando", 6),
                ("CommandoBody", 2, "JALTAZO_SKIN_GUPMANDOBIG_NAME", "GupmandoBigIcon", "GigaCommandoMesh", "Gupmando", 6),
                ("CrocoBody", 1, "JALTAZO_SKIN_GUPCRID_NAME", "GupcridIcon", "CrocoMesh", "Gupcrid", 2)
            };
            foreach (var (body, index, nameToken, icon, mesh, material, rendererIndex) in expected)
            {
                var skin = Skins(body)[index];
                var renderers = SkinController(body).gameObject.GetComponentsInChildren<Renderer>(true);
                Assert.Same(Skins(body)[0], Assert.Single(skin.baseSkins));
                Assert.Equal((nameToken, icon), (skin.nameToken, skin.icon.name));
                var replacement = Assert.Single(skin.meshReplacements);
                Assert.Equal((mesh, renderers[rendererIndex]), (replacement.mesh.name, replacement.renderer));
                var info = Assert.Single(skin.rendererInfos);
                Assert.Equal((material, renderers[rendererIndex]), (info.defaultMaterial.name, info.renderer));
            }
            var activation = Assert.Single(Skins("CrocoBody")[1].gameObjectActivations);
            var crocoRenderers = SkinController("CrocoBody").gameObject.GetComponentsInChildren<Renderer>(true);
            // Index 3 among Croco's renderers is Spikes, which the Gupcrid skin hides.
            Assert.Equal((crocoRenderers[3].gameObject, false), (activation.gameObject, activation.shouldActivate));
        }

        [Theory]
        [InlineData("Gupmando")]
        [InlineData("GupmandoBig")]
        [InlineData("Gupcrid")]
        public void SkinSwitchedOffInConfigIsNotAdded(string skinName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The # line sits between the section and its key; Bind skips it because it starts
            // with #.
            File.WriteAllText(ConfigPath, $"[{skinName}]\n# switched off by the user\nEnabled = false\n");
            Run();

            var added = SkinNames("CommandoBody").Concat(SkinNames("CrocoBody"));
            var all = new[] { "CommandoDefault", "Gupmando", "GupmandoBig", "CrocoDefault", "Gupcrid" };
            Assert.Equal(all.Where(name => name != skinName), added);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SkinThatCannotBeAddedIsReportedAndTheOthersStillGoIn(bool withoutCrocoBody)
        {
            // true leaves the catalog with Commando only, so Croco is not found; false empties
            // Croco's skin list, so index 0 holds no default skin to use as a base.
            if (withoutCrocoBody) BodyCatalog.SetBodyPrefabs(new[] { BodyCatalog.FindBodyPrefab("CommandoBody") });
            else SkinController("CrocoBody").skins = [];
            Run();

            Assert.Contains("Failed to add \"Gupcrid\" skin to \"CrocoBody\"", console.ToString());
            if (!withoutCrocoBody) Assert.Contains("Field causing issue: Base Skins", console.ToString());
            Assert.Equal(new[] { "CommandoDefault", "Gupmando", "GupmandoBig" }, SkinNames("CommandoBody"));
        }

        [Fact]
        public void SkinDefAwakeIsSkippedOnlyWhileTheSkinsAreBuilt()
        {
            Run();

            Assert.DoesNotContain("Failed", console.ToString());
            // The expected ArgumentNullException is what Awake's own body throws on a fresh
            // SkinDef, whose baseSkins is null, as SelectMany rejects a null source.
            Assert.Throws<ArgumentNullException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }
    }
}
