/*
 * Tests run the plug-in through Host.Start and read back what it leaves: the skin array on the
 * model's ModelSkinController and in BodyCatalog.skins, the console text its logger writes, and
 * the names Host.SkinName finds. In the stubs, every bundle asset or address loads as a blank
 * object named by the path or key asked for, so checking a name checks what the plug-in asked to
 * load. BodyCatalog, ContentManager.unlockableDefs and the console output are static, so each test
 * sets what it needs through Run or by hand.
 */
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The plug-in is joined as the example joins it (Host), on a body catalog set anew for each test.
public class PluginTests
{
    /// <summary>
    /// The console goes to a new StringWriter before Host.Start, so the returned text holds only
    /// what this call logged. A new ResourceAvailability starts unavailable, so anything handed to
    /// CallWhenAvailable while the plug-in loads waits for MakeAvailable, as in the first test.
    /// Otherwise it would run at once on the availability an earlier test left set.
    /// </summary>
    private static string Run(params GameObject[] bodies)
    {
        var log = new StringWriter();
        Console.SetOut(log);
        BodyCatalog.availability = new ResourceAvailability();
        Host.Start(bodies);
        return log.ToString();
    }

    /// <summary>
    /// Reads the array from the model itself rather than from the catalog, so tests can check that
    /// the two agree.
    /// </summary>
    private static SkinDef[] Skins(GameObject body) =>
        body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins;

    [Fact]
    public void StartPutsTheBundlesMaterialsOnTheGamesShader()
    {
        var body = Host.MakeMercBody();
        Run(body);
        // Index 1 is the appended skin. Index 0 is the default skin that MakeMercBody put there.
        var materials = Skins(body)[1].rendererInfos.Select(info => info.defaultMaterial).ToArray();
        Assert.Equal(new[] { "Assets/SkinResources/SnailchanMod/mat/ModernScissorMaterial02.mat", "Assets/SkinResources/SnailchanMod/mat/SnailMaterial.mat" },
            materials.Select(material => material.name));
        // The stub Addressables names each asset by its key, so this checks the address the shader
        // was loaded from.
        Assert.All(materials, material => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", material.shader.name));
    }

    [Fact]
    public void TheSkinIsAppendedToMercBodyAndTheCatalog()
    {
        var body = Host.MakeMercBody();
        var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        var defaultSkin = Skins(body)[0];
        // A successful run logs nothing: no warning and no error.
        Assert.Empty(Run(body));
        var skins = Skins(body);
        // An array cannot grow, so appending makes a new one. Same shows that the catalog entry
        // was replaced by that very array, not a copy, and does not keep the old one-skin array.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        Assert.Equal(2, skins.Length);
        Assert.Same(defaultSkin, skins[0]);
        var skin = skins[1];
        Assert.Equal("SkinModDef", skin.name);
        Assert.Equal(@"Assets\SkinMods\SnailchanOverMercenary\Icons\SkinModDefIcon.png", skin.icon.name);
        Assert.Equal("RALDEVAN_SKIN_SKINMODDEF_NAME", skin.nameToken);
        Assert.Same(model, skin.rootObject);
        Assert.Equal(new[] { defaultSkin }, skin.baseSkins);
        Assert.Null(skin.unlockableDef);
        // The walk is depth first: the model has no Renderer of its own, then come MercRenderer0
        // to MercRenderer4 in order. So renderers[i] is MercRenderer i, and the skin uses 4 then
        // 3.
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        Assert.Equal(new[] { renderers[4], renderers[3] }, skin.rendererInfos.Select(info => info.renderer));
        Assert.All(skin.rendererInfos, info => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, info.defaultShadowCastingMode));
        Assert.Equal(new[] { renderers[4], renderers[3] }, skin.meshReplacements.Select(replacement => replacement.renderer));
        Assert.Equal(new[] { @"Assets\SkinMods\SnailchanOverMercenary\Meshes\scissors_mesh.mesh", @"Assets\SkinMods\SnailchanOverMercenary\Meshes\snailchan_mesh.mesh" },
            skin.meshReplacements.Select(replacement => replacement.mesh.name));
        // Empty rather than null: these arrays are set but hold nothing.
        Assert.Empty(skin.gameObjectActivations);
        Assert.Empty(skin.minionSkinReplacements);
        Assert.Empty(skin.projectileGhostReplacements);
    }

    [Fact]
    public void TheSkinIsNamedInEachLanguage()
    {
        Run(Host.MakeMercBody());
        // The capitals in "DE" still give the German name.
        Assert.Equal("Schnekchen", Host.SkinName("DE"));
        Assert.Equal("巻き貝ちゃん", Host.SkinName("ja"));
        Assert.Equal("Snail-Chan", Host.SkinName("fr"));
    }

    [Fact]
    public void AMissingPartLogsItsWarningAndAddsNoSkin()
    {
        // The catalog holds only CommandoBody, so the lookup by the name "MercBody" finds nothing.
        Assert.Contains("skin because \"MercBody\" doesn't exist", Run(new GameObject("CommandoBody")));
        Assert.Contains("doesn't have \"ModelLocator\" component", Run(new GameObject("MercBody")));
        var body = new GameObject("MercBody");
        // The model exists but has no ModelSkinController.
        body.AddComponent<ModelLocator>().modelTransform = new GameObject("mdlMerc").transform;
        Assert.Contains("doesn't have \"ModelSkinController\" component", Run(body));
        // The last catalog has one body at index 0. SetBodyPrefabs gave it an empty array, and it
        // stays empty, so no skin was added.
        Assert.Empty(BodyCatalog.skins[0]);
    }

    [Fact]
    public void AFailingFieldIsNamedAndTheSkinsStay()
    {
        // With four renderers there is no renderers[4], which the full case puts first, so the log
        // names Renderer Infos and an IndexOutOfRangeException.
        var body = Host.MakeMercBody(4);
        var skins = Skins(body);
        var log = Run(body);
        Assert.Contains("Field causing issue: Renderer Infos", log);
        Assert.Contains("[Error  :SnailchanOverMercenary] System.IndexOutOfRangeException", log);
        // The failed build left the original one-skin array on the controller and in the catalog.
        Assert.Same(skins, Skins(body));
        Assert.Same(skins, BodyCatalog.skins[0]);
    }

    [Fact]
    public void TheSnailChanUnlockableIsTheSkins()
    {
        var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
        unlockable.cachedName = "Snail-Chan";
        // An unlockable with no cachedName comes first, so the match must go by cachedName and not
        // by position.
        ContentManager.unlockableDefs = new[] { ScriptableObject.CreateInstance<UnlockableDef>(), unlockable };
        var body = Host.MakeMercBody();
        Run(body);
        // Reset before the assert, so a failure still leaves later tests with no unlockables.
        ContentManager.unlockableDefs = Array.Empty<UnlockableDef>();
        Assert.Same(unlockable, Skins(body)[1].unlockableDef);
    }

    [Fact]
    public void SkinDefAwakeIsOffOnlyWhileTheSkinIsBuilt()
    {
        var body = Host.MakeMercBody();
        Run(body);
        Assert.Equal(2, Skins(body).Length);
        // CreateInstance runs Awake, and Awake calls Select on the still null rendererInfos, which
        // throws. So Awake works normally again once the skin has been built.
        Assert.Throws<ArgumentNullException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }
}
