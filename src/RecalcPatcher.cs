/*
 * Init must run first: it hooks the analyzer's verdicts, and Manipulate's error path logs through
 * it. BeginSession clears what one rewrite learned about callees. Manipulate runs Plan over each
 * instruction, applies the planned edits, then puts a ShouldSkip check at the top of the method.
 * Bail sites are numbered into bailNames and deferred calls are indexed into
 * ParallelRuntime.deferSites, so the numbers emitted into the IL stay valid only until the next
 * Manipulate clears both lists. RunStaticConstructors then runs the class constructors of every
 * type that planning and analysis recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using UnityEngine.Networking;

namespace HolyHolyHoly;

// rewrites RecalculateStats so it can run off the main thread: the game's main-thread-only steps
// go through ParallelRuntime, and every other call is kept when the analyzer finds it safe, deferred
// to the main thread when it is another mod's void call, or preceded by a bail to the main thread.
internal static class RecalcPatcher
{
    private static ManualLogSource log;

    // one analyzer per session, so each callee is walked once however often it is called
    private static readonly NativeAnalyzer analyzer = new NativeAnalyzer();
    // what CheckHooks found running alongside a callee: on-hooks and Harmony patches
    private static readonly Dictionary<MethodBase, List<MethodBase>> extras = new Dictionary<MethodBase, List<MethodBase>>(MethodComparer.Instance);
    // types the analysis touched, whose static constructors must not first run on a worker
    private static readonly HashSet<Type> touched = new HashSet<Type>();
    // bail site n is named by bailNames[n - 1]
    private static readonly List<string> bailNames = new List<string>();

    /// <summary>
    /// when false, every unsafe call gets a main-thread bail instead of being deferred
    /// </summary>
    public static bool DeferForeignCalls = true;
    /// <summary>
    /// only when set does Log write one line per analyzed call
    /// </summary>
    public static bool LogEverything;

    // true only once the whole rewrite went through
    public static bool Healthy { get; private set; }
    /// <summary>
    /// counts delegate invokes too, though they get no entry in deferSites
    /// </summary>
    public static int DeferredSites { get; private set; }
    public static int BailSites => bailNames.Count;

    public static void Init(ManualLogSource logger)
    {
        log = logger;
        // a non-null verdict settles the method; null gives no verdict of its own
        analyzer.Override = m =>
        {
            // R2API's methods that touch its scratch statics are redirected per thread
            if (RsapiCompat.Patched.Contains(m)) return NativeAnalyzer.Verdict.Safe;
            var found = new List<MethodBase>();
            string blocked = HookIntrospection.CheckHooks(m, found);
            if (blocked != null) return NativeAnalyzer.Verdict.No(NativeAnalyzer.Describe(m) + " is " + blocked);
            // hooks found running with m are kept so ExtraTargets can return them for m
            if (found.Count > 0) extras[m] = found;
            return null;
        };
        analyzer.ExtraTargets = m => extras.TryGetValue(m, out var found) ? found : Enumerable.Empty<MethodBase>();
        analyzer.OnTypeTouched = t => touched.Add(t);
    }

    public static void BeginSession()
    {
        // extras is cleared together with the analyzer so hooks found in an earlier session don't
        // stay attached to a method
        analyzer.Clear();
        extras.Clear();
        HookIntrospection.BeginSession();
    }

    public static void RunStaticConstructors()
    {
        foreach (var type in touched.ToArray())
        {
            // types with open generic parameters can't be initialized, so they are skipped
            if (type.ContainsGenericParameters) continue;
            // one that throws throws again where the game uses the type, on the main thread
            try { RuntimeHelpers.RunClassConstructor(type.TypeHandle); }
            catch (TypeInitializationException) { }
        }
        // emptied so the next session starts with no pending types
        touched.Clear();
    }

    /// <summary>
    /// 0 and -1 are reserved; a positive n reads bailNames[n - 1], e.g. after two bails site 2
    /// gives the second reason, while site 5 gives "site 5"
    /// </summary>
    public static string BailSiteName(int site)
    {
        if (site == 0) return "an exception on a worker thread";
        if (site == -1) return "a change of the skill-disabling debuff";
        return site <= bailNames.Count ? bailNames[site - 1] : "site " + site;
    }

    public static void Manipulate(ILContext il)
    {
        // reset first, so a failed rewrite leaves Healthy false and the counts of the last attempt
        // gone
        Healthy = false;
        DeferredSites = 0;
        bailNames.Clear();
        // cleared alongside bailNames because site numbers are handed out afresh for both lists
        ParallelRuntime.deferSites.Clear();
        try
        {
            var hooks = Hooks();
            // every change is decided before any is made, so a failure leaves the IL as it was
            var edits = new List<Action>();
            foreach (var instr in il.Instrs.ToArray())
            {
                var edit = Plan(il, instr, hooks);
                if (edit != null) edits.Add(edit);
            }
            // each edit rewrites its own instruction in place and only inserts after it, so an
            // edit doesn't disturb the instructions later edits point to
            foreach (var edit in edits) edit();

            // if (ParallelRuntime.ShouldSkip(this)) return;
            var first = il.Instrs[0];
            // a fresh cursor sits before the first instruction, so this check becomes the new
            // prologue and Brfalse falls through to the original start
            new ILCursor(il).Emit(OpCodes.Ldarg_0).Emit(OpCodes.Call, Runtime(nameof(ParallelRuntime.ShouldSkip)))
                .Emit(OpCodes.Brfalse, first).Emit(OpCodes.Ret);
            Healthy = true;
        }
        catch (Exception e)
        {
            log.LogError("Couldn't prepare RecalculateStats for worker threads, it stays on the main thread: " + e);
        }
    }

    // the game's main-thread-only steps, and the ParallelRuntime method each becomes
    private static Dictionary<MethodBase, string> Hooks()
    {
        // MethodComparer lets methods resolved from IL match these reflection lookups
        var body = typeof(CharacterBody);
        var hooks = new Dictionary<MethodBase, string>(MethodComparer.Instance)
        {
            [body.GetMethod(nameof(CharacterBody.UpdateAllTemporaryVisualEffects))] = nameof(ParallelRuntime.UpdateVisuals),
            [body.GetMethod(nameof(CharacterBody.OnCalculatedLevelChanged))] = nameof(ParallelRuntime.LevelChanged),
            [body.GetMethod(nameof(CharacterBody.HandleDisableAllSkillsDebuff))] = nameof(ParallelRuntime.DisableSkills),
            [typeof(Trajectory).GetMethod(nameof(Trajectory.CalculateApex), new[] { typeof(float) })] = nameof(ParallelRuntime.CalculateApex),
            [typeof(Action<CharacterBody>).GetMethod("Invoke")] = nameof(ParallelRuntime.InvokeRecalculateEvent),
            [typeof(NetworkServer).GetProperty(nameof(NetworkServer.active)).GetGetMethod()] = nameof(ParallelRuntime.HealthGate),
        };
        if (RsapiCompat.GetStatModsMethod != null)
            hooks[RsapiCompat.GetStatModsMethod] = nameof(ParallelRuntime.GetStatMods);
        return hooks;
    }

    private static Action Plan(ILContext il, Instruction instr, Dictionary<MethodBase, string> hooks)
    {
        // desiredScale stores are routed through SetDesiredScale, which takes the stfld's stack
        if (instr.OpCode == OpCodes.Stfld && instr.Operand is FieldReference stored &&
            stored.ResolveReflection() == typeof(CharacterBody).GetField(nameof(CharacterBody.desiredScale)))
        {
            return () => Replace(il, instr, nameof(ParallelRuntime.SetDesiredScale));
        }
        if (instr.OpCode == OpCodes.Stsfld)
        {
            // every static store records its type, but only shared statics get a bail
            var field = ((FieldReference)instr.Operand).ResolveReflection();
            touched.Add(field.DeclaringType);
            return NativeAnalyzer.IsSharedStatic(field) ? PlanBail(il, instr, "store", "writes shared static " + field.DeclaringType.Name + "." + field.Name) : null;
        }
        // only call, callvirt and newobj are analyzed; field loads are left alone
        if ((instr.OpCode != OpCodes.Call && instr.OpCode != OpCodes.Callvirt && instr.OpCode != OpCodes.Newobj) ||
            !(instr.Operand is MethodReference reference))
        {
            return null;
        }

        var method = reference.ResolveReflection();
        if (hooks.TryGetValue(method, out string hook))
        {
            // HealthGate needs the body, so the call itself becomes ldarg.0 and the call goes
            // after it, keeping the instruction as a branch target
            if (hook == nameof(ParallelRuntime.HealthGate))
            {
                // NetworkServer.active becomes HealthGate(this)
                return () =>
                {
                    instr.OpCode = OpCodes.Ldarg_0;
                    instr.Operand = null;
                    new ILCursor(il).Goto(instr, MoveType.After).Emit(OpCodes.Call, Runtime(hook));
                };
            }
            // the rest take the same stack
            return () => Replace(il, instr, hook);
        }
        if (method.DeclaringType != null) touched.Add(method.DeclaringType);

        var verdict = analyzer.Analyze(method);
        string name = NativeAnalyzer.Describe(method);
        if (!verdict.Unsafe)
        {
            Log(name, "safe");
            return null;
        }

        // a delegate Invoke counts as foreign whichever assembly declares the delegate type
        bool isDelegate = typeof(Delegate).IsAssignableFrom(method.DeclaringType) && method.Name == "Invoke";
        bool foreign = isDelegate || !IsOwnedByGame(method.DeclaringType?.Assembly);
        var slots = Slots(method, instr);
        // only void calls are deferred, as a deferred call has no result to leave on the stack
        if (DeferForeignCalls && foreign && slots != null && method is MethodInfo info && info.ReturnType == typeof(void))
        {
            int site = -1;
            if (!isDelegate)
            {
                // the index before Add, so deferSites[site] is this method; the first deferred
                // call gets site 0
                site = ParallelRuntime.deferSites.Count;
                ParallelRuntime.deferSites.Add(method);
            }
            DeferredSites += 1;
            Log(name, "deferred to the main thread, " + verdict.Reason);
            return () => Defer(il, instr, slots, site);
        }
        return PlanBail(il, instr, name, verdict.Reason);
    }

    private static Action PlanBail(ILContext il, Instruction instr, string name, string reason)
    {
        bailNames.Add(reason);
        // counted after Add, so sites start at 1 and 0 stays free for worker exceptions
        int site = bailNames.Count;
        Log(name, "main-thread fallback, " + reason);
        return () =>
        {
            // the first instruction keeps its place, so jumps to the call run the bail too
            var at = IsPrefixed(instr) ? instr.Previous : instr;
            var (op, operand) = (at.OpCode, at.Operand);
            // e.g. site 3 becomes ldc.i4 3, call BailIfParallel, then the original instruction
            // emitted again
            at.OpCode = OpCodes.Ldc_I4;
            at.Operand = site;
            new ILCursor(il).Goto(at, MoveType.After).Emit(OpCodes.Call, Runtime(nameof(ParallelRuntime.BailIfParallel))).Emit(op, operand);
        };
    }

    // if (InParallel) { Defer(new object[] { stack... }, site); } else { the call as it was }
    private static void Defer(ILContext il, Instruction instr, Type[] slots, int site)
    {
        var (op, operand) = (instr.OpCode, instr.Operand);
        instr.OpCode = OpCodes.Call;
        // the call becomes the InParallel test; on false the original op runs with its arguments
        // still on the stack
        instr.Operand = il.Import(typeof(ParallelRuntime).GetProperty(nameof(ParallelRuntime.InParallel)).GetGetMethod());
        var c = new ILCursor(il).Goto(instr, MoveType.After);
        var asCalled = c.DefineLabel();
        var done = c.DefineLabel();
        c.Emit(OpCodes.Brfalse, asCalled);
        var temps = slots.Select(t => new VariableDefinition(il.Import(t))).ToArray();
        foreach (var temp in temps) il.Body.Variables.Add(temp);
        // arguments are popped last first, since the last one is on top; for void M(int) on T, the
        // int goes to temps[1], then the T to temps[0]
        for (int i = temps.Length - 1; i >= 0; i--) c.Emit(OpCodes.Stloc, temps[i]);
        c.Emit(OpCodes.Ldc_I4, temps.Length).Emit(OpCodes.Newarr, typeof(object));
        // the array is filled in call order with value types boxed, giving [T, boxed int]
        for (int i = 0; i < temps.Length; i++)
        {
            c.Emit(OpCodes.Dup).Emit(OpCodes.Ldc_I4, i).Emit(OpCodes.Ldloc, temps[i]);
            if (slots[i].IsValueType) c.Emit(OpCodes.Box, slots[i]);
            c.Emit(OpCodes.Stelem_Ref);
        }
        // delegates pass 0 since they have no deferSites entry
        if (site < 0) c.Emit(OpCodes.Ldc_I4_0).Emit(OpCodes.Call, Runtime(nameof(ParallelRuntime.DeferDelegate)));
        else c.Emit(OpCodes.Ldc_I4, site).Emit(OpCodes.Call, Runtime(nameof(ParallelRuntime.DeferMethod)));
        c.Emit(OpCodes.Br, done);
        c.MarkLabel(asCalled);
        c.Emit(op, operand);
        c.MarkLabel(done);
    }

    // the types on the stack at the call, [instance?, args...], or null where they can't be boxed
    private static Type[] Slots(MethodBase method, Instruction instr)
    {
        // constructors and prefixed calls are never deferred, and a value-type receiver is passed
        // by address, so it can't be boxed
        if (IsPrefixed(instr) || method.IsConstructor) return null;
        var slots = method.GetParameters().Select(p => p.ParameterType).ToList();
        if (!method.IsStatic)
        {
            if (method.DeclaringType.IsValueType) return null;
            slots.Insert(0, method.DeclaringType);
        }
        // by-ref and pointer arguments can't be stored in an object array
        return slots.Any(t => t.IsByRef || t.IsPointer) ? null : slots.ToArray();
    }

    private static void Replace(ILContext il, Instruction instr, string hook)
    {
        // the instruction object is kept, so branches into it still land on the hook
        instr.OpCode = OpCodes.Call;
        instr.Operand = il.Import(Runtime(hook));
    }

    private static void Log(string name, string verdict)
    {
        if (LogEverything) log.LogInfo("RecalculateStats, " + name + ": " + verdict);
    }

    private static bool IsPrefixed(Instruction instr) => instr.Previous?.OpCode.OpCodeType == OpCodeType.Prefix;

    private static bool IsOwnedByGame(Assembly asm)
    {
        // a null assembly gets an empty name; only the game's assembly, the BCL and Unity count as
        // the game's
        string name = asm?.GetName().Name ?? "";
        return asm == typeof(CharacterBody).Assembly || NativeAnalyzer.IsBcl(name) || NativeAnalyzer.IsUnity(name);
    }

    private static MethodInfo Runtime(string name) => typeof(ParallelRuntime).GetMethod(name);
}
