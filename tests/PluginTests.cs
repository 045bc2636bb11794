/*
 * Runs the plugin end to end through Game. It covers config loading, disabled mode, queued
 * recalculation, parallel batches that must give the plain game's stats, other mods' unsafe calls
 * being deferred or falling back, and unloading. Mod holds the static methods that OtherMod's IL
 * hooks run at the start of RecalculateStats: Probe records whether it ran on a worker, and Tally
 * writes a static of its own. Its counters and queue are shared by all tests, so the tests reset
 * them before reading them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;

namespace HolyHolyHoly.Tests;

// what other mods' IL hooks call
static class Mod
{
    /// <summary>
    /// This is a concurrent queue because Probe may run on several workers at once.
    /// </summary>
    public static readonly ConcurrentQueue<bool> Seen = new ConcurrentQueue<bool>();
    public static int Tallied;
    /// <summary>
    /// Counts only the calls made on a worker, and the tests expect it to stay 0.
    /// </summary>
    public static int TalliedInParallel;

    // safe on a worker: records whether it ran on one
    public static void Probe(CharacterBody body) => Seen.Enqueue(ParallelRuntime.InParallel);

    // writes a static of its own, so it isn't safe on a worker
    public static void Tally(CharacterBody body)
    {
        Tallied += 1;
        if (ParallelRuntime.InParallel) TalliedInParallel += 1;
    }

    public sealed class Tallies
    {
        public Tallies(int n) => Tallied += n;
    }
}

public class PluginTests
{
    /// <summary>
    /// FixedUpdate is non-public, and a detour count of 0 on it shows that nothing has hooked it.
    /// </summary>
    static readonly MethodInfo FixedUpdate = typeof(CharacterBody).GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);

    [Fact]
    public void LoadingReadsSettingsFromTheConfigFileAndDisabledLeavesTheGameAlone()
    {
        using (new OtherMod(Mod.Probe))
        using (Game game = new Game("[General]\nMinimum Batch Size = 100\n"))
        {
            string file = File.ReadAllText("BepInEx/config/" + HolyPlugin.GUID + ".cfg");
            Assert.Contains("Minimum Batch Size = 100", file);
            // The file that is read back has gained the settings it lacked, together with their
            // descriptions.
            Assert.Contains("## Log the verdict for every call inside RecalculateStats.\nLog Analysis = false", file);
            Mod.Seen.Clear();
            game.Tick((b, i) => b.statsDirty = true);
            Assert.Equal(8, Mod.Seen.Count);
            Assert.DoesNotContain(true, Mod.Seen);   // 8 bodies are under the batch size read from the file
        }
        using (Game game = new Game("[General]\nEnabled = false\n"))
        {
            // With Enabled set to false, nothing hooks FixedUpdate and nothing is logged.
            Assert.Equal(0, HookIntrospection.DetourCount(FixedUpdate));
            Assert.Equal("", game.Log.ToString());
            CharacterBody body = game.Bodies[0];
            float speed = body.moveSpeed;
            body.isSprinting = true;
            // With the plugin off, the sprint change shows in moveSpeed before any tick.
            Assert.NotEqual(speed, body.moveSpeed);
        }
    }

    [Fact]
    public void BodyQueuedTwiceIsRecalculatedOnceAfterTheTickAndADestroyedOneIsDropped()
    {
        using Game game = new Game(bodies: 3);
        CharacterBody body = game.Bodies[0], doomed = game.Bodies[1];
        int calls = 0, doomedCalls = 0;
        body.onRecalculateStats += _ => calls++;
        doomed.onRecalculateStats += _ => doomedCalls++;
        float speed = body.moveSpeed;
        body.isSprinting = true;
        body.AddBuff(RoR2Content.Buffs.Warbanner);
        doomed.isSprinting = true;
        Object.Destroy(doomed.gameObject);
        // With the plugin on, both changes are only queued, so the speed stays the same until the
        // tick.
        Assert.Equal(speed, body.moveSpeed);
        Host.FixedStep();
        Assert.Equal(1, calls);
        // The destroyed body is dropped, so its handler never runs.
        Assert.Equal(0, doomedCalls);
        // A single recalculation with both effects gives 7 × 1.45 × 1.3 = 13.195, checked to 4
        // decimals.
        Assert.Equal(7f * 1.45f * 1.3f, body.moveSpeed, 4);
    }

    [Fact]
    public void ParallelBatchMatchesTheGameWithEffectsReplayedOnTheMainThread()
    {
        Mod.Seen.Clear();
        var handled = new List<bool>();
        using OtherMod probe = new OtherMod(Mod.Probe);
        Game.AssertSameAsDisabled("", game =>
        {
            int mainThread = System.Environment.CurrentManagedThreadId;
            foreach (CharacterBody b in game.Bodies)
                b.onRecalculateStats += body => handled.Add(System.Environment.CurrentManagedThreadId == mainThread &&
                    body.healthComponent.health == body.maxHealth && body.sprintEffectActive == body.isSprinting);
            game.Tick((b, i) =>
            {
                // Odd bodies gain a level, every third body gets AffixBlue and even bodies sprint,
                // so the bodies in one batch differ.
                b.master.level += i % 2;
                b.statsDirty = true;
                if (i % 3 == 0) b.AddBuff(RoR2Content.Buffs.AffixBlue);
                b.isSprinting = i % 2 == 0;
            });
            game.Tick((b, i) =>
            {
                if (i % 3 == 0) b.RemoveBuff(RoR2Content.Buffs.AffixBlue);
                b.AddBuff(RoR2Content.Buffs.Warbanner);
            });
        });
        Assert.Contains(true, Mod.Seen);
        // 32 = 2 games × 8 bodies × 2 ticks, because the handlers are added in both the disabled
        // and the enabled play.
        Assert.Equal(32, handled.Count);
        Assert.DoesNotContain(false, handled);
    }

    [Fact]
    public void SkillDisablingBuffChangeRerunsOnTheMainThreadFromRestoredStats()
    {
        Game.AssertSameAsDisabled("", game => game.Tick((b, i) =>
        {
            b.master.level += 1;
            b.statsDirty = true;
            // Even bodies get the skill-disabling buff in the same tick as a level-up, and their
            // stats must still match the disabled game.
            if (i % 2 == 0) b.AddBuff(DLC2Content.Buffs.DisableAllSkills);
        }));
    }

    [Theory]
    [InlineData(true, "(1 deferred calls, 0 main-thread fallbacks)", "Mod.Tally: deferred to the main thread")]
    [InlineData(false, "(0 deferred calls, 1 main-thread fallbacks)", "Mod.Tally: main-thread fallback")]
    public void AnotherModsUnsafeCallIsDeferredOrFallsBack(bool defer, string counts, string verdict)
    {
        using OtherMod mod = new OtherMod(Mod.Tally);
        using Game game = new Game($"[Compatibility]\nDefer Foreign Calls = {defer}\n[Debug]\nLog Analysis = true\n");
        Mod.Tallied = Mod.TalliedInParallel = 0;
        game.Tick((b, i) => b.statsDirty = true);
        Assert.Contains(counts, game.Log.ToString());
        Assert.Contains(verdict, game.Log.ToString());
        // With Log Analysis on, each call inside RecalculateStats is logged with its verdict.
        Assert.Contains("RecalculateStats, CharacterBody.HasBuff: safe", game.Log.ToString());
        Assert.Equal(8, Mod.Tallied);
        // All 8 tallies ran, and none of them on a worker, whether they were deferred or fell
        // back.
        Assert.Equal(0, Mod.TalliedInParallel);
    }

    [Fact]
    public void DeferredConstructorIsReplayedByBuildingTheObject()
    {
        Mod.Tallied = 0;
        var data = new HolyData();
        // A Method entry holds a ConstructorInfo and the argument 3, and replaying it with no
        // target builds Tallies(3), which raises Tallied to 3.
        data.Add(HolyData.Kind.Method, o: typeof(Mod.Tallies).GetConstructor(new[] { typeof(int) }), args: new object[] { 3 });
        ParallelRuntime.RunDeferred(null, data);
        Assert.Equal(3, Mod.Tallied);
    }

    [Fact]
    public void StatModsOfEachBodyStayItsOwnInParallel()
    {
        // Game names bodies "Body i", so this gives each body's index.
        static int Index(CharacterBody body) => int.Parse(body.gameObject.name.Substring("Body ".Length));
        RecalculateStatsAPI.StatHookEventHandler mods = (body, args) =>
        {
            // The values differ per body, so a mix-up between bodies run in parallel would change
            // their armor.
            args.baseHealthAdd = 10 * Index(body);
            args.armorAdd = Index(body);
        };
        RecalculateStatsAPI.GetStatCoefficients += mods;
        Mod.Seen.Clear();
        try
        {
            using OtherMod probe = new OtherMod(Mod.Probe);
            Game.AssertSameAsDisabled("", game =>
            {
                game.Tick((b, i) => b.statsDirty = true);
                foreach (CharacterBody b in game.Bodies)
                {
                    Assert.Equal(Index(b), b.armor);
                    Assert.Equal(Index(b), RecalculateStatsAPI.GetCustomStatsFromBody(b).armorAdd);
                }
            });
        }
        finally
        {
            // The event is static, so it is removed even when an assertion fails, to keep it out
            // of later tests.
            RecalculateStatsAPI.GetStatCoefficients -= mods;
        }
        Assert.Contains(true, Mod.Seen);
    }

    [Fact]
    public void MostBodiesFallingBackOver32BatchesWarnsOnceAndGoesSerial()
    {
        using OtherMod mod = new OtherMod(Mod.Tally);
        using OtherMod probe = new OtherMod(Mod.Probe);
        using Game game = new Game("[Compatibility]\nDefer Foreign Calls = false\n");
        // With deferral off, Tally makes every body fall back on each of the 40 ticks.
        for (int tick = 0; tick < 40; tick++) game.Tick((b, i) => b.statsDirty = true);
        string log = game.Log.ToString();
        Assert.Single(Regex.Matches(log, "recent stat recalculations needed the main thread"));
        // 256 is 8 bodies × 32 batches, the count in the test's name, even though 40 ticks ran.
        Assert.Contains("Most common causes: Mod.Tally -> writes shared static Mod.Tallied (256)", log);
        Mod.Seen.Clear();
        game.Tick((b, i) => b.statsDirty = true);
        // After the warning, batches run serially, so Probe never sees a worker.
        Assert.DoesNotContain(true, Mod.Seen);
    }

    [Fact]
    public void AfterUnloadTheGameRecalculatesByItself()
    {
        using Game game = new Game();
        CharacterBody body = game.Bodies[0];
        Object.Destroy(game.Plugin);
        game.Add(new GameObject("Run")).AddComponent<Run>();   // a later run doesn't bring the hook back
        float speed = body.moveSpeed;
        body.isSprinting = true;
        Assert.NotEqual(speed, body.moveSpeed);
        ParallelRuntime.skipTarget = body;
        body.RecalculateStats();
        Assert.Same(body, ParallelRuntime.skipTarget);   // no prologue consumed it
        // skipTarget is static, so it is cleared for later tests.
        ParallelRuntime.skipTarget = null;
        Assert.Equal(0, HookIntrospection.DetourCount(FixedUpdate));
    }
}
