// Does the host's part, as the game and the mod loader would: builds the Mercenary body, hands it to
// the body catalog, loads the plug-in, makes the catalog available and loads a few languages.
using RoR2;
using SnailchanOverMercenary;
using UnityEngine;

public static class Host
{
    // MercBody, whose model carries a ModelSkinController with one default skin and the renderers.
    public static GameObject MakeMercBody(int rendererCount = 5)
    {
        var body = new GameObject("MercBody");
        var model = new GameObject("mdlMerc");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skinMercDefault" } };
        for (int i = 0; i < rendererCount; i++)
        {
            var renderer = new GameObject("MercRenderer" + i);
            renderer.transform.SetParent(model.transform);
            renderer.AddComponent<Renderer>();
        }
        return body;
    }

    public static void Start(params GameObject[] bodies)
    {
        BodyCatalog.SetBodyPrefabs(bodies);
        new GameObject("BepInEx_Manager").AddComponent<SnailchanOverMercenaryPlugin>();
        BodyCatalog.availability.MakeAvailable();
    }

    public static string SkinName(string languageName)
    {
        var language = new Language(languageName);
        language.LoadStrings();
        return language.GetLocalizedStringByToken("RALDEVAN_SKIN_SKINMODDEF_NAME");
    }

    public static void Main()
    {
        var body = MakeMercBody();
        Start(body);
        foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
        {
            Console.WriteLine($"{skin.name}: base skins [{string.Join(", ", (skin.baseSkins ?? []).Select(baseSkin => baseSkin.name))}]");
            foreach (var info in skin.rendererInfos ?? [])
            {
                Console.WriteLine($"  {info.renderer.gameObject.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
            }
            foreach (var replacement in skin.meshReplacements ?? [])
            {
                Console.WriteLine($"  {replacement.renderer.gameObject.name}: mesh {replacement.mesh.name}");
            }
        }
        foreach (var languageName in new[] { "en", "de", "ja", "fr" })
        {
            Console.WriteLine($"{languageName}: {SkinName(languageName)}");
        }
    }
}
