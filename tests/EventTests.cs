/*
 * Raises the game's static event delegates directly on a model dressed by World.Wear, advances
 * time with World.Frames or Frame.Run, then reads expression weights through Game.Weight or the
 * sound names World.Posted collects on the body's game object. Face tests trace which expression
 * keeps its slot as hits, shrine purchases, items, death, combat and low health arrive in order.
 * Voice tests wait out cooldowns with long Frame.Run calls before each raise, so an assertion sees
 * only the event under test.
 */
using System;
using System.Linq;
using HoshinoEnforcer;
using RoR2;
using UnityEngine;
using Xunit;

// Faces and voice lines on game events, through EventSub as src/MwSkinEvents.cs sets it up.
public class EventTests
{
    /// <summary>
    /// Returns only what was posted on this body during the damage event, so it serves both the
    /// hurt-face test and the hurt-line count.
    /// </summary>
    private static string[] Hit(CharacterBody body) => World.Posted(body.gameObject, () => GlobalEventManager.onServerDamageDealt(new DamageReport { victimBody = body }));

    [Fact]
    public void Faces_take_their_slot_by_priority_and_death_holds()
    {
        var model = World.Wear();
        var body = World.BodyOf(model);
        // Ten 0.1 s frames settle the freshly worn model before the first event.
        World.Frames(1f);
        Hit(body);
        World.Frames(0.1f);
        Assert.Equal(100f, Game.Weight(model, "f-><"));
        ShrineChanceBehavior.onShrineChancePurchaseGlobal(true, body.GetComponent<Interactor>());
        World.Frames(0.1f);
        // The shrine purchase after the hit leaves "f-><" at 100 and "f-calm" at 0, so the earlier
        // face keeps its slot.
        Assert.Equal((100f, 0f), (Game.Weight(model, "f-><"), Game.Weight(model, "f-calm")));
        World.Frames(1f);
        // ItemIndex.None is enough to raise the item event; the face checked is "e-surprise" after
        // 0.3 s.
        Inventory.onServerItemGiven(body.GetComponent<Inventory>(), ItemIndex.None, 1);
        World.Frames(0.3f);
        Assert.Equal(100f, Game.Weight(model, "e-surprise"));

        // Health is zeroed before the death event is raised.
        body.healthComponent.combinedHealth = 0f;
        GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = body });
        World.Frames(0.1f);
        // Death takes the slot from "e-surprise", which drops to 0.
        Assert.Equal((0f, 100f), (Game.Weight(model, "e-surprise"), Game.Weight(model, "f-confused")));
        World.Frames(20f);
        // Twenty seconds later the death face is still full and "e-blink" is still 0, so death
        // holds and blinking stays off.
        Assert.Equal((100f, 0f), (Game.Weight(model, "f-confused"), Game.Weight(model, "e-blink")));
    }

    [Fact]
    public void Combat_face_holds_while_in_combat_and_fades_out_after()
    {
        var model = World.Wear();
        World.Frames(10f);
        Assert.Equal(100f, Game.Weight(model, "b-troubled"));
        World.BodyOf(model).outOfCombat = true;
        World.Frames(0.2f);
        // At 0.2 s out of combat the weight is strictly between full and none, so the face fades
        // rather than cuts; by 0.4 s it is gone.
        Assert.InRange(Game.Weight(model, "b-troubled"), 1f, 99f);
        World.Frames(0.2f);
        Assert.Equal(0f, Game.Weight(model, "b-troubled"));
    }

    [Fact]
    public void Low_health_face_holds_and_blocks_blinking_until_health_returns()
    {
        var model = World.Wear();
        var health = World.BodyOf(model).healthComponent;
        health.combinedHealth = 100f;
        var blinked = false;
        // Frame.Run sits in the increment, so the weight is read before each of 200 frames (20 s),
        // and any single blink sets the flag.
        for (var i = 0; i < 200; i++, Frame.Run(0.1f)) blinked |= Game.Weight(model, "e-blink") > 0f;
        Assert.False(blinked);
        Assert.Equal((100f, 100f), (Game.Weight(model, "b-hurt"), Game.Weight(model, "e-blink-L")));
        // 400 is the full combined health implied by the heavy-heal test, where 200 is exactly
        // half.
        health.combinedHealth = 400f;
        // Stops at the first blink, within at most 10 s.
        for (var i = 0; i < 100 && !blinked; i++, Frame.Run(0.1f)) blinked |= Game.Weight(model, "e-blink") > 0f;
        Assert.True(blinked);
    }

    [Fact]
    public void Voice_each_event_plays_a_line_of_its_own_array()
    {
        var body = World.BodyOf(World.Wear());
        void Plays(string array, Action raise)
        {
            // 61 s lets every cooldown from the previous event run out, so each raise must post
            // exactly one name with its array's prefix.
            Frame.Run(61f);
            Assert.StartsWith("Play_HoshinoEnforcer_" + array + "_", World.Posted(body.gameObject, raise).Single());
        }
        Plays("Death", () => GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = body }));
        Plays("TPStart", () => TeleporterInteraction.onTeleporterBeginChargingGlobal());
        Plays("TPBossDefeat", () => BossGroup.onBossGroupDefeatedServer());
        Plays("TPEnd", () => TeleporterInteraction.onTeleporterChargedGlobal());
        Plays("Pod", () => CharacterBody.onLeavePodGlobal(body));
        Plays("Teleport", () => SceneExitController.onBeginExit());
        Plays("Item", () => Inventory.onServerItemGiven(body.GetComponent<Inventory>(), ItemIndex.None, 1));
        Plays("Idle", () =>
        {
            // One 0.1 s frame out of combat, then back in, raises the idle line.
            body.outOfCombat = true;
            Frame.Run(0.1f);
            body.outOfCombat = false;
        });
    }

    [Fact]
    public void Voice_keeps_group_cooldowns_and_never_plays_over_a_line()
    {
        var body = World.BodyOf(World.Wear());
        string[] Death() => World.Posted(body.gameObject, () => GlobalEventManager.onCharacterDeathGlobal(new DamageReport { victimBody = body }));
        string[] Pod() => World.Posted(body.gameObject, () => CharacterBody.onLeavePodGlobal(body));
        string[] Item() => World.Posted(body.gameObject, () => Inventory.onServerItemGiven(body.GetComponent<Inventory>(), ItemIndex.None, 1));
        Frame.Run(61f);
        // Pod posts nothing right after Death, but at 3.4 s Pod plays while Death is still
        // blocked; Death plays again at 6.4 s.
        Assert.Single(Death());
        Assert.Empty(Pod());
        Frame.Run(3.4f);
        Assert.Empty(Death());
        Assert.Single(Pod());
        Frame.Run(3f);
        Assert.Single(Death());

        Frame.Run(61f);
        Assert.Single(Item());
        Frame.Run(10f);
        // Ten seconds is still inside the item cooldown.
        Assert.Empty(Item());

        // Between the heavy heal group's 30 and 50 seconds, 40 s lets about half through.
        var passed = 0;
        for (var i = 0; i < 100; i++)
        {
            // 51 s is past the group's upper bound, so the first heal in each round always plays.
            Frame.Run(51f);
            Assert.Single(World.Posted(body.gameObject, () => HealthComponent.onCharacterHealServer(body.healthComponent, 400f)));
            Frame.Run(40f);
            passed += World.Posted(body.gameObject, () => HealthComponent.onCharacterHealServer(body.healthComponent, 400f)).Length;
        }
        // The range leaves wide room around the expected 50 of 100 for chance.
        Assert.InRange(passed, 25, 75);
    }

    [Fact]
    public void Voice_plays_at_its_probability_and_unique_lines_never_repeat()
    {
        var body = World.BodyOf(World.Wear());
        var hurt = Enumerable.Range(0, 200).Sum(_ =>
        {
            Frame.Run(9f);
            return Hit(body).Length;
        });
        // 200 hits 9 s apart; between 50 and 110 lines is a play rate of roughly 25% to 55%.
        Assert.InRange(hurt, 50, 110);

        var lines = Enumerable.Range(0, 30).SelectMany(_ =>
        {
            Frame.Run(11f);
            return World.Posted(body.gameObject, () => BossGroup.onBossGroupDefeatedServer());
        }).ToArray();
        Assert.Equal(30, lines.Length);
        // Each line is compared with the next one, so no line is played twice in a row.
        Assert.All(lines.Zip(lines.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public void Heavy_heal_needs_half_the_full_combined_health()
    {
        var body = World.BodyOf(World.Wear());
        Frame.Run(1f);
        Assert.Empty(World.Posted(body.gameObject, () => HealthComponent.onCharacterHealServer(body.healthComponent, 199f)));
        // 199 posts nothing and 200 plays the line, which puts the threshold at exactly 200.
        Assert.Equal(new[] { "Play_HoshinoEnforcer_HeavyHeal_1" }, World.Posted(body.gameObject, () => HealthComponent.onCharacterHealServer(body.healthComponent, 200f)));
    }

    [Fact]
    public void Shrine_every_fifth_failure_in_a_row_plays_the_gambling_line()
    {
        var body = World.BodyOf(World.Wear());
        string[] Purchase(bool failed)
        {
            // Six seconds between purchases keeps cooldowns out of the count.
            Frame.Run(6f);
            return World.Posted(body.gameObject, () => ShrineChanceBehavior.onShrineChancePurchaseGlobal(failed, body.GetComponent<Interactor>()));
        }
        Assert.Empty(Enumerable.Range(0, 4).SelectMany(_ => Purchase(true)));
        Assert.Equal(new[] { "Play_HoshinoEnforcer_LetsGoGambling_1" }, Purchase(true));
        // A success resets the streak, so four more failures stay silent and the fifth plays
        // again.
        Purchase(false);
        Assert.Empty(Enumerable.Range(0, 4).SelectMany(_ => Purchase(true)));
        Assert.Single(Purchase(true));
    }

    [Fact]
    public void Lobby_line_waits_until_the_last_has_ended_and_half_a_second()
    {
        Assert.NotNull(World.Hoshino);
        Frame.Run(10f);
        var display = World.Copy(withBody: false);
        var skins = display.GetComponent<ModelSkinController>();
        var line = World.Posted(display, () => skins.ApplySkin(1)).Single();
        // The wait is the posted line's own approxDuration plus 0.4 s, still under the half-second
        // gap; 0.2 s more (0.6 s past the line's end) lets the next skin selection speak.
        Frame.Run(MwSkinEvents.skinSelect.voiceLines.Single(l => l.soundString == line).approxDuration + 0.4f);
        Assert.Empty(World.Posted(display, () => skins.ApplySkin(1)));
        Frame.Run(0.2f);
        Assert.Single(World.Posted(display, () => skins.ApplySkin(1)));
    }
}
