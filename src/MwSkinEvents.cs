/*
 * Sets up one skin's voice lines, face expressions, bone adjustments and item display overrides.
 * CreateVoiceGroups builds the static voiceGroups array from the VoiceArray fields below, and it
 * must run before Init, because Init copies that field into the EventSub options. Init is called
 * with the added skin's arguments. It registers the display overrides, builds the options,
 * attaches expression and voice handlers to a new EventSub, and calls eventSub.Init. The mutable
 * state shared across calls is voiceGroups, nextLobbyLineTime, and the consecutiveShrineFails
 * counter kept on each body's HoshinoController.
 */
using MwSkinAdditions;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HoshinoEnforcer;

public static class MwSkinEvents
{
    // Init
    public static VoiceGroup[] voiceGroups;
    /// <summary>
    /// Time.time value that a new lobby select line must pass before it can start. It begins at 0,
    /// so the first skin selection after time zero can play. Each line that plays moves it to the
    /// current time plus that line's approxDuration plus 0.5 seconds.
    /// </summary>
    private static float nextLobbyLineTime;
    /// <summary>
    /// Each VoiceInfo pairs an event name with a length in seconds, which the lobby handler reads
    /// back as approxDuration to space out lines. The lobby handler plays this select list
    /// directly, and it is also the first voice group.
    /// </summary>
    public static VoiceArray skinSelect = new(new VoiceInfo("Play_HoshinoEnforcer_Select_1", 1.8f), new VoiceInfo("Play_HoshinoEnforcer_Select_2", 5.8f), new VoiceInfo("Play_HoshinoEnforcer_Select_3", 7.5f), new VoiceInfo("Play_HoshinoEnforcer_Select_4", 2f));
    public static VoiceArray leavePod = new(new VoiceInfo("Play_HoshinoEnforcer_Pod_1", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_Pod_2", 2.3f));
    /// <summary>
    /// Played from the Idle event through TryPlayRandomUniqueSoundServer.
    /// </summary>
    public static VoiceArray idle = new(new VoiceInfo("Play_HoshinoEnforcer_Idle_2", 2.5f), new VoiceInfo("Play_HoshinoEnforcer_Idle_3", 6f), new VoiceInfo("Play_HoshinoEnforcer_Idle_4", 2.9f), new VoiceInfo("Play_HoshinoEnforcer_Idle_5", 5.3f), new VoiceInfo("Play_HoshinoEnforcer_Idle_6", 3.6f), new VoiceInfo("Play_HoshinoEnforcer_Idle_7", 2.2f), new VoiceInfo("Play_HoshinoEnforcer_Idle_8", 7.4f), new VoiceInfo("Play_HoshinoEnforcer_Idle_9", 1.5f), new VoiceInfo("Play_HoshinoEnforcer_Idle_10", 1.4f));
    public static VoiceArray death = new(new VoiceInfo("Play_HoshinoEnforcer_Death_1", 2.8f), new VoiceInfo("Play_HoshinoEnforcer_Death_2", 2.3f), new VoiceInfo("Play_HoshinoEnforcer_Death_3", 2.8f), new VoiceInfo("Play_HoshinoEnforcer_Death_4", 2.6f));
    /// <summary>
    /// Reuses Select_1 from skinSelect and TPStart_5 from startTP, and adds TPStart_2, so using
    /// equipment can repeat those lines.
    /// </summary>
    public static VoiceArray useEquipment = new(new VoiceInfo("Play_HoshinoEnforcer_Equipment_1", 1.9f), new VoiceInfo("Play_HoshinoEnforcer_Select_1", 1.8f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_2", 1.3f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_5", 1.4f));
    public static VoiceArray useSpecial = new(new VoiceInfo("Play_HoshinoEnforcer_Special_1", 0.9f), new VoiceInfo("Play_HoshinoEnforcer_Special_3", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_Special_4", 1.0f), new VoiceInfo("Play_HoshinoEnforcer_Special_5", 2.0f), new VoiceInfo("Play_HoshinoEnforcer_Special_6", 0.8f), new VoiceInfo("Play_HoshinoEnforcer_Special_7", 2.0f));
    public static VoiceArray useUtility = new(new VoiceInfo("Play_HoshinoEnforcer_Utility_1", 1.3f), new VoiceInfo("Play_HoshinoEnforcer_Utility_2", 1.0f), new VoiceInfo("Play_HoshinoEnforcer_Utility_3", 1.3f), new VoiceInfo("Play_HoshinoEnforcer_Utility_4", 1.0f), new VoiceInfo("Play_HoshinoEnforcer_Utility_5", 2.0f));
    public static VoiceArray useSecondary = new(new VoiceInfo("Play_HoshinoEnforcer_Secondary_1", 0.6f), new VoiceInfo("Play_HoshinoEnforcer_Secondary_2", 0.8f), new VoiceInfo("Play_HoshinoEnforcer_Secondary_3", 0.4f), new VoiceInfo("Play_HoshinoEnforcer_Secondary_4", 0.5f));
    /// <summary>
    /// Every primary and jump line is listed at 0.4 seconds. Both arrays share one voice group with
    /// secondary, utility, special and hurt.
    /// </summary>
    public static VoiceArray usePrimary = new(new VoiceInfo("Play_HoshinoEnforcer_Primary_1", 0.4f), new VoiceInfo("Play_HoshinoEnforcer_Primary_2", 0.4f), new VoiceInfo("Play_HoshinoEnforcer_Primary_3", 0.4f));
    public static VoiceArray jump = new(new VoiceInfo("Play_HoshinoEnforcer_Jump_1", 0.4f), new VoiceInfo("Play_HoshinoEnforcer_Jump_2", 0.4f), new VoiceInfo("Play_HoshinoEnforcer_Jump_3", 0.4f));
    public static VoiceArray startTP = new(new VoiceInfo("Play_HoshinoEnforcer_TPStart_1", 1.0f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_3", 1.8f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_4", 2.2f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_5", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_TPStart_6", 1.4f));
    public static VoiceArray defeatTPBoss = new(new VoiceInfo("Play_HoshinoEnforcer_TPBossDefeat_1", 2.1f), new VoiceInfo("Play_HoshinoEnforcer_TPBossDefeat_2", 3.8f), new VoiceInfo("Play_HoshinoEnforcer_TPBossDefeat_3", 1.6f), new VoiceInfo("Play_HoshinoEnforcer_TPBossDefeat_4", 2.2f));
    public static VoiceArray endTP = new(new VoiceInfo("Play_HoshinoEnforcer_TPEnd_1", 7f), new VoiceInfo("Play_HoshinoEnforcer_TPEnd_2", 4.2f), new VoiceInfo("Play_HoshinoEnforcer_TPEnd_3", 1.6f), new VoiceInfo("Play_HoshinoEnforcer_TPEnd_5", 1.5f), new VoiceInfo("Play_HoshinoEnforcer_TPEnd_6", 2f));
    public static VoiceArray getItem = new(new VoiceInfo("Play_HoshinoEnforcer_Item_1", 1.6f), new VoiceInfo("Play_HoshinoEnforcer_Item_2", 2f), new VoiceInfo("Play_HoshinoEnforcer_Item_3", 2f), new VoiceInfo("Play_HoshinoEnforcer_Item_4", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_Item_5", 1f));
    public static VoiceArray hurt = new(new VoiceInfo("Play_HoshinoEnforcer_Hurt_1", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_2", 0.5f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_3", 0.6f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_4", 0.9f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_5", 0.9f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_6", 0.7f), new VoiceInfo("Play_HoshinoEnforcer_Hurt_7", 0.7f));
    /// <summary>
    /// Single entry, played only from HeavyHealLine.
    /// </summary>
    public static VoiceArray heavyHeal = new(new VoiceInfo("Play_HoshinoEnforcer_HeavyHeal_1", 1.2f));
    public static VoiceArray leaveStage = new(new VoiceInfo("Play_HoshinoEnforcer_Teleport_1", 1.3f), new VoiceInfo("Play_HoshinoEnforcer_Teleport_2", 0.9f), new VoiceInfo("Play_HoshinoEnforcer_Teleport_3", 1.2f), new VoiceInfo("Play_HoshinoEnforcer_Teleport_4", 1.4f), new VoiceInfo("Play_HoshinoEnforcer_Teleport_5", 2.0f));
    /// <summary>
    /// Single entry, played only from ShrineFailureTrack on every fifth consecutive failure.
    /// </summary>
    public static VoiceArray hugeFailShrine = new(new VoiceInfo("Play_HoshinoEnforcer_LetsGoGambling_1", 2.3f));


    /// <summary>
    /// Heal handler that plays a heavyHeal line only when a single heal is at least half the body's
    /// fullCombinedHealth. With 400 combined health, a 200 heal qualifies and a 199 heal does not.
    /// Bodies without a VoiceController or health component are skipped.
    /// </summary>
    private static void HeavyHealLine(GameObject body, float amount)
    {
        var voiceController = body?.GetComponent<VoiceController>();
        if (voiceController == null) return;
        // The null-conditional chain yields null when the body has no CharacterBody, and the next
        // check catches that.
        var healthComponent = body?.GetComponent<RoR2.CharacterBody>()?.healthComponent;
        if (healthComponent == null) return;

        if (amount >= 0.5f * healthComponent.fullCombinedHealth)
        {
            voiceController.TryPlayRandomSoundServer(heavyHeal, body, 1.0f);
        }
    }
	
	/// <summary>
	/// Resets the failure streak on a shrine success, so the five-failure count in
	/// ShrineFailureTrack starts over. A body without a HoshinoController gets one attached here,
	/// and the counter is not set on it.
	/// </summary>
	private static void ShrineSuccessTrack(GameObject body)
	{
        var hoshinoController = body?.GetComponent<HoshinoController>();
        if (hoshinoController != null)
        {
            hoshinoController.consecutiveShrineFails = 0;
        }
        else if (body)
        {
            // Attaches the controller on the first shrine event, so later successes and failures
            // find it.
            body.AddComponent<HoshinoController>();
        }
		
	}
	
	/// <summary>
	/// Counts consecutive shrine failures on the body's HoshinoController and plays hugeFailShrine
	/// on every multiple of five. Failures one to four stay silent. The fifth brings the count to
	/// 5, and 5 % 5 == 0 plays the line. The tenth plays it again unless a success reset the count
	/// in between.
	/// </summary>
	private static void ShrineFailureTrack(GameObject body)
	{
        var hoshinoController = body?.GetComponent<HoshinoController>();
        if (hoshinoController != null)
        {
            hoshinoController.consecutiveShrineFails += 1;
            if (hoshinoController.consecutiveShrineFails % 5 == 0)
            {
			
                var voiceController = body?.GetComponent<VoiceController>();
                // Without a VoiceController the count still advances; only the line is skipped.
                if (voiceController == null) return;
			
                voiceController.TryPlayRandomSoundServer(hugeFailShrine, body);
            }
        }
        else if (body)
        {
            // The first failure on a body with no controller creates one and records that failure
            // as 1, so four more failures reach 5.
            var hoshino = body.AddComponent<HoshinoController>();
            hoshino.consecutiveShrineFails = 1;
        }
	}

    /// <summary>
    /// Handler for the plugin's skin-added event. Each call registers display overrides for the
    /// given skinDef and builds a separate EventSub for it.
    /// </summary>
    public static void Init(object sender, HoshinoEnforcerPlugin.SkinAddedArgs skinAddedArgs)
    {
        // Each override call loads its assets synchronously, so this step finishes before any
        // EventSub exists.
        UpdateIDRS(skinAddedArgs.skinDef);

        // EventSub
        var options = new EventSubOptions
        {
            boneTransformations = new[]
            {
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL", Vector3.one, new Vector3(0.13f, 0.04f, 0.15f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL", Vector3.one * 0.74f, Vector3.zero),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL/thumb_L", Vector3.one, new Vector3(0.07f, -0.02f, -0.05f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL/point_L1", Vector3.one, new Vector3(0f, 0f, -0.05f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL/mid_L", Vector3.one, new Vector3(0, 0, -0.02f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL/fingerL3/fingerL3_1", Vector3.one, new Vector3(0.02f, 0.02f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleL/upper_armL/lower_armL/handL/fingerL4/fingerL4_1", Vector3.one, new Vector3(0.04f, 0.04f, 0.02f)),

                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR", Vector3.one, new Vector3(-0.13f, -0.05f, -0.1f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR", Vector3.one * 0.74f, Vector3.zero),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR/thumbR", Vector3.one, new Vector3(-0.07f, 0.02f, 0.05f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR/fingerR1", Vector3.one, new Vector3(0, 0, 0.05f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR/fingerR2", Vector3.one, new Vector3(0, -0.01f, 0.01f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR/fingerR3/fingerR3_1", Vector3.one, new Vector3(0.02f, -0.02f)),
                new BoneTransformation("Armature/ROOT/base/stomach/spine/chest/clavicleR/upper_armR/lower_armR/handR/fingerR4/fingerR4_1", Vector3.one, new Vector3(-0.02f, -0.04f, -0.02f)),

                new BoneTransformation("Armature/ROOT/base/pelvis/thighL", Vector3.one, new Vector3(0, 0.07f)),

                new BoneTransformation("Armature/ROOT/base/pelvis/thighR", Vector3.one, new Vector3(0, -0.07f)),

                new BoneTransformation("Armature/ROOT", Vector3.one * 0.75f, Vector3.zero, TransformContexts.ADDENT, null),
                new BoneTransformation("Armature/ROOT", Vector3.one * 0.75f, new Vector3(0, -0.2f), ~TransformContexts.ADDENT, null)
            },
            useAnimations = true,
            conditionalIdleAnimations = new IdleAnimation[]
            {
                new IdleAnimation(new BlendShapeAnimation[]
                {
                    new BlendShapeAnimation("Enforcer_geo", "b-troubled", 1, -2, 0.3f, float.PositiveInfinity, 0.3f, false),
                    new BlendShapeAnimation("Enforcer_geo", "m-serious", 2, -2, 0.3f, float.PositiveInfinity, 0.3f, false)
                }, InCombat, true),

                new IdleAnimation(new BlendShapeAnimation[]
                {
                    new BlendShapeAnimation("Enforcer_geo", "e-blink-L", 0, -1, 0.3f, float.PositiveInfinity, 0.3f, true),
                    new BlendShapeAnimation("Enforcer_geo", "b-hurt", 1, -1, 0.3f, float.PositiveInfinity, 0.3f, false),
                    new BlendShapeAnimation("Enforcer_geo", "m-serious", 2, -1, 0.3f, float.PositiveInfinity, 0.3f, false)
                }, LowHealth, true)
            }
        };
        // The options above pair each bone path with a scale and an offset. The two-argument
        // Vector3 offsets leave z at 0. Both Armature/ROOT entries scale by 0.75, but one is given
        // TransformContexts.ADDENT and the other its bitwise complement ~ADDENT. As a result, only
        // the entry outside ADDENT also shifts the root by -0.2 on y. The idle animations are
        // gated by the InCombat and LowHealth predicates, and blinking is set separately here.
        options.blinkAnimations = new BlendShapeAnimation[]
        {
            new BlinkBlendShapeAnimation("Enforcer_geo", "e-blink", -1, 0, 0.1f, 0f, 0.1f, false)
        };
        // Copies the current reference, which is null if CreateVoiceGroups has not yet assigned
        // the field.
        options.voiceGroups = voiceGroups;

        // One EventSub per added skin; every handler below is attached to this instance.
        var eventSub = new EventSub(skinAddedArgs.skinDef, options);
        // These expression handlers share events with voice lambdas added later. For example,
        // TakeDamage gets both ExpressionOnHit and the hurt line, and Death gets both
        // ExpressionOnDeath and a death line.
        eventSub.TakeDamage += ExpressionOnHit;
        eventSub.ShrineFailure += ExpressionOnShrineFailure;
        // One expression method serves level-ups, Mithrix defeat and charged holdout zones.
        eventSub.LevelUp += ExpressionOnHoldoutOnLevelOnMithrix;
        eventSub.MithrixDefeat += ExpressionOnHoldoutOnLevelOnMithrix;
        eventSub.HoldoutZoneCharged += ExpressionOnHoldoutOnLevelOnMithrix;
        eventSub.GetItem += ExpressionOnItem;
        eventSub.Death += ExpressionOnDeath;

        // Each voice handler tests the body with Unity's implicit bool, which is false for null or
        // destroyed objects, before looking for a VoiceController. Bodies without one stay silent.
        eventSub.TakeDamage += (body, damageReport) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(hurt, body, globalProbability: 0.4f);
            }
        };
        eventSub.Death += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                // Death, teleporter start and end, leaving the pod, heavy heals and the shrine
                // streak call TryPlayRandomSoundServer. The remaining voice handlers call
                // TryPlayRandomUniqueSoundServer.
                voice.TryPlayRandomSoundServer(death, body);
            }
        };
        eventSub.TeleporterStart += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomSoundServer(startTP, body);
            }
        };
        eventSub.DefeatBossGroup += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(defeatTPBoss, body);
            }
        };
        eventSub.TeleporterEnd += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomSoundServer(endTP, body);
            }
        };
        eventSub.LeavePod += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomSoundServer(leavePod, body);
            }
        };
        eventSub.Idle += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(idle, body);
            }
        };
        eventSub.UseEquipment += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                // Equipment passes the highest globalProbability used here, 0.8.
                voice.TryPlayRandomUniqueSoundServer(useEquipment, body, globalProbability: 0.8f);
            }
        };
        eventSub.UseSpecial += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(useSpecial, body, globalProbability: 0.4f);
            }
        };
        eventSub.UseUtility += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(useUtility, body, globalProbability: 0.4f);
            }
        };
        eventSub.UseSecondary += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(useSecondary, body, globalProbability: 0.2f);
            }
        };
        eventSub.UsePrimary += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                // Primary passes the smallest globalProbability here, 0.04. Jump uses 0.07,
                // secondary 0.2, and utility, special and hurt 0.4.
                voice.TryPlayRandomUniqueSoundServer(usePrimary, body, globalProbability: 0.04f);
            }
        };
        eventSub.LeaveStage += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(leaveStage, body);
            }
        };
        eventSub.Jump += (body) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(jump, body, globalProbability: 0.07f);
            }
        };
        // A second GetItem handler alongside ExpressionOnItem; itemIndex is not read.
        eventSub.GetItem += (body, itemIndex) =>
        {
            if (body && body.TryGetComponent<VoiceController>(out var voice))
            {
                voice.TryPlayRandomUniqueSoundServer(getItem, body);
            }
        };
        eventSub.Heal += HeavyHealLine;

        // These shrine handlers are attached after ExpressionOnShrineFailure, so ShrineFailure has
        // two subscribers.
        eventSub.ShrineSuccess += ShrineSuccessTrack;
        eventSub.ShrineFailure += ShrineFailureTrack;


        // Called after all the handlers above are attached. SkinAppliedLobby is subscribed only
        // after this call.
        eventSub.Init();

        eventSub.SkinAppliedLobby += (body) =>
        {
            // A lobby line starts only once Time.time passes nextLobbyLineTime. For example,
            // choosing Select_3 (7.5 seconds) at time 10 sets the limit to 18.0, and later
            // selections before then stay silent.
            if (Time.time > nextLobbyLineTime && body?.GetComponent<VoiceController>() is { } voiceController)
            {
                // The RandomChoice result is cast back to VoiceInfo so approxDuration can be read.
                var line = (VoiceInfo)MwUtils.RandomChoice(skinSelect.voiceLines);
                nextLobbyLineTime = Time.time + line.approxDuration + 0.5f;
                // Played through the static VoiceController.PlaySound with the body, rather than
                // through the instance found above.
                VoiceController.PlaySound(line, body);
            }
        };
    }

    /// <summary>
    /// Predicate for the troubled-brow, serious-mouth idle set. Returns true only while a
    /// CharacterBody exists and is not outOfCombat; a missing body yields false.
    /// </summary>
    private static bool InCombat(ExpressionController expressionController)
    {
        var characterBody = expressionController.characterBody;
        return characterBody && !characterBody.outOfCombat;
    }

    /// <summary>
    /// Predicate for the hurt idle set. Returns true when the combined health fraction is at or
    /// below 0.25, so 100 of 400 qualifies and 101 does not. Returns false when the body or its
    /// health component is missing.
    /// </summary>
    private static bool LowHealth(ExpressionController expressionController)
    {
        var characterBody = expressionController.characterBody;
        return characterBody && characterBody.healthComponent &&
               characterBody.healthComponent.combinedHealthFraction <= 0.25f;
    }

    // Animations
    private static void ExpressionOnHit(GameObject body, RoR2.DamageReport damageReport)
    {
        // Every expression method returns early when the body has no ExpressionController.
        if (!body.TryGetComponent<ExpressionController>(out var expressionController)) return;

        // Slot numbers follow one pattern across this file: 0 for e- and f- shapes, 1 for b-, 2
        // for m-, and 3 for h-.
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "f-><", 0, 0, 0f, 0.6f, 0f, true));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "b-hurt", 1, 0, 0.2f, 0.2f, 0.2f, false));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "m-serious", 2, 0, 0.2f, 0.2f, 0.2f, false));
    }

    private static void ExpressionOnShrineFailure(GameObject body)
    {
        if (!body.TryGetComponent<ExpressionController>(out var expressionController)) return;

        // Same slots as on hit, but with larger values: 1.2 for the face and 0.8 for brow and
        // mouth, plus an angry mouth.
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "f-calm", 0, 0, 0f, 1.2f, 0f, true));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "b-hurt", 1, 0, 0.2f, 0.8f, 0.2f, false));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "m-angry", 2, 0, 0.2f, 0.8f, 0.2f, false));
    }

    private static void ExpressionOnHoldoutOnLevelOnMithrix(GameObject body)
    {
        if (!body.TryGetComponent<ExpressionController>(out var expressionController)) return;

        // Sets only slots 0 and 2; no b- shape is played for these three events.
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "e-blink-L", 0, 0, 0.2f, 0.8f, 0.2f, true));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "m-ha", 2, 0, 0.2f, 0.8f, 0.2f, false));
    }

    private static void ExpressionOnItem(GameObject body, RoR2.ItemIndex itemIndex)
    {
        if (!body.TryGetComponent<ExpressionController>(out var expressionController)) return;

        // Also leaves slot 1 alone, using a surprised eye shape with an m-o mouth.
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "e-surprise", 0, 0, 0.2f, 0.8f, 0.2f, false));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "m-o", 2, 0, 0.2f, 0.8f, 0.2f, false)); 
    }

    private static void ExpressionOnDeath(GameObject body)
    {
        if (!body.TryGetComponent<ExpressionController>(out var expressionController)) return;

        // Death passes 2 as the fourth argument, where the reactions above pass 0 and the idle
        // sets pass -1 and -2. Every duration here is PositiveInfinity. It also adds h-hide in
        // slot 3, the only use of that slot.
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "f-confused", 0, 2, 0f, float.PositiveInfinity, 0.2f, true));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "m-angry", 2, 2, 0.2f, float.PositiveInfinity, 0.2f, false));
        expressionController.TryPlayAnimation(new BlendShapeAnimation("Enforcer_geo", "h-hide", 3, 2, 0f, float.PositiveInfinity, 0.2f, false));
    }

    /// <summary>
    /// Registers four per-skin item display overrides through R2API.SkinIDRS.AddGroupOverride: crit
    /// glasses, void crit glasses, hoof and lunar sun. Every prefab and ItemDef is loaded with
    /// Addressables and WaitForCompletion, which blocks until the asset is ready, so this whole
    /// method runs synchronously inside Init.
    /// </summary>
    private static void UpdateIDRS(RoR2.SkinDef skinDef)
    {
        // Add critical glasses
        RoR2.DisplayRuleGroup glassesDRG = new RoR2.DisplayRuleGroup()
        {
            rules = new RoR2.ItemDisplayRule[]
            {
            new RoR2.ItemDisplayRule()
            {
                // A single ParentedPrefab rule attaches the glasses prefab to the Head child at
                // the given position, rotation and scale.
                ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_CritGlasses.DisplayGlasses_prefab).WaitForCompletion(),
                childName = "Head",
                localPos = new Vector3(-0.04284f, 0.09840f, -0.00064f),
                localAngles = new Vector3(277.9919f, 89.99963f, 0.00043f),
                localScale = new Vector3(0.34405f, 0.40324f, 0.32456f),
            }
            }
        };

        // The override is keyed by this skinDef and the item's ItemDef.
        R2API.SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<RoR2.ItemDef>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_CritGlasses.CritGlasses_asset).WaitForCompletion(), glassesDRG);

        // Add void glasses
        RoR2.DisplayRuleGroup void_glassesDRG = new RoR2.DisplayRuleGroup()
        {
            rules = new RoR2.ItemDisplayRule[]
            {
            new RoR2.ItemDisplayRule()
            {
                // Same Head attachment as the crit glasses, with its own offset and a slightly
                // smaller scale.
                ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_CritGlassesVoid.DisplayGlassesVoid_prefab).WaitForCompletion(),
                childName = "Head",
                localPos = new Vector3(-0.03830f, 0.16295f, -0.00063f),
                localAngles = new Vector3(277.9899f, 90.00000f, 0.00041f),
                localScale = new Vector3(0.30591f, 0.34868f, 0.29443f),
            }
            }
        };

        R2API.SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<RoR2.ItemDef>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_CritGlassesVoid.CritGlassesVoid_asset).WaitForCompletion(), void_glassesDRG);

        // Add goat hoof
        RoR2.DisplayRuleGroup hoofDRG = new RoR2.DisplayRuleGroup()
        {
            rules = new RoR2.ItemDisplayRule[]
            {
            new RoR2.ItemDisplayRule()
            {
                // The hoof group has two rules: the prefab on CalfR and a LimbMask rule for
                // RightLeg.
                ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Hoof.DisplayHoof_prefab).WaitForCompletion(),
                childName = "CalfR",
                localPos = new Vector3(0.39686f, -0.02503f, 0.05094f),
                localAngles = new Vector3(356.2627f, 250.9105f, 96.43379f),
                localScale = new Vector3(0.07076f, 0.06421f, 0.07412f),
            },
            new RoR2.ItemDisplayRule()
            {
                ruleType = RoR2.ItemDisplayRuleType.LimbMask,
                limbMask = RoR2.LimbFlags.RightLeg,
            }
            }
        };

        R2API.SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<RoR2.ItemDef>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_Base_Hoof.Hoof_asset).WaitForCompletion(), hoofDRG);

        // Add sun head
        RoR2.DisplayRuleGroup sunHeadDRG = new RoR2.DisplayRuleGroup()
        {
            rules = new RoR2.ItemDisplayRule[]
            {
            new RoR2.ItemDisplayRule()
            {
                // Three rules: the sun head on Head, the neck piece on Chest, and a LimbMask for
                // LeftArm.
                ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_LunarSun.DisplaySunHead_prefab).WaitForCompletion(),
                childName = "Head",
                localPos = new Vector3(-0.06470f, 0.00000f, 0.00000f),
                localAngles = new Vector3(0.00000f, 0.00000f, 0.00000f),
                localScale = new Vector3(0.92929f, 0.92929f, 0.92929f),
            },
            new RoR2.ItemDisplayRule()
            {
                ruleType = RoR2.ItemDisplayRuleType.ParentedPrefab,
                followerPrefab = Addressables.LoadAssetAsync<GameObject>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_LunarSun.DisplaySunHeadNeck_prefab).WaitForCompletion(),
                childName = "Chest",
                localPos = new Vector3(-0.02286f, 0.20463f, 0.01818f),
                localAngles = new Vector3(0.29198f, 245.26260f, 11.38279f),
                localScale = new Vector3(1.38764f, 1.38764f, 1.38764f),
            },
            new RoR2.ItemDisplayRule()
            {
                ruleType = RoR2.ItemDisplayRuleType.LimbMask,
                limbMask = RoR2.LimbFlags.LeftArm,
            }
            }
        };

        R2API.SkinIDRS.AddGroupOverride(skinDef, Addressables.LoadAssetAsync<RoR2.ItemDef>(RoR2BepInExPack.GameAssetPathsBetter.RoR2_DLC1_LunarSun.LunarSun_asset).WaitForCompletion(), sunHeadDRG);
    }



    /// <summary>
    /// Subscribes Options.OnLoadFinished to RoR2Application.onLoadFinished and builds voiceGroups
    /// from the static VoiceArray fields. Those fields are set by their initializers before this
    /// method can run, so none is null here. Each call adds another onLoadFinished subscription and
    /// replaces the array.
    /// </summary>
    public static void CreateVoiceGroups()
    {
        RoR2.RoR2Application.onLoadFinished += Options.OnLoadFinished;

        // Each group takes one or more VoiceArrays plus two float values. The six combat arrays
        // from primary to jump share one group, and the three teleporter arrays share another.
        // Every other array stands alone. Init hands this array reference to EventSub.
        voiceGroups = new VoiceGroup[]
        {
            new(new[] { skinSelect }, 10f, 10f),
            new(new[] { leavePod }, 0.5f, 0.5f),
            new(new[] { idle }, 10f, 20f),
            new(new[] { death }, 5f, 5f),
            new(new[] { hugeFailShrine }, 5f, 5f),
            new(new[] { leaveStage }, 10f, 10f),
            new(new[] { heavyHeal }, 30f, 50f),
            new(new[] { getItem }, 15f, 60f),
            new(new[] { useEquipment }, 45f, 100f),
            new(new[] { usePrimary, useSecondary, useUtility, useSpecial, hurt, jump }, 2f, 8f),
            new(new[] { startTP, defeatTPBoss, endTP }, 5f, 10f)
        };
    }
}
