// Stand-in for the game (namespace RoR2): skins and their application, models, the body catalog, the language,
// items and display rules, bodies and health, and the game's global events, each a field the host raises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;

        public IEnumerator ApplyAsync(GameObject modelObject, List<AssetReferenceT<Material>> localMaterialOverrides, List<AssetReferenceT<Mesh>> localMeshOverrides, int loadOutMask = -1) =>
            (IEnumerator)Hook.Run(typeof(SkinDef).GetMethod(nameof(ApplyAsync)), a =>
            {
                ((SkinDef)a[0]).Apply((GameObject)a[1]);
                return new object[0].GetEnumerator();
            }, this, modelObject, localMaterialOverrides, localMeshOverrides, loadOutMask);

        // The game's own application: base skins first, then this skin's parts, found on model by their path under rootObject.
        private void Apply(GameObject model)
        {
            foreach (var baseSkin in baseSkins) baseSkin.Apply(model);
            foreach (var info in skinDefParams.rendererInfos)
            {
                var renderer = Find(info.renderer, model);
                renderer.sharedMaterial = info.defaultMaterial;
                renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
            foreach (var replacement in skinDefParams.meshReplacements) ((SkinnedMeshRenderer)Find(replacement.renderer, model)).sharedMesh = replacement.mesh;
            foreach (var activation in skinDefParams.gameObjectActivations) Find(activation.gameObject.transform, model).gameObject.SetActive(activation.shouldActivate);
        }

        private T Find<T>(T part, GameObject model) where T : Component
        {
            var path = new List<string>();
            for (var t = part.transform; t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            return model.transform.Find(string.Join("/", path)).GetComponent<T>();
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public CharacterModel.LightInfo[] lightReplacements = new CharacterModel.LightInfo[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public bool spawnPrefabOnModelObject;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }
        public struct ProjectileGhostReplacement { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public struct LightInfo
        {
            public Light light;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            var routine = skins[skinIndex].ApplyAsync(gameObject, new List<AssetReferenceT<Material>>(), new List<AssetReferenceT<Mesh>>());
            while (routine.MoveNext()) { }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ResourceAvailability
    {
        private Action onAvailable;
        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b.name == bodyName);

        // Stand-in only: the host registers its bodies before it makes the catalog available.
        public static void RegisterBody(GameObject bodyPrefab) => bodyPrefabs.Add(bodyPrefab);
    }

    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The game's own load fills the table afresh; here it starts empty.
        public void LoadStrings() => Hook.Run(typeof(Language).GetMethod(nameof(LoadStrings)), a =>
        {
            ((Language)a[0]).strings.Clear();
            return null;
        }, this);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;
        public string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public static Action onLoadFinished;
    }

    public class UnlockableDef : ScriptableObject { }
    public class ItemDef : ScriptableObject { }
    public enum ItemIndex { None = -1 }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Flags]
    public enum LimbFlags { None = 0, LeftArm = 1, RightArm = 2, LeftLeg = 4, RightLeg = 8 }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
        public LimbFlags limbMask;
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class CharacterBody : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool outOfCombat = true;

        // Stand-in events for a skill used (with its slot), a jump and leaving the drop pod.
        public static Action<CharacterBody, SkillSlot> onSkillActivatedGlobal;
        public static Action<CharacterBody> onJumpGlobal, onLeavePodGlobal;
    }

    public class HealthComponent : MonoBehaviour
    {
        public static Action<HealthComponent, float> onCharacterHealServer;
        public CharacterBody body;
        public float fullCombinedHealth, combinedHealth;
        public float combinedHealthFraction => combinedHealth / fullCombinedHealth;
        public bool alive => combinedHealth > 0f;
    }

    public class DamageReport
    {
        public CharacterBody victimBody;
        public float damageDealt;
    }

    public static class GlobalEventManager
    {
        public static Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        public static Action<CharacterBody> onCharacterLevelUp;
    }

    public class Interactor : MonoBehaviour { }

    public class Inventory : MonoBehaviour
    {
        public static Action<Inventory, ItemIndex, int> onServerItemGiven;
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public static Action<EquipmentSlot> onServerEquipmentActivated;
    }

    public static class ShrineChanceBehavior
    {
        // (failed, purchaser)
        public static Action<bool, Interactor> onShrineChancePurchaseGlobal;
    }

    public static class TeleporterInteraction
    {
        public static Action onTeleporterBeginChargingGlobal, onTeleporterChargedGlobal;
    }

    public static class BossGroup
    {
        public static Action onBossGroupDefeatedServer;
    }

    public static class HoldoutZoneController
    {
        public static Action onHoldoutZoneChargedGlobal;
    }

    // Mithrix's encounter.
    public static class BrotherEncounter
    {
        public static Action onEncounterFinishedGlobal;
    }

    public static class SceneExitController
    {
        public static Action onBeginExit;
    }
}
