// Replacement for the MwSkinAdditions mod library, which no registry here serves, written from its callers in
// src/MwSkinEvents.cs: game events for the bodies wearing a skin, bone proportions, blend shape faces and voice lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace MwSkinAdditions
{
    public static class MwUtils
    {
        internal static readonly System.Random random = new System.Random();
        public static object RandomChoice(IList items) => items[random.Next(items.Count)];
        internal static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    }

    // Where a model is shown: BODY is a body in a run, ADDENT a model added on its own outside a run (the lobby).
    [Flags]
    public enum TransformContexts { BODY = 1, ADDENT = 2 }

    public class BoneTransformation
    {
        public string armaturePath, relativeBonePath;
        public Vector3 localScale, position;
        public TransformContexts contexts;

        public BoneTransformation(string armaturePath, Vector3 localScale, Vector3 position, TransformContexts contexts = (TransformContexts)~0, string relativeBonePath = null)
        {
            this.armaturePath = armaturePath;
            this.localScale = localScale;
            this.position = position;
            this.contexts = contexts;
            this.relativeBonePath = relativeBonePath;
        }
    }

    public class BlendShapeAnimation
    {
        public string meshName, blendShapeName;
        public int slot, priority;
        public float fadeIn, hold, fadeOut;
        public bool blockBlinking;

        public BlendShapeAnimation(string meshName, string blendShapeName, int slot, int priority, float fadeIn, float hold, float fadeOut, bool blockBlinking)
        {
            this.meshName = meshName;
            this.blendShapeName = blendShapeName;
            this.slot = slot;
            this.priority = priority;
            this.fadeIn = fadeIn;
            this.hold = hold;
            this.fadeOut = fadeOut;
            this.blockBlinking = blockBlinking;
        }
    }

    public class BlinkBlendShapeAnimation : BlendShapeAnimation
    {
        public BlinkBlendShapeAnimation(string meshName, string blendShapeName, int slot, int priority, float fadeIn, float hold, float fadeOut, bool blockBlinking)
            : base(meshName, blendShapeName, slot, priority, fadeIn, hold, fadeOut, blockBlinking) { }
    }

    public class IdleAnimation
    {
        public BlendShapeAnimation[] animations;
        public Func<ExpressionController, bool> condition;
        public bool cancelOnConditionFalse;

        public IdleAnimation(BlendShapeAnimation[] animations, Func<ExpressionController, bool> condition, bool cancelOnConditionFalse)
        {
            this.animations = animations;
            this.condition = condition;
            this.cancelOnConditionFalse = cancelOnConditionFalse;
        }
    }

    public class VoiceInfo
    {
        public string soundString;
        public float approxDuration;
        public VoiceInfo(string soundString, float approxDuration) { this.soundString = soundString; this.approxDuration = approxDuration; }
    }

    public class VoiceArray
    {
        public VoiceInfo[] voiceLines;
        public VoiceArray(params VoiceInfo[] voiceLines) { this.voiceLines = voiceLines; }
    }

    public class VoiceGroup
    {
        public VoiceArray[] arrays;
        public float minWait, maxWait;
        public VoiceGroup(VoiceArray[] arrays, float minWait, float maxWait) { this.arrays = arrays; this.minWait = minWait; this.maxWait = maxWait; }

        // After minWait the chance rises evenly until maxWait, from where it always passes.
        internal bool Ready(float elapsed) => elapsed >= maxWait || elapsed >= minWait && MwUtils.random.NextDouble() < (elapsed - minWait) / (maxWait - minWait);
    }

    public class EventSubOptions
    {
        public BoneTransformation[] boneTransformations;
        public bool useAnimations;
        public IdleAnimation[] conditionalIdleAnimations;
        public BlendShapeAnimation[] blinkAnimations;
        public VoiceGroup[] voiceGroups;
    }

    public class TransformController : MonoBehaviour
    {
        private static readonly ManualLogSource log = new ManualLogSource("MwSkinAdditions");
        private readonly Dictionary<Transform, (Vector3 position, Vector3 scale)> original = new Dictionary<Transform, (Vector3, Vector3)>();

        internal void Apply(GameObject model, BoneTransformation[] transformations, TransformContexts context)
        {
            foreach (var transformation in transformations.Where(t => (t.contexts & context) != 0))
            {
                var bone = model.transform.Find(transformation.armaturePath);
                if (!bone)
                {
                    log.LogWarning($"No bone at \"{transformation.armaturePath}\" under {model.name}");
                    continue;
                }
                if (!original.ContainsKey(bone)) original[bone] = (bone.localPosition, bone.localScale);
                var from = transformation.relativeBonePath == null ? original[bone].position : model.transform.Find(transformation.relativeBonePath).localPosition;
                bone.localScale = transformation.localScale;
                bone.localPosition = from + transformation.position;
            }
        }

        internal void Restore()
        {
            foreach (var bone in original) (bone.Key.localPosition, bone.Key.localScale) = bone.Value;
        }
    }

    public class ExpressionController : MonoBehaviour
    {
        private class Playing
        {
            public BlendShapeAnimation animation;
            public float start, outStart, fadeFrom = 100f;
        }

        private readonly Dictionary<int, Playing> slots = new Dictionary<int, Playing>();
        private float nextBlink;
        internal GameObject model;
        internal IdleAnimation[] idleAnimations;
        internal BlendShapeAnimation[] blinkAnimations;
        public CharacterBody characterBody;

        // A slot plays one animation; only a higher priority takes it while it is busy.
        public bool TryPlayAnimation(BlendShapeAnimation animation)
        {
            if (slots.TryGetValue(animation.slot, out var playing))
            {
                if (playing.animation.priority >= animation.priority) return false;
                SetWeight(playing.animation, 0f);
            }
            slots[animation.slot] = new Playing { animation = animation, start = Time.time, outStart = Time.time + animation.fadeIn + animation.hold };
            return true;
        }

        private void Update()
        {
            foreach (var idle in idleAnimations)
            {
                if (idle.condition(this))
                {
                    foreach (var animation in idle.animations) TryPlayAnimation(animation);
                }
                else if (idle.cancelOnConditionFalse)
                {
                    foreach (var playing in slots.Values.Where(p => idle.animations.Contains(p.animation) && p.outStart > Time.time))
                    {
                        playing.fadeFrom = Weight(playing);
                        playing.outStart = Time.time;
                    }
                }
            }
            if (Time.time >= nextBlink)
            {
                nextBlink = Time.time + MwUtils.Range(3f, 8f);
                var dead = characterBody && !characterBody.healthComponent.alive;
                if (!dead && !slots.Values.Any(p => p.animation.blockBlinking))
                {
                    foreach (var animation in blinkAnimations) TryPlayAnimation(animation);
                }
            }
            foreach (var slot in slots.ToArray())
            {
                SetWeight(slot.Value.animation, Weight(slot.Value));
                if (Time.time >= slot.Value.outStart + slot.Value.animation.fadeOut) slots.Remove(slot.Key);
            }
        }

        private static float Weight(Playing playing)
        {
            var animation = playing.animation;
            if (Time.time >= playing.outStart) return Time.time < playing.outStart + animation.fadeOut ? Math.Max(0f, playing.fadeFrom * (1f - (Time.time - playing.outStart) / animation.fadeOut)) : 0f;
            return animation.fadeIn > 0f ? Math.Min(100f, 100f * (Time.time - playing.start) / animation.fadeIn) : 100f;
        }

        private void SetWeight(BlendShapeAnimation animation, float weight)
        {
            var renderer = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == animation.meshName);
            var index = renderer?.sharedMesh?.GetBlendShapeIndex(animation.blendShapeName) ?? -1;
            if (index >= 0) renderer.SetBlendShapeWeight(index, weight);
        }
    }

    public class VoiceController : MonoBehaviour
    {
        private readonly Dictionary<VoiceGroup, float> lastPlayed = new Dictionary<VoiceGroup, float>();
        private readonly Dictionary<VoiceArray, VoiceInfo> previous = new Dictionary<VoiceArray, VoiceInfo>();
        private float busyUntil = float.NegativeInfinity;
        internal VoiceGroup[] groups;

        public bool TryPlayRandomSoundServer(VoiceArray array, GameObject source, float globalProbability = 1f) => TryPlay(array, source, globalProbability, false);

        // Never picks the line this controller last played from the array again.
        public bool TryPlayRandomUniqueSoundServer(VoiceArray array, GameObject source, float globalProbability = 1f) => TryPlay(array, source, globalProbability, true);

        public static void PlaySound(VoiceInfo line, GameObject source) => AkSoundEngine.PostEvent(line.soundString, source);

        private bool TryPlay(VoiceArray array, GameObject source, float probability, bool unique)
        {
            if (MwUtils.random.NextDouble() >= probability) return false;
            var group = groups.FirstOrDefault(g => g.arrays.Contains(array));
            if (group != null && lastPlayed.TryGetValue(group, out var played) && !group.Ready(Time.time - played)) return false;
            if (Time.time < busyUntil) return false;
            previous.TryGetValue(array, out var last);
            var lines = unique && array.voiceLines.Length > 1 ? array.voiceLines.Where(l => l != last).ToArray() : array.voiceLines;
            var line = previous[array] = (VoiceInfo)MwUtils.RandomChoice(lines);
            if (group != null) lastPlayed[group] = Time.time;
            busyUntil = Time.time + line.approxDuration + 0.5f;
            PlaySound(line, source);
            return true;
        }
    }

    // Marks the object that wears a skin: the body in a run, or the model itself outside one.
    internal class SkinWearer : MonoBehaviour
    {
        internal EventSub sub;
        internal CharacterBody body;

        private void Update()
        {
            if (body && body.outOfCombat) sub.Idle?.Invoke(gameObject);
        }

        internal void Remove()
        {
            if (TryGetComponent<TransformController>(out var transforms)) transforms.Restore();
            foreach (var component in new Component[] { transforms, GetComponent<ExpressionController>(), GetComponent<VoiceController>(), this }) Destroy(component);
        }
    }

    public class EventSub
    {
        private static readonly List<EventSub> subs = new List<EventSub>();
        private static readonly List<SkinWearer> wearers = new List<SkinWearer>();
        private readonly SkinDef skinDef;
        private readonly EventSubOptions options;
        public Action<GameObject, DamageReport> TakeDamage;
        public Action<GameObject, float> Heal;
        public Action<GameObject, ItemIndex> GetItem;
        public Action<GameObject> Death, LevelUp, ShrineSuccess, ShrineFailure, UseEquipment, UsePrimary, UseSecondary, UseUtility, UseSpecial, Jump, LeavePod,
            TeleporterStart, TeleporterEnd, DefeatBossGroup, HoldoutZoneCharged, MithrixDefeat, LeaveStage, Idle, SkinAppliedLobby;

        public EventSub(SkinDef skinDef, EventSubOptions options)
        {
            this.skinDef = skinDef;
            this.options = options;
        }

        public void Init()
        {
            if (subs.Count == 0) Listen();
            subs.Add(this);
        }

        private static IEnumerator OnApply(Func<SkinDef, GameObject, List<AssetReferenceT<Material>>, List<AssetReferenceT<Mesh>>, int, IEnumerator> orig, SkinDef self, GameObject model, List<AssetReferenceT<Material>> materials, List<AssetReferenceT<Mesh>> meshes, int loadOutMask)
        {
            var result = orig(self, model, materials, meshes, loadOutMask);
            var body = model.GetComponent<CharacterModel>()?.body;
            var target = body ? body.gameObject : model;
            foreach (var sub in subs)
            {
                var wearer = wearers.FirstOrDefault(w => w && w.gameObject == target && w.sub == sub);
                if (self == sub.skinDef)
                {
                    if (!wearer) wearers.Add(sub.SetUp(model, body, target));
                    if (!body) sub.SkinAppliedLobby?.Invoke(model);
                }
                else if (wearer)
                {
                    wearer.Remove();
                    wearers.Remove(wearer);
                }
            }
            return result;
        }

        private SkinWearer SetUp(GameObject model, CharacterBody body, GameObject target)
        {
            if (options.boneTransformations?.Length > 0) target.AddComponent<TransformController>().Apply(model, options.boneTransformations, body ? TransformContexts.BODY : TransformContexts.ADDENT);
            if (options.useAnimations)
            {
                var expressions = target.AddComponent<ExpressionController>();
                expressions.model = model;
                expressions.characterBody = body;
                expressions.idleAnimations = options.conditionalIdleAnimations ?? new IdleAnimation[0];
                expressions.blinkAnimations = options.blinkAnimations ?? new BlendShapeAnimation[0];
            }
            if (options.voiceGroups != null) target.AddComponent<VoiceController>().groups = options.voiceGroups;
            var wearer = target.AddComponent<SkinWearer>();
            wearer.sub = this;
            wearer.body = body;
            return wearer;
        }

        // Raises an event for the body in a run whose object holds part, or for every such body.
        private static void Raise(Action<EventSub, GameObject> raise, Component part = null, bool all = false)
        {
            foreach (var wearer in wearers.ToArray())
            {
                if (wearer && wearer.body && (all || part && wearer.gameObject == part.gameObject)) raise(wearer.sub, wearer.gameObject);
            }
        }

        private static void Listen()
        {
            new Hook(typeof(SkinDef).GetMethod(nameof(SkinDef.ApplyAsync)), OnApply).Apply();
            GlobalEventManager.onServerDamageDealt += report =>
            {
                if (report.victimBody && report.victimBody.healthComponent.alive) Raise((s, b) => s.TakeDamage?.Invoke(b, report), report.victimBody);
            };
            GlobalEventManager.onCharacterDeathGlobal += report => Raise((s, b) => s.Death?.Invoke(b), report.victimBody);
            GlobalEventManager.onCharacterLevelUp += body => Raise((s, b) => s.LevelUp?.Invoke(b), body);
            HealthComponent.onCharacterHealServer += (health, amount) => Raise((s, b) => s.Heal?.Invoke(b, amount), health);
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += (failed, interactor) => Raise((s, b) => (failed ? s.ShrineFailure : s.ShrineSuccess)?.Invoke(b), interactor);
            Inventory.onServerItemGiven += (inventory, item, count) => Raise((s, b) => s.GetItem?.Invoke(b, item), inventory);
            EquipmentSlot.onServerEquipmentActivated += slot => Raise((s, b) => s.UseEquipment?.Invoke(b), slot);
            CharacterBody.onSkillActivatedGlobal += (body, slot) => Raise((s, b) => (slot switch
            {
                SkillSlot.Primary => s.UsePrimary,
                SkillSlot.Secondary => s.UseSecondary,
                SkillSlot.Utility => s.UseUtility,
                SkillSlot.Special => s.UseSpecial,
                _ => null
            })?.Invoke(b), body);
            CharacterBody.onJumpGlobal += body => Raise((s, b) => s.Jump?.Invoke(b), body);
            CharacterBody.onLeavePodGlobal += body => Raise((s, b) => s.LeavePod?.Invoke(b), body);
            TeleporterInteraction.onTeleporterBeginChargingGlobal += () => Raise((s, b) => s.TeleporterStart?.Invoke(b), all: true);
            TeleporterInteraction.onTeleporterChargedGlobal += () => Raise((s, b) => s.TeleporterEnd?.Invoke(b), all: true);
            BossGroup.onBossGroupDefeatedServer += () => Raise((s, b) => s.DefeatBossGroup?.Invoke(b), all: true);
            HoldoutZoneController.onHoldoutZoneChargedGlobal += () => Raise((s, b) => s.HoldoutZoneCharged?.Invoke(b), all: true);
            BrotherEncounter.onEncounterFinishedGlobal += () => Raise((s, b) => s.MithrixDefeat?.Invoke(b), all: true);
            SceneExitController.onBeginExit += () => Raise((s, b) => s.LeaveStage?.Invoke(b), all: true);
        }
    }
}
