/*
 * Lets game code run a character body's recalculation on a worker thread. Each hook checks the
 * thread-static current data: on the main thread, where it is null, the hook does the real work at
 * once; inside a parallel run it queues a Deferred entry or throws BailException to abandon the
 * run. Enter must come before any hook on a worker and Exit after it. RunDeferred later replays
 * the queued entries on the main thread against the same HolyData.
 */
using RoR2;
using RoR2.Orbs;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;
using static HolyHolyHoly.HolyData;

namespace HolyHolyHoly;

public static class ParallelRuntime
{
    /// <summary>
    /// Each thread has its own copy, so it is null on the main thread and on any thread outside
    /// Enter and Exit.
    /// </summary>
    [ThreadStatic] private static HolyData current;
    public static bool InParallel => current != null;

    internal static void Enter(HolyData data) => current = data;
    internal static void Exit() => current = null;

    // body whose next ShouldSkip check answers true, once
    internal static CharacterBody skipTarget;

    public static bool ShouldSkip(CharacterBody body)
    {
        // Only the first check for the matching body returns true and clears the target; checks
        // for other bodies leave it set.
        if (skipTarget == null || !ReferenceEquals(skipTarget, body)) return false;
        skipTarget = null;
        return true;
    }

    public static void BailIfParallel(int site)
    {
        var data = current;
        if (data == null) return;
        // These fields are set before the throw so that whoever catches BailException can see that
        // the body must be redone on the main thread, and which gate asked for it.
        data.needsSync = true;
        data.bailSite = site;
        throw BailException.Instance;
    }

    public static void UpdateVisuals(CharacterBody body)
    {
        var data = current;
        if (data != null) data.Add(Kind.Visuals);
        else body.UpdateAllTemporaryVisualEffects();
    }

    public static void LevelChanged(CharacterBody body, float oldLevel, float newLevel)
    {
        var data = current;
        if (data != null) data.Add(Kind.Level, oldLevel, newLevel);
        else body.OnCalculatedLevelChanged(oldLevel, newLevel);
    }

    public static void SetDesiredScale(CharacterBody body, float value)
    {
        var data = current;
        if (data == null) { body.desiredScale = value; return; }
        // Off the main thread the field is not written; a changed value waits in a Scale entry
        // until RunDeferred applies it.
        if (value != body.desiredScale) data.Add(Kind.Scale, a: value);
        // unchanged: nothing to do even on the main thread
    }

    public static void DisableSkills(CharacterBody body)
    {
        // Off the main thread nothing happens unless the buff's presence disagrees with
        // allSkillsDisabled; in that case it bails with site -1.
        if (current == null) { body.HandleDisableAllSkillsDebuff(); return; }
        // where the state changes, only the main thread can handle it
        if (body.HasBuff(RoR2.DLC2Content.Buffs.DisableAllSkills) != body.allSkillsDisabled)
            BailIfParallel(-1);
    }

    public static float CalculateApex(float initialSpeed)
    {
        // Off the main thread the stored gravity value (default -30) is passed in place of the
        // single-argument overload.
        return current != null
            ? Trajectory.CalculateApex(initialSpeed, gravity)
            : Trajectory.CalculateApex(initialSpeed);
    }

    public static void InvokeRecalculateEvent(Action<CharacterBody> handlers, CharacterBody body)
    {
        var data = current;
        if (data != null) data.Add(Kind.Event, o: handlers);
        else handlers.Invoke(body);
    }

    public static bool HealthGate(CharacterBody body)
    {
        var data = current;
        // Off the main thread this queues a Health entry and returns false; the entry makes
        // RunDeferred call ApplyHealthDelta.
        if (data == null) return NetworkServer.active;
        data.Add(Kind.Health);
        return false;
    }

    public static void GetStatMods(CharacterBody body)
    {
        if (current == null) RsapiCompat.GetStatMods(body);
    }

    /// <summary>
    /// These read current without a null check, so they only work between Enter and Exit.
    /// </summary>
    public static object GetThreadStatMods() => current.statMods;

    public static object GetThreadCustomStats() => current.customStats;
    public static void SetThreadCustomStats(object value) => current.customStats = value;

    // defers a call to the method registered for `site`
    //
    // `stack` is the evaluation stack at the site: [instance?, args...]
    public static void DeferMethod(object[] stack, int site)
    {
        current.Add(Kind.Method, o: deferSites[site], args: stack);
    }

    // defers a delegate call: stack[last] (or stack[0]) is the Delegate
    public static void DeferDelegate(object[] stack, bool delegateLast)
    {
        // The delegate's position is kept in the float a (1 = last, 0 = first), since Deferred has
        // no bool field.
        current.Add(Kind.Delegate, a: delegateLast ? 1f : 0f, o: null, args: stack);
    }

    // replays the queued effects on the main thread, in the order they were queued
    internal static void RunDeferred(CharacterBody body, HolyData data)
    {
        // Entries run in queue order. If one throws, Clear is not reached and the list keeps its
        // entries.
        foreach (var d in data.deferred)
        {
            switch (d.kind)
            {
                case Kind.Health: ApplyHealthDelta(body, data); break;
                case Kind.Level: body.OnCalculatedLevelChanged(d.a, d.b); break;
                case Kind.Scale: body.desiredScale = d.a; break;
                case Kind.Visuals: body.UpdateAllTemporaryVisualEffects(); break;
                case Kind.Event: ((Action<CharacterBody>)d.o)(body); break;
                case Kind.Method: InvokeDeferredMethod((MethodBase)d.o, d.args); break;
                case Kind.Delegate: InvokeDeferredDelegate(d.args, d.a != 0f); break;
            }
        }
        data.deferred.Clear();
    }

    // rethrows the invoked method's own exception rather than the reflection wrapper
    private static void InvokeDeferredMethod(MethodBase m, object[] stack)
    {
        try
        {
            if (m.IsStatic) m.Invoke(null, stack);
            // A constructor site's stack holds only its arguments, so the call builds a new object.
            else if (m.IsConstructor) ((ConstructorInfo)m).Invoke(stack);
            else
            {
                // For an instance method stack[0] is the receiver: [obj, 5, "x"] becomes obj.M(5,
                // "x").
                var args = new object[stack.Length - 1];
                Array.Copy(stack, 1, args, 0, args.Length);
                m.Invoke(stack[0], args);
            }
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the inner exception's original stack
            // trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    private static void InvokeDeferredDelegate(object[] stack, bool delegateLast)
    {
        Delegate d;
        var args = new object[stack.Length - 1];
        // With delegateLast, [x, y, d] calls d(x, y); otherwise [d, x, y] does.
        if (delegateLast) { d = (Delegate)stack[stack.Length - 1]; Array.Copy(stack, 0, args, 0, args.Length); }
        else { d = (Delegate)stack[0]; Array.Copy(stack, 1, args, 0, args.Length); }
        try { d.DynamicInvoke(args); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    private static void ApplyHealthDelta(CharacterBody body, HolyData data)
    {
        if (!NetworkServer.active) return;
        HealthComponent hc = body.healthComponent;
        if (!hc) return;
        // The deltas are measured from the prev values saved in data. With prevMaxHealth 100 and
        // maxHealth 120, the body heals by 20. If maxHealth falls to 80 while health is 100,
        // health becomes max(100 - 20, 80) = 80.
        float dMax = body.maxHealth - data.prevMaxHealth;
        float dShield = body.maxShield - data.prevMaxShield;

        if (dMax > 0f) hc.Heal(dMax, default(ProcChainMask), false);
        else if (hc.health > body.maxHealth) hc.Networkhealth = Mathf.Max(hc.health + dMax, body.maxHealth);
        if (dShield > 0f) hc.RechargeShield(dShield);
        else if (hc.shield > body.maxShield) hc.Networkshield = Mathf.Max(hc.shield + dShield, body.maxShield);
        // Regainable health is capped at missing health after the changes above.
        if (hc.regainableHealth > hc.missingHealth) hc.NetworkregainableHealth = hc.missingHealth;
    }

    // gravity used for apex calculations off the main thread
    internal static float gravity = -30f;
    /// <summary>
    /// DeferMethod looks up its target here, using the site number as the index.
    /// </summary>
    internal static readonly List<MethodBase> deferSites = new List<MethodBase>();
}
