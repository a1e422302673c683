// Starts the plug-in as BepInEx does and plays the game's part: Enforcer2Body, the lobby, a run and its events.
// Usage: dotnet run --project example [--without NAME]...  (NAME: Enforcer2Body, ModelLocator, ModelSkinController or a renderer)
using System;
using System.Linq;
using HoshinoEnforcer;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Paths = RoR2BepInExPack.GameAssetPathsBetter;

/// <summary>
/// Holds the one Enforcer2Body that Start builds and the Language that Start loads; Model(Body) and
/// Copy read Body, so Start has to run before either of them.
/// </summary>
public static class Game
{
    /// <summary>
    /// Parts whose names end in "Lights" become a MeshRenderer with a Light and an activation entry
    /// in the default skin; the others become SkinnedMeshRenderers with a mesh replacement. Naming
    /// a part after --without leaves it out of both the model and the skin.
    /// </summary>
    public static readonly string[] Renderers = { "Enforcer_geo", "Enforcer_Gun_low", "Enforcer_Shield_low", "FootLights", "ShoulderLights" };
    /// <summary>
    /// Addressables keys of the items whose display rule overrides Main prints for the Hoshino
    /// skin.
    /// </summary>
    public static readonly string[] ItemPaths = { Paths.RoR2_Base_CritGlasses.CritGlasses_asset, Paths.RoR2_DLC1_CritGlassesVoid.CritGlassesVoid_asset, Paths.RoR2_Base_Hoof.Hoof_asset, Paths.RoR2_DLC1_LunarSun.LunarSun_asset };
    private const string Chest = "Armature/ROOT/base/stomach/spine/chest/";
    private const string HandL = Chest + "clavicleL/upper_armL/lower_armL/handL/";
    private const string HandR = Chest + "clavicleR/upper_armR/lower_armR/handR/";
    /// <summary>
    /// BuildModel splits each path on '/' and creates only the missing links, so paths with a
    /// shared prefix share one chain: HandL + "thumb_L" and HandL + "mid_L" hang under a single
    /// handL.
    /// </summary>
    private static readonly string[] BonePaths =
    {
        Chest + "head", Chest + "clavicleL/upper_armL/lower_armL/shield_M_00_jnt", "Armature/ROOT/base/pelvis/thighL", "Armature/ROOT/base/pelvis/thighR",
        HandL + "thumb_L", HandL + "point_L1", HandL + "mid_L", HandL + "fingerL3/fingerL3_1", HandL + "fingerL4/fingerL4_1",
        HandR + "thumbR", HandR + "fingerR1", HandR + "fingerR2", HandR + "fingerR3/fingerR3_1", HandR + "fingerR4/fingerR4_1",
    };

    public static GameObject Body;
    public static Language Language;

    // Loads the plug-in as BepInEx does and lets the game load around it.
    public static void Start(string[] without)
    {
        // The body is built before the plug-in is created but registered in BodyCatalog only after
        // it; with --without Enforcer2Body it is built and never registered. Strings load before
        // onLoadFinished is raised, which is the last step.
        Body = BuildBody(without);
        LoadPlugin();
        if (!without.Contains("Enforcer2Body")) BodyCatalog.RegisterBody(Body);
        BodyCatalog.availability.MakeAvailable();
        Language = new Language();
        Language.LoadStrings();
        // When no handler has subscribed, the event is null and ?.Invoke skips it.
        RoR2Application.onLoadFinished?.Invoke();
    }

    private static void LoadPlugin()
    {
        // The component goes on a new object, then Frame.Run is given 0.02 seconds before Start
        // continues.
        new GameObject("BepInEx_Manager").AddComponent<HoshinoEnforcerPlugin>();
        Frame.Run(0.02f);
    }

    /// <summary>
    /// The body gets 400 of 400 health, plus an Interactor, an Inventory and an EquipmentSlot,
    /// because Main passes these to the events it raises.
    /// </summary>
    public static GameObject BuildBody(string[] without)
    {
        var body = new GameObject("Enforcer2Body");
        var characterBody = body.AddComponent<CharacterBody>();
        // Health and body reference each other; Main reaches the health component through
        // body.healthComponent.
        var health = characterBody.healthComponent = body.AddComponent<HealthComponent>();
        health.body = characterBody;
        health.fullCombinedHealth = health.combinedHealth = 400f;
        body.AddComponent<Interactor>();
        body.AddComponent<Inventory>();
        body.AddComponent<EquipmentSlot>();
        var model = BuildModel(without, characterBody);
        // Without ModelLocator, Model(body) returns null, so Main's skins lookup gives null; null
        // != 2 holds, and Main prints that the body has no Hoshino skin.
        if (!without.Contains("ModelLocator")) body.AddComponent<ModelLocator>().modelTransform = model.transform;
        return body;
    }

    // The model with its armature, renderers and default skin; without a body it stands alone, as the lobby's display model does.
    public static GameObject BuildModel(string[] without, CharacterBody body = null)
    {
        var model = new GameObject("mdlEnforcer");
        model.AddComponent<CharacterModel>().body = body;
        // Besides the named bones, 200 bones named bone_0 to bone_199 go directly under ROOT. The
        // named paths make 33 links, Armature and ROOT included, so the GetComponentsInChildren
        // call below returns 233 transforms, since it counts Armature itself.
        foreach (var path in BonePaths.Concat(Enumerable.Range(0, 200).Select(i => $"Armature/ROOT/bone_{i}")))
        {
            var parent = model.transform;
            // Transform.Find returns null for a missing child, so ?? creates that child under the
            // current parent; each step then descends one link.
            foreach (var name in path.Split('/')) parent = parent.Find(name) ?? new GameObject(name) { transform = { parent = parent } }.transform;
        }
        // Taken before any renderer part is made; the parts hang under the model rather than under
        // Armature, so they are never counted as bones.
        var bones = model.transform.Find("Armature").gameObject.GetComponentsInChildren<Transform>(true);
        var defaultParams = ScriptableObject.CreateInstance<SkinDefParams>();
        foreach (var name in Renderers.Except(without))
        {
            var part = new GameObject(name) { transform = { parent = model.transform } };
            var lights = name.EndsWith("Lights");
            var renderer = lights ? (Renderer)part.AddComponent<MeshRenderer>() : part.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMaterial = new Material { name = "mat" + name };
            defaultParams.rendererInfos = defaultParams.rendererInfos.Append(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial }).ToArray();
            if (renderer is SkinnedMeshRenderer skinned)
            {
                // ToArray gives each skinned renderer its own copy, so changing one renderer's
                // bones leaves the other's unchanged.
                skinned.bones = bones.ToArray();
                skinned.sharedMesh = new Mesh { name = name + "Mesh" };
                defaultParams.meshReplacements = defaultParams.meshReplacements.Append(new SkinDefParams.MeshReplacement { renderer = renderer, mesh = skinned.sharedMesh }).ToArray();
            }
            else
            {
                part.AddComponent<Light>();
                // Light parts are listed as active in the default skin; Main's renderer listing
                // shows each part as on or off.
                defaultParams.gameObjectActivations = defaultParams.gameObjectActivations.Append(new SkinDefParams.GameObjectActivation { gameObject = part, shouldActivate = true }).ToArray();
            }
        }
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinEnforcerDefault";
        defaultSkin.rootObject = model;
        defaultSkin.skinDefParams = defaultParams;
        // Without ModelSkinController, Main's lookup gives null skins, and Main stops after
        // printing that there is no Hoshino skin, before Copy would need Body's controller.
        if (!without.Contains("ModelSkinController")) model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        return model;
    }

    /// <summary>
    /// Gives null when the body has no ModelLocator; the locator's modelTransform must be set, as
    /// BuildBody does.
    /// </summary>
    public static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>()?.modelTransform.gameObject;

    // Another copy of Enforcer2Body's model, with its skins: a body of its own in a run, or the lobby's display model.
    public static GameObject Copy(bool withBody)
    {
        // The copy is built with nothing left out and then shares the very skins array of Body's
        // controller, so it offers whatever skins that controller holds at the time of the call.
        var model = withBody ? Model(BuildBody(new string[0])) : BuildModel(new string[0]);
        model.GetComponent<ModelSkinController>().skins = Model(Body).GetComponent<ModelSkinController>().skins;
        return model;
    }

    public static float Weight(GameObject model, string shape)
    {
        var renderer = model.transform.Find("Enforcer_geo").GetComponent<SkinnedMeshRenderer>();
        // GetBlendShapeIndex finds the named shape on Enforcer_geo's mesh; Faces passes only names
        // taken from that same mesh.
        return renderer.GetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex(shape));
    }

    public static string Faces(GameObject model)
    {
        var mesh = model.transform.Find("Enforcer_geo").GetComponent<SkinnedMeshRenderer>().sharedMesh;
        // Lists every shape whose weight is at least 0.5 as name=weight, rounded to a whole
        // number: a weight of 37.6 prints as 38, and one of 0.4 is left out. An empty result means
        // neutral.
        return string.Join(" ", mesh.blendShapeNames.Where(s => Weight(model, s) >= 0.5f).Select(s => $"{s}={Weight(model, s):0}"));
    }
}

/// <summary>
/// Main stops early when the skin is missing. Otherwise it applies skin 1 to a lobby copy, then to
/// Body's model, raises each event on that model, and ends on skin 0.
/// </summary>
public static class Program
{
    /// <summary>
    /// Shared by every Frames call, so a face line prints only when the faces differ from the
    /// previous check, even across events and between the display model and the run model.
    /// </summary>
    private static string lastFaces = "";

    public static void Main(string[] args)
    {
        // Keeps each argument that directly follows "--without": "--without ModelLocator --without
        // FootLights" gives ModelLocator and FootLights, while a trailing "--without" adds
        // nothing.
        var without = args.Where((_, i) => i > 0 && args[i - 1] == "--without").ToArray();
        Game.Start(without);
        Console.WriteLine($"Name of JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME: {Game.Language.GetString("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME")}");
        var skins = Game.Model(Game.Body)?.GetComponent<ModelSkinController>()?.skins;
        // skins is null when the model or its controller is missing; any count other than exactly
        // two also stops here, and skins[1] is then taken as the Hoshino skin.
        if (skins?.Length != 2)
        {
            Console.WriteLine("Enforcer2Body has no Hoshino skin.");
            return;
        }
        var skin = skins[1];
        Console.WriteLine($"Skins: {string.Join(", ", skins.Select(s => s.name))}; icon {skin.icon}, base skin {skin.baseSkins[0]}");

        Console.WriteLine("-- The lobby: the skin is selected on the display model");
        // Built with no body, so CharacterModel.body is null, as it is for the lobby's display
        // model.
        var display = Game.Copy(withBody: false);
        display.GetComponent<ModelSkinController>().ApplySkin(1);
        PrintRoot(display);
        display.GetComponent<ModelSkinController>().ApplySkin(1);
        Console.WriteLine("Selected again at once (no line while the last one plays)");
        // Runs three seconds in 0.1 s steps and prints each change of face.
        Frames(display, 3f);

        Console.WriteLine("-- A run: Enforcer2Body wears the skin");
        var model = Game.Model(Game.Body);
        model.GetComponent<ModelSkinController>().ApplySkin(1);
        // Passing true includes inactive parts, so a part that the skin switches off still
        // appears, shown as off.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Console.WriteLine($"{renderer.name}: {renderer.sharedMaterial} ({renderer.sharedMaterial.shader}), mesh {(renderer as SkinnedMeshRenderer)?.sharedMesh}, {(renderer.gameObject.activeSelf ? "on" : "off")}");
        }
        PrintAccessories(model);
        PrintRoot(model);
        foreach (var path in Game.ItemPaths)
        {
            // The stub Addressables returns one cached object per key, so this ItemDef is the same
            // object that any earlier load of the same key returned.
            var rules = SkinIDRS.GetGroupOverride(skin, Addressables.LoadAssetAsync<ItemDef>(path).WaitForCompletion()).Value.rules;
            // LimbMask rules print the limbs they hide; every other rule prints its follower
            // prefab and the child it goes on.
            Console.WriteLine($"{path}: {string.Join(", ", rules.Select(r => r.ruleType == ItemDisplayRuleType.LimbMask ? $"hides {r.limbMask}" : $"{r.followerPrefab} on {r.childName}"))}");
        }
        Frames(model, 1f);

        var body = Game.Body.GetComponent<CharacterBody>();
        var health = body.healthComponent;
        Event(model, "In combat", () => body.outOfCombat = false);
        Event(model, "A hit", () => GlobalEventManager.onServerDamageDealt(new DamageReport { victimBody = body, damageDealt = 50f }));
        Event(model, "A heavy heal of 200", () => HealthComponent.onCharacterHealServer(health, 200f));
        // Each Event ends with Frame.Run(60f), so this heal of 199 comes 60 seconds after the heal
        // of 200 above.
        Event(model, "A light heal of 199, 60 s later", () => HealthComponent.onCharacterHealServer(health, 199f));
        // Five failures in a row, each more than 60 seconds apart, followed by one success.
        for (var i = 1; i <= 5; i++) Event(model, $"Chance shrine failure {i}", () => ShrineChanceBehavior.onShrineChancePurchaseGlobal(true, Game.Body.GetComponent<Interactor>()));
        Event(model, "Chance shrine success", () => ShrineChanceBehavior.onShrineChancePurchaseGlobal(false, Game.Body.GetComponent<Interactor>()));
        Event(model, "Level up", () => GlobalEventManager.onCharacterLevelUp(body));
        Event(model, "An item", () => Inventory.onServerItemGiven(Game.Body.GetComponent<Inventory>(), ItemIndex.None, 1));
        Event(model, "Equipment", () => EquipmentSlot.onServerEquipmentActivated(Game.Body.GetComponent<EquipmentSlot>()));
        foreach (var slot in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }) Event(model, $"Skill {slot}", () => CharacterBody.onSkillActivatedGlobal(body, slot));
        Event(model, "A jump", () => CharacterBody.onJumpGlobal(body));
        Event(model, "Leaving the drop pod", () => CharacterBody.onLeavePodGlobal(body));
        Event(model, "Teleporter started", () => TeleporterInteraction.onTeleporterBeginChargingGlobal());
        Event(model, "Boss group defeated", () => BossGroup.onBossGroupDefeatedServer());
        Event(model, "Teleporter charged", () => TeleporterInteraction.onTeleporterChargedGlobal());
        Event(model, "Holdout zone charged", () => HoldoutZoneController.onHoldoutZoneChargedGlobal());
        Event(model, "Mithrix defeated", () => BrotherEncounter.onEncounterFinishedGlobal());
        Event(model, "Scene exit", () => SceneExitController.onBeginExit());
        Event(model, "Out of combat", () => body.outOfCombat = true);
        // Switches back to in combat after the previous event, and drops health to 80 of the 400
        // set in BuildBody, which is a fifth.
        Event(model, "Low health, in combat", () => { body.outOfCombat = false; health.combinedHealth = 80f; });
        // Health goes to 0 before the death event is raised, so any handler that reads the health
        // component sees 0.
        Event(model, "Death", () => { health.combinedHealth = 0f; GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = body }); });

        Console.WriteLine("-- The default skin again");
        // Switching back lets the prints below show whether the Hoshino skin's accessories and its
        // changes to ROOT were undone.
        model.GetComponent<ModelSkinController>().ApplySkin(0);
        PrintAccessories(model);
        PrintRoot(model);
    }

    /// <summary>
    /// Raises the event and watches faces for about 2 s in 0.1 s steps. It then jumps 60 s in one
    /// Frame.Run with no face check, and takes one more 0.1 s step so that a face that ended during
    /// the jump prints once as a change.
    /// </summary>
    private static void Event(GameObject model, string name, Action raise)
    {
        Console.WriteLine($"-- {name}");
        raise();
        Frames(model, 2f);
        Frame.Run(60f);
        Frames(model, 0.1f);
    }

    private static void Frames(GameObject model, float seconds)
    {
        // t grows by 0.1f from 0 while it is below seconds: 0.1 gives exactly one step and 3 gives
        // about 30, since sums of 0.1f can make the count one off.
        for (var t = 0f; t < seconds; t += 0.1f)
        {
            Frame.Run(0.1f);
            var faces = Game.Faces(model);
            // Prints neutral when no shape reaches 0.5; Time.time is shown to one decimal.
            if (faces != lastFaces) Console.WriteLine($"[{Time.time:0.0} s] face: {(faces == "" ? "neutral" : faces)}");
            lastFaces = faces;
        }
    }

    private static void PrintAccessories(GameObject model)
    {
        // Enforcer_geo's bones, the array into which accessory transforms may be inserted.
        var bones = model.transform.Find("Enforcer_geo").GetComponent<SkinnedMeshRenderer>().bones;
        var accessories = model.GetComponentsInChildren<DynamicBone>(true);
        Console.WriteLine($"Accessories: {accessories.Length}, Enforcer_geo bones: {bones.Length}");
        foreach (var accessory in accessories)
        {
            // Array.IndexOf gives -1 when the accessory's object is not among Enforcer_geo's
            // bones, as when its transforms were not inserted. DynamicSkinManager puts the
            // colliders on model bones, so their names are bone names.
            Console.WriteLine($"  {accessory.name} under {accessory.transform.parent.name}, bone {Array.IndexOf(bones, accessory.transform)}, DynamicBone root {accessory.m_Root}, colliders: {string.Join(", ", accessory.m_Colliders.Select(c => c.name))}");
        }
    }

    private static void PrintRoot(GameObject model)
    {
        var root = model.transform.Find("Armature/ROOT");
        // Comparing these before and after each ApplySkin shows whether the skin moved or rescaled
        // ROOT, and whether skin 0 put it back.
        Console.WriteLine($"ROOT: scale {root.localScale}, place {root.localPosition}");
    }
}
