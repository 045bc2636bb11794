/*
 * Builds a small game for plugin tests. It makes a temporary working directory holding the given
 * config, a loader object with the stats API plugin and HolyPlugin, the load event, a Run, a Stage
 * and masters with bodies, then runs one fixed step. Tick applies a per-body change and then runs
 * one FixedStep. Stats turns a body's stats into a single string so that two plays can be
 * compared. Game swaps the process-wide working directory, Console.Out and static state, so the
 * assembly turns off parallel tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HolyHolyHoly;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HolyHolyHoly.Tests;

// loads the plugin as the loader would, with the given config file, and plays a run of bodies
sealed class Game : IDisposable
{
    public readonly StringWriter Log = new StringWriter();
    public readonly List<CharacterBody> Bodies = new List<CharacterBody>();
    public readonly HolyPlugin Plugin;
    readonly TextWriter console = Console.Out;
    readonly string home = Environment.CurrentDirectory;
    readonly List<GameObject> scene = new List<GameObject>();

    public Game(string config = "", int bodies = 8)
    {
        // Each game gets a fresh temporary directory, so the config file holds only the given
        // text.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/" + HolyPlugin.GUID + ".cfg", config);
        Console.SetOut(Log);
        NetworkServer.active = true;
        RoR2Application.onLoad = null;   // the game loads once; earlier tests' plugins are gone
        GameObject loader = Add(new GameObject("BepInEx"));
        // AddComponent sends Awake at once, so this plugin has woken before HolyPlugin does.
        loader.AddComponent<RecalculateStatsPlugin>();
        Plugin = loader.AddComponent<HolyPlugin>();
        // Handlers that the plugins subscribed during Awake run here, as they would when the game
        // finishes loading.
        RoR2Application.onLoad?.Invoke();
        Add(new GameObject("Run")).AddComponent<Run>();
        Add(new GameObject("Stage")).AddComponent<Stage>();
        for (int i = 0; i < bodies; i++)
        {
            CharacterMaster master = Add(new GameObject("Master")).AddComponent<CharacterMaster>();
            // Levels cycle through 1, 2 and 3, so body 4 starts at level 2.
            master.level = 1 + i % 3;
            CharacterBody body = Add(new GameObject("Body " + i)).AddComponent<CharacterBody>();
            master.OnBodyStart(body);
            Bodies.Add(body);
        }
        Host.FixedStep();
    }

    public GameObject Add(GameObject o)
    {
        scene.Add(o);
        return o;
    }

    public void Tick(Action<CharacterBody, int> each = null)
    {
        for (int i = 0; i < Bodies.Count; i++) each?.Invoke(Bodies[i], i);
        Host.FixedStep();
    }

    public static string Stats(CharacterBody b) =>
        $"{b.level} {b.maxHealth} {b.maxShield} {b.healthComponent.health} {b.healthComponent.shield} {b.moveSpeed} {b.damage} " +
        $"{b.armor} {b.maxJumpHeight} {b.desiredScale} {b.sprintEffectActive} {b.levelUpEffectActive} {b.allSkillsDisabled}";

    // the same script played with the given config and with the plugin off
    public static void AssertSameAsDisabled(string config, Action<Game> script)
    {
        string[] Play(string settings)
        {
            using Game game = new Game(settings);
            script(game);
            return game.Bodies.Select(Stats).ToArray();
        }
        Assert.Equal(Play("[General]\nEnabled = false\n"), Play(config));
    }

    public void Dispose()
    {
        // Destroying each object sends OnDestroy to the behaviours that define one, before
        // Console.Out and the directory are restored.
        scene.ForEach(UnityEngine.Object.Destroy);
        Console.SetOut(console);
        Environment.CurrentDirectory = home;
    }
}

// another mod with an IL hook on RecalculateStats that calls its own method first
sealed class OtherMod : IDisposable
{
    readonly ILHook hook;

    public OtherMod(Action<CharacterBody> call)
    {
        // The cursor starts at the first instruction, so the body is pushed and the call runs
        // before the game's own code. Only the delegate's method is used, so it has to be a static
        // method taking a CharacterBody.
        hook = new ILHook(typeof(CharacterBody).GetMethod(nameof(CharacterBody.RecalculateStats)), il =>
            new ILCursor(il).Emit(OpCodes.Ldarg_0).Emit(OpCodes.Call, call.Method));
    }

    public void Dispose() => hook.Dispose();
}
