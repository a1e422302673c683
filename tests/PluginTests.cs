/*
 * Checks each setup step of the plug-in through World: the skin's registration on Enforcer2Body
 * with its renderers, meshes and disabled lights, its language name, its shaders, accessory bones
 * with DynamicBone physics, item display overrides, bone proportions and the configured voice
 * volume. Failure paths run the example as its own process with "--without" and a part name, and
 * then match the printed log lines. Tests that switch skins work on fresh copies from World.Copy
 * or World.Wear.
 */
using System.IO;
using System.Linq;
using HoshinoEnforcer;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// One test for each thing the plug-in does, through the plug-in started as the example starts it.
public class PluginTests
{
    /// <summary>
    /// The body renderer is found by its child name; its bones and sharedMesh are what skins and
    /// accessories change.
    /// </summary>
    private static SkinnedMeshRenderer Geo(GameObject model) => model.transform.Find("Enforcer_geo").GetComponent<SkinnedMeshRenderer>();

    [Fact]
    public void Load_creates_the_voice_groups_loads_the_bundle_and_hooks_the_skin()
    {
        Assert.NotNull(World.Hoshino);
        Assert.Equal(11, MwSkinEvents.voiceGroups.Length);
        Assert.NotNull(HoshinoEnforcerPlugin.assetBundle);
        // The true flag counts inactive children too, so all 10 accessory DynamicBone components
        // are counted.
        Assert.Equal(10, World.Wear().GetComponentsInChildren<DynamicBone>(true).Length);
    }

    [Fact]
    public void Skin_added_to_Enforcer2Body()
    {
        var skin = World.Hoshino;
        var parts = skin.skinDefParams;
        Assert.Equal(("DefHoshinoEnforcer", "DefHoshinoEnforcerIcon"), (skin.name, skin.icon.name));
        // World.Hoshino is skins[1]; its only base skin is the prefab's default at index 0.
        Assert.Same(World.Prefab.skins[0], skin.baseSkins.Single());
        // The three lists are read in the same order, so renderer i pairs with material i and mesh
        // i.
        Assert.Equal(new[] { "Enforcer_geo", "Enforcer_Gun_low", "Enforcer_Shield_low" }, parts.rendererInfos.Select(r => r.renderer.name));
        Assert.Equal(new[] { "matHoshinoEnforcerBody", "matHoshinoEnforcerWeapon", "matHoshinoEnforcerShield" }, parts.rendererInfos.Select(r => r.defaultMaterial.name));
        Assert.Equal(new[] { "HoshinoBodyMesh", "HoshinoWeaponMesh", "HoshinoShieldMesh" }, parts.meshReplacements.Select(m => m.mesh.name));
        // Only the deactivations are kept, so FootLights and ShoulderLights must be the two lights
        // turned off.
        Assert.Equal(new[] { "FootLights", "ShoulderLights" }, parts.gameObjectActivations.Where(a => !a.shouldActivate).Select(a => a.gameObject.name));
        var model = World.Wear();
        Assert.False(model.transform.Find("FootLights").gameObject.activeSelf);
        Assert.Equal("HoshinoBodyMesh", Geo(model).sharedMesh.name);
    }

    [Theory]
    [InlineData("Enforcer2Body", "skin because \"Enforcer2Body\" doesn't exist")]
    [InlineData("ModelLocator", "doesn't have \"ModelLocator\" component")]
    [InlineData("ModelSkinController", "doesn't have \"ModelSkinController\" component")]
    [InlineData("FootLights", "Field causing issue: Game Object Activations, element: 0")]
    [InlineData("Enforcer_Shield_low", "Field causing issue: Renderer Infos, element: 2")]
    public void A_body_without_a_part_logs_the_plugins_warning_and_gets_no_skin(string part, string warning)
    {
        var output = World.RunExample("--without", part);
        Assert.Contains("[Warning:HoshinoEnforcer] Failed to add \"DefHoshinoEnforcer\" skin", output);
        // Exactly one printed line must contain the specific warning, and that line must carry the
        // plug-in's warning prefix.
        Assert.Contains("[Warning:HoshinoEnforcer] ", output.Split('\n').Single(line => line.Contains(warning)));
        Assert.Contains("Enforcer2Body has no Hoshino skin.", output);
    }

    [Fact]
    public void Name_reads_Hoshino_after_every_language_load()
    {
        Assert.NotNull(World.Hoshino);
        Assert.Equal("Hoshino", Game.Language.GetString("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME"));
        // Reloading the strings must keep the name, so the override survives a reload.
        Game.Language.LoadStrings();
        Assert.Equal("Hoshino", Game.Language.GetString("JALLANOR_SKIN_DEFHOSHINOENFORCER_NAME"));
    }

    [Fact]
    public void Shaders_are_the_games_HGStandard()
    {
        var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
        // Assert.Same requires the very shader instance the game loads, not a copy with the same
        // name.
        Assert.All(World.Hoshino.skinDefParams.rendererInfos, r => Assert.Same(shader, r.defaultMaterial.shader));
    }

    [Fact]
    public void Accessories_come_with_the_skin_once_and_go_with_another_skin()
    {
        var model = World.Copy(withBody: true);
        var before = Geo(model).bones;
        var skins = model.GetComponent<ModelSkinController>();
        skins.ApplySkin(1);
        // Applying the skin twice must add only 10 bones, not 20.
        skins.ApplySkin(1);
        var bones = Geo(model).bones;
        Assert.Equal(before.Length + 10, bones.Length);
        // Each entry reads "bone parent index", where index is the bone's position in the
        // renderer's new bones array.
        foreach (var expected in new[] { "skirt_all pelvis 23", "bag_02 pelvis 108", "bag_01 pelvis 110", "bag_03 pelvis 111", "bag_04 pelvis 113", "fronthair_Top01_01 head 150", "backhair_01 head 154", "halorod1 head 198", "fronthair head 203", "sidehair head 217" })
        {
            var accessory = bones[int.Parse(expected.Split(' ')[2])];
            Assert.Equal(expected.Split(' ')[0] + " " + expected.Split(' ')[1], accessory.name + " " + accessory.parent.name);
            // Each DynamicBone is rooted at its own accessory bone.
            Assert.Same(accessory, accessory.GetComponent<DynamicBone>().m_Root);
        }
        // Bone 154 is backhair_01; it collides with the shield joint and the spine.
        Assert.Equal(new[] { "shield_M_00_jnt", "spine" }, bones[154].GetComponent<DynamicBone>().m_Colliders.Select(c => c.name));
        Assert.Equal(3, bones[23].GetComponent<DynamicBone>().m_StiffnessDistrib.keys.Length);
        Assert.Equal(3, bones[217].GetComponent<DynamicBone>().m_StiffnessDistrib.keys.Length);

        skins.ApplySkin(0);
        // Assert.Equal compares the arrays element by element, so skin 0 must restore the exact
        // original bones and remove every DynamicBone and collider.
        Assert.Equal(before, Geo(model).bones);
        Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        Assert.Empty(model.GetComponentsInChildren<DynamicBoneCollider>(true));
    }

    [Fact]
    public void Accessories_that_fail_are_logged_and_the_skin_still_applies()
    {
        var model = World.Copy(withBody: true);
        // Five empty bone slots make adding the accessories fail.
        Geo(model).bones = new Transform[5];
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        model.GetComponent<ModelSkinController>().ApplySkin(1);
        // Console output is restored before asserting, so a failed assertion does not leave it
        // redirected.
        System.Console.SetOut(console);
        Assert.Contains("[Warning:HoshinoEnforcer] Failed to add the accessories of \"DefHoshinoEnforcer\"", log.ToString());
        Assert.Equal("HoshinoBodyMesh", Geo(model).sharedMesh.name);
    }

    [Fact]
    public void Item_displays_follow_the_skins_own_rules()
    {
        // Renders each rule as "prefab on child" or, for LimbMask rules, "hides limb"; .Value
        // expects the skin to have an override for the item.
        string Rules(int item) => string.Join(", ", SkinIDRS.GetGroupOverride(World.Hoshino, Addressables.LoadAssetAsync<ItemDef>(Game.ItemPaths[item]).WaitForCompletion()).Value.rules
            .Select(r => r.ruleType == ItemDisplayRuleType.LimbMask ? $"hides {r.limbMask}" : $"{Path.GetFileName(r.followerPrefab.name)} on {r.childName}"));
        Assert.Equal("DisplayGlasses.prefab on Head", Rules(0));
        Assert.Equal("DisplayGlassesVoid.prefab on Head", Rules(1));
        Assert.Equal("DisplayHoof.prefab on CalfR, hides RightLeg", Rules(2));
        Assert.Equal("DisplaySunHead.prefab on Head, DisplaySunHeadNeck.prefab on Chest, hides LeftArm", Rules(3));
    }

    [Fact]
    public void Proportions_in_a_run_and_in_the_lobby()
    {
        var model = World.Wear();
        var root = model.transform.Find("Armature/ROOT");
        // Vector3.ToString prints two decimals: in a run, ROOT is scaled to 0.75 and lowered by
        // 0.2.
        Assert.Equal("(0.75, 0.75, 0.75) (0.00, -0.20, 0.00)", $"{root.localScale} {root.localPosition}");
        Assert.Equal("(0.74, 0.74, 0.74)", root.Find("base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR").localScale.ToString());
        Assert.Equal("(0.00, 0.07, 0.00)", root.Find("base/pelvis/thighL").localPosition.ToString());
        var lobbyRoot = World.Wear(withBody: false).transform.Find("Armature/ROOT");
        // The lobby model keeps the 0.75 scale but gets no offset.
        Assert.Equal("(0.75, 0.75, 0.75) (0.00, 0.00, 0.00)", $"{lobbyRoot.localScale} {lobbyRoot.localPosition}");

        model.GetComponent<ModelSkinController>().ApplySkin(0);
        // Switching to skin 0 restores unit scale and zero offsets and leaves no expression or
        // voice controllers on the body.
        Assert.Equal("(1.00, 1.00, 1.00) (0.00, 0.00, 0.00)", $"{root.localScale} {root.localPosition}");
        Assert.Equal("(0.00, 0.00, 0.00)", root.Find("base/pelvis/thighL").localPosition.ToString());
        var body = World.BodyOf(model).gameObject;
        Assert.Null(body.GetComponent<MwSkinAdditions.ExpressionController>());
        Assert.Null(body.GetComponent<MwSkinAdditions.VoiceController>());
    }

    [Fact]
    public void Options_volume_reaches_the_sound_engine()
    {
        var config = Path.Combine(System.AppContext.BaseDirectory, "BepInEx", "config", "com.Jallanor.HoshinoEnforcer.cfg");
        // Deleting the config makes the example write its default value.
        File.Delete(config);
        try
        {
            // Removing Enforcer2Body means no skin is added, yet the volume is still printed, so
            // the setting reaches the sound engine on its own.
            Assert.Contains("[Sound] Volume_HoshinoEnforcer_Voice = 100", World.RunExample("--without", "Enforcer2Body"));
            Assert.Contains("Volume = 100", File.ReadAllText(config));
            File.WriteAllText(config, File.ReadAllText(config).Replace("Volume = 100", "Volume = 40"));
            Assert.Contains("[Sound] Volume_HoshinoEnforcer_Voice = 40", World.RunExample("--without", "Enforcer2Body"));
        }
        finally
        {
            // The config is deleted again so later runs start from the default.
            File.Delete(config);
        }
    }
}
