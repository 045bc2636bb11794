/*
 * Lets R2API's stat recalculation run off the main thread by rewriting, at runtime, the methods in
 * its assembly that read or write the StatMods and BodyCustomStats static fields. Init finds these
 * private members by reflection and binds delegates to the two lookup methods. It then byte-scans
 * each method body for the fields and hooks every match. Each hooked access uses the current
 * thread's scratch value when ParallelRuntime reports a parallel run, and the shared field
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using R2API;
using RoR2;

namespace HolyHolyHoly
{
    internal static class RsapiCompat
    {
        /// <summary>
        /// DeclaredOnly makes GetMethods return only members declared on each type, so walking
        /// every type in the assembly visits each method once.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private static FieldInfo statModsField;
        private static FieldInfo customStatsField;
        private static Action<CharacterBody> getStatMods;
        private static Func<CharacterBody, object> getCustomStats;
        public static bool Active { get; private set; }
        public static MethodInfo GetStatModsMethod { get; private set; }
        /// <summary>
        /// Records each method judged to touch the fields, whether or not a hook was installed for
        /// it.
        /// </summary>
        public static readonly HashSet<MethodBase> Patched = new HashSet<MethodBase>(MethodComparer.Instance);
        private static readonly List<ILHook> hooks = new List<ILHook>();

        public static void Init(ManualLogSource log, bool installHooks = true)
        {
            Type api = typeof(RecalculateStatsAPI);
            statModsField = api.GetField("StatMods", Any);
            customStatsField = api.GetField("BodyCustomStats", Any);
            GetStatModsMethod = api.GetMethod("GetStatMods", Any, null, new[] { typeof(CharacterBody) }, null);
            MethodInfo getCustomStatsMethod = api.GetMethod("GetCustomStatsFromBody", Any, null, new[] { typeof(CharacterBody) }, null);
            // If any member is missing, Init returns with Active false, so Prepare does nothing
            // and no hooks are installed.
            if (statModsField is null || customStatsField is null || GetStatModsMethod is null || getCustomStatsMethod is null)
            {
                log.LogWarning("R2API.RecalculateStats internals changed, can't make it thread safe.");
                return;
            }
            getStatMods = (Action<CharacterBody>)Delegate.CreateDelegate(typeof(Action<CharacterBody>), GetStatModsMethod);
            getCustomStats = (Func<CharacterBody, object>)Delegate.CreateDelegate(typeof(Func<CharacterBody, object>), getCustomStatsMethod);

            Type[] types;
            try
            {
                types = api.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Keeps the types that did load so the scan still covers them.
                types = e.Types.Where(t => t is not null).ToArray();
            }
            void Redirect(MethodBase m)
            {
                if (m.IsAbstract || m.ContainsGenericParameters || !TouchesScratch(m))
                    return;
                // Leaving GetStatMods unhooked keeps its field accesses on the real statics, which
                // Prepare reads right after calling it.
                if (m == GetStatModsMethod)
                    return;
                // With installHooks false, methods are only recorded in Patched.
                if (installHooks)
                    hooks.Add(new ILHook(m, RedirectScratch));
                Patched.Add(m);
            }
            foreach (Type type in types)
            {
                foreach (MethodInfo m in type.GetMethods(Any)) Redirect(m);
            }
            Active = true;
        }

        public static void Unload()
        {
            foreach (ILHook hook in hooks)
                hook.Dispose();
            hooks.Clear();
            Patched.Clear();
            Active = false;
        }

        public static void GetStatMods(CharacterBody body) => getStatMods(body);

        // Fills data with the statMods/customStats this body maps to.
        public static void Prepare(CharacterBody body, HolyData data)
        {
            if (!Active) return;
            // Runs first so the static StatMods holds this body's values when the next line reads
            // it.
            getStatMods(body);
            data.statMods = statModsField.GetValue(null);
            data.customStats = getCustomStats(body);
        }

        private static bool TouchesScratch(MethodBase m)
        {
            byte[] il;
            try { il = m.GetMethodBody()?.GetILAsByteArray(); }
            catch (Exception) { return false; }
            if (il is null) return false;
            int statModsToken = statModsField.MetadataToken;
            int customStatsToken = customStatsField.MetadataToken;
            // Raw byte scan: an ldsfld or stsfld opcode byte followed by a four-byte token equal
            // to either field's token counts, and the bound keeps those four bytes inside the
            // array. A chance match inside operand bytes only yields a hook in which
            // RedirectScratch rewrites nothing.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                if (il[i] != OpCodes.Ldsfld.Value && il[i] != OpCodes.Stsfld.Value) continue;
                int token = BitConverter.ToInt32(il, i + 1);
                if (token == statModsToken || token == customStatsToken) return true;
            }
            return false;
        }

        // Redirects StatMods and BodyCustomStats to the thread's scratch while running
        // in parallel, so RecalculateStats doesn't step on the main thread's own recalc.
        private static void RedirectScratch(ILContext il)
        {
            MethodInfo inParallel = typeof(ParallelRuntime).GetProperty("InParallel").GetGetMethod();
            // Iterates over a copy because the emits below insert into the instruction list.
            foreach (Instruction instr in il.Instrs.ToArray())
            {
                if (instr.OpCode != OpCodes.Ldsfld && instr.OpCode != OpCodes.Stsfld)
                    continue;
                if (instr.Operand is not FieldReference fr)
                    continue;
                FieldInfo field;
                try { field = fr.ResolveReflection(); }
                catch (Exception) { continue; }
                bool isStatMods = field == statModsField;
                bool isCustomStats = field == customStatsField;
                if (!isStatMods && !isCustomStats)
                    continue;
                bool isLoad = instr.OpCode == OpCodes.Ldsfld;
                if (!isLoad && isStatMods) // never seen anyone write StatMods
                    continue;

                // Reusing the existing instruction for the InParallel call keeps any branch that
                // targeted the field access landing at the start of the new sequence.
                instr.OpCode = OpCodes.Call;
                instr.Operand = il.Import(inParallel);
                ILCursor cur = new ILCursor(il).Goto(instr, MoveType.After);
                ILLabel parallel = cur.DefineLabel();
                ILLabel done = cur.DefineLabel();
                // For a load, the branch leaves either the field value or the thread's value. For
                // a store, the value sits under the bool, and once brtrue pops the bool, either
                // stsfld or SetThreadCustomStats consumes it.
                cur.Emit(OpCodes.Brtrue, parallel);
                cur.Emit(isLoad ? OpCodes.Ldsfld : OpCodes.Stsfld, fr);
                cur.Emit(OpCodes.Br, done);
                cur.MarkLabel(parallel);
                if (isLoad)
                {
                    cur.Emit(OpCodes.Call, typeof(ParallelRuntime).GetMethod(isStatMods
                        ? nameof(ParallelRuntime.GetThreadStatMods)
                        : nameof(ParallelRuntime.GetThreadCustomStats)));
                    // Casts to the field's declared type, so code after the access sees the type
                    // the original ldsfld produced.
                    cur.Emit(OpCodes.Castclass, il.Import(field.FieldType));
                }
                else
                    cur.Emit(OpCodes.Call, typeof(ParallelRuntime).GetMethod(nameof(ParallelRuntime.SetThreadCustomStats)));
                cur.MarkLabel(done);
            }
        }
    }
}
