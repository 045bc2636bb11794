/*
 * Batches and parallelizes CharacterBody.RecalculateStats for a BepInEx plugin. IL hooks on
 * FixedUpdate, OnBodyStart and the isSprinting setter turn each RecalculateStats call into
 * Enqueue, which records the body in the shared static bodies/dirty collections. A coroutine
 * drains that queue after every fixed step: it runs the IL-patched copy of RecalculateStats across
 * threads with Parallel.For, then replays deferred work and other mods' hooks on the main thread
 * in batch order. Bodies that fail or bail are rolled back and recalculated serially.
 * HookIntrospection reads MonoMod's private hook maps through reflection to find the patched
 * method and to inspect other detours on a method.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using RoR2;
using BepInEx.Configuration;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;

namespace HolyHolyHoly {
    /// <summary>
    /// The hard dependency keeps the plugin from loading unless the recalculatestats module is
    /// present.
    /// </summary>
    [BepInPlugin(GUID, "HolyHolyHOLY", "1.1.1")]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    public class HolyPlugin : BaseUnityPlugin {
        public const string GUID = "xyz.cydanor.Holy";

        /// <summary>
        /// Set in Awake and read by the static Enqueue; while it is null, Enqueue just calls
        /// RecalculateStats directly.
        /// </summary>
        static HolyPlugin instance = null;
        /// <summary>
        /// Looked up in Awake; Batchify matches calls to it, and it is the method that recalcHook
        /// patches.
        /// </summary>
        static MethodInfo recalculateStats = null;
        /// <summary>
        /// Keys compare by object identity and RuntimeHelpers hash, never through
        /// UnityEngine.Object equality, so a body destroyed while queued can still be found and
        /// removed.
        /// </summary>
        static readonly Dictionary<CharacterBody, HolyData> bodies = new Dictionary<CharacterBody, HolyData>(new ReferenceComparer());
        /// <summary>
        /// Bodies queued since the last batch, in enqueue order; HolyData.queued keeps each body in
        /// it at most once.
        /// </summary>
        static readonly List<CharacterBody> dirty = new List<CharacterBody>();

        ConfigEntry<bool> enabledConfig;
        ConfigEntry<int> minimumBatch;
        /// <summary>
        /// Zero or negative becomes -1 in ParallelOptions, which places no limit on threads.
        /// </summary>
        ConfigEntry<int> maxThreads;

        /// <summary>
        /// Null until the game's onLoad fires and again after OnDestroy, which Refresh checks for.
        /// </summary>
        ILHook recalcHook;
        ILHook sprintHook;
        /// <summary>
        /// The generated method last read from recalcHook; worker is rebound only when this
        /// changes.
        /// </summary>
        MethodBase workerTarget;
        Action<CharacterBody> worker;
        /// <summary>
        /// True only while a worker is bound and RecalcPatcher.Healthy holds; gates both Enqueue
        /// and the parallel path.
        /// </summary>
        bool ready = false;
        /// <summary>
        /// Set by TrackFallbacks and cleared by Refresh, so a switch to serial lasts until the next
        /// run.
        /// </summary>
        bool serialFallback = false;
        /// <summary>
        /// These counters cover a window of 32 batches and are reset after each evaluation.
        /// </summary>
        int windowBatches = 0;
        int windowBodies = 0;
        int windowBails = 0;
        readonly Dictionary<int, int> windowBailSites = new Dictionary<int, int>();
        /// <summary>
        /// Holds at most 64 distinct keys; once full, LogOnce stays silent.
        /// </summary>
        readonly HashSet<string> loggedErrors = new HashSet<string>();

        void Awake() {
            instance = this;

            // Config entries are bound before the early returns so they still appear in the config
            // file when the mod stays off.
            enabledConfig = Config.Bind("General", "Enabled", true, "Recalculate character stats on worker threads. Turning this off makes the mod do nothing.");
            minimumBatch = Config.Bind("General", "Minimum Batch Size", 4, "Batches smaller than this are recalculated on the main thread, where thread overhead would outweigh the gain.");
            maxThreads = Config.Bind("General", "Max Threads", 0, "Upper limit on threads used per batch, 0 uses every core.");
            ConfigEntry<bool> deferForeign = Config.Bind("Compatibility", "Defer Foreign Calls", true,
                "Let other mods' RecalculateStats IL hooks/Harmony patches that touch main-thread-only code run right after the parallel part. " +
                "When off, bodies reaching such code are recalculated on the main thread instead (exact, but slower).");
            ConfigEntry<bool> logAnalysis = Config.Bind("Debug", "Log Analysis", false, "Log the verdict for every call inside RecalculateStats.");

            // Returning here installs no hooks at all, so the game runs unchanged.
            if (!enabledConfig.Value) {
                return;
            }
            // All four private MonoMod members must resolve; if any is missing, nothing is
            // installed.
            if (!HookIntrospection.Available) {
                Logger.LogError("Unrecognized MonoMod version, can't verify other mods' hooks. Staying disabled.");
                return;
            }

            recalculateStats = typeof(CharacterBody).GetMethod("RecalculateStats", BindingFlags.Instance | BindingFlags.Public);

            // Patcher settings are set before any hook is applied, since the manipulator reads
            // these statics.
            RsapiCompat.Init(Logger, true);
            RecalcPatcher.Init(Logger);
            RecalcPatcher.DeferForeignCalls = deferForeign.Value;
            RecalcPatcher.LogEverything = logAnalysis.Value;

            // Every RecalculateStats call inside these three methods is rewritten into Enqueue.
            IL.RoR2.CharacterBody.FixedUpdate += Batchify;
            IL.RoR2.CharacterMaster.OnBodyStart += Batchify;
            sprintHook = new ILHook(typeof(CharacterBody).GetProperty("isSprinting").GetSetMethod(), Batchify);

            // The RecalculateStats hook waits for game load, so hooks registered by then are
            // already in place.
            RoR2.RoR2Application.onLoad += InstallRecalculateHook;

            RoR2.Run.onRunStartGlobal += _ => Refresh();
            // A new stage drops every pending entry, and bodies still queued are not recalculated
            // by this plugin.
            RoR2.Stage.onStageStartGlobal += _ => {
                bodies.Clear();
                dirty.Clear();
            };

            // Started even before a hook exists; ProcessBatch does nothing while dirty is empty.
            StartCoroutine(BatchLoop());
        }

        void OnDestroy() {
            IL.RoR2.CharacterBody.FixedUpdate -= Batchify;
            IL.RoR2.CharacterMaster.OnBodyStart -= Batchify;
            // Disposing undoes the rewrite of the isSprinting setter.
            sprintHook?.Dispose();
            recalcHook?.Dispose();
            recalcHook = null;   // a later run's Refresh mustn't apply it again
            RsapiCompat.Unload();
            // With ready false, any Enqueue still reached falls back to a plain call.
            ready = false;
        }

        void InstallRecalculateHook() {
            ILHookConfig config = new ILHookConfig();
            config.ID = GUID;
            // Asks MonoMod to place this IL hook after all others, so the manipulator sees their
            // IL.
            config.After = new string[] { "*" };
            recalcHook = new ILHook(recalculateStats, RecalcPatcher.Manipulate, ref config);
            // Binds the freshly generated method as the worker.
            UpdateWorker();
        }

        void Refresh() {
            if (recalcHook == null) {
                return;
            }
            serialFallback = false;   // each run starts optimistic
            windowBatches = windowBodies = windowBails = 0;
            windowBailSites.Clear();
            RecalcPatcher.BeginSession();   // re-classify, patches come and go between runs
            recalcHook.Undo();
            recalcHook.Apply();          // re-reads the manipulator, which reads the statics
            UpdateWorker();
            Logger.LogInfo(ready
                ? $"RecalculateStats ready for parallel execution ({RecalcPatcher.DeferredSites} deferred calls, {RecalcPatcher.BailSites} main-thread fallbacks)."
                : "RecalculateStats will stay on the main thread this run, see earlier messages.");
        }

        /// <summary>
        /// GetILTarget returns the method MonoMod generated for the hooked RecalculateStats; it is
        /// bound as an open-instance Action&lt;CharacterBody&gt;, with the body passed as the first
        /// argument. A re-apply yields a new target, which triggers a rebind. If binding throws,
        /// worker stays null and ready becomes false.
        /// </summary>
        void UpdateWorker() {
            MethodBase target = HookIntrospection.GetILTarget(recalcHook);
            if (target != workerTarget) {
                workerTarget = target;
                worker = null;
                try {
                    // A DynamicMethod must be bound through its own CreateDelegate rather than
                    // Delegate.CreateDelegate.
                    if (target is DynamicMethod dynamicTarget) {
                        worker = (Action<CharacterBody>)dynamicTarget.CreateDelegate(typeof(Action<CharacterBody>));
                    } else if (target is MethodInfo methodTarget) {
                        worker = (Action<CharacterBody>)Delegate.CreateDelegate(typeof(Action<CharacterBody>), methodTarget);
                    }
                } catch (Exception e) {
                    Logger.LogError("Couldn't bind the patched RecalculateStats: " + e);
                }
            }
            ready = worker != null && RecalcPatcher.Healthy;
        }

        /**
            Replaces CharacterBody.RecalculateStats() calls with Enqueue.
        */
        static void Batchify(ILContext il) {
            // The instance already on the stack becomes Enqueue's single argument, so the
            // surrounding IL needs no other change.
            ILCursor c = new ILCursor(il);
            MethodInfo target = typeof(HolyPlugin).GetMethod("Enqueue");
            while (c.TryGotoNext(x => x.MatchCallOrCallvirt(recalculateStats))) {
                c.Next.OpCode = Mono.Cecil.Cil.OpCodes.Call;   // same stack, one arg
                c.Next.Operand = il.Import(target);
                // Steps past the rewritten instruction so the search resumes after it.
                c.Index += 1;
            }
        }

        public static void Enqueue(CharacterBody body) {
            // A nested call already on a worker thread, a missing run or a not-ready plugin all
            // recalculate immediately instead of queueing.
            if (instance == null || !instance.ready || ParallelRuntime.InParallel || !body || !Run.instance) {
                body.RecalculateStats();
                return;
            }
            if (!bodies.TryGetValue(body, out HolyData data)) {   // this hasn't been batched before
                bodies[body] = data = new HolyData();
            }
            // A body enqueued several times in one tick goes into dirty only once.
            if (!data.queued) {
                data.queued = true;
                dirty.Add(body);
            }
            body.statsDirty = false;   // stops the normal loop from still recalculating it
        }

        IEnumerator BatchLoop() {
            // WaitForFixedUpdate resumes after each physics step's FixedUpdate calls, so
            // everything queued during that step lands in one batch.
            WaitForFixedUpdate wait = new WaitForFixedUpdate();
            while (true) {
                yield return wait;   // pretty much clamping to tickrate
                try {
                    ProcessBatch();
                } catch (Exception e) {
                    Logger.LogError(e);
                }
            }
        }

        void ProcessBatch() {
            if (dirty.Count == 0) {
                return;
            }

            // The queue is copied and each queued flag reset, so a body enqueued again during this
            // batch goes into the next one.
            List<CharacterBody> batch = new List<CharacterBody>(dirty.Count);
            foreach (CharacterBody body in dirty) {
                if (bodies.TryGetValue(body, out HolyData d)) {
                    d.queued = false;
                }
                // Unity's overloaded bool check is false for destroyed bodies.
                if (body) {
                    batch.Add(body);
                } else {
                    // Destroyed while queued, don't pin it
                    bodies.Remove(body);
                }
            }
            dirty.Clear();
            if (batch.Count == 0) {
                return;
            }

            // Rebinds in case the hook's generated method changed since the last tick.
            UpdateWorker();
            RecalcPatcher.RunStaticConstructors();

            // Example: with Minimum Batch Size 4, a batch of 3 bodies is recalculated one by one
            // on the main thread.
            if (!ready || serialFallback || !Run.instance || batch.Count < minimumBatch.Value) {
                foreach (CharacterBody body in batch) {
                    RecalculateOnMainThread(body, null);
                }
            } else {
                // Main-thread preparation: per-body scratch state is reset, and level, maxHealth
                // and maxShield are snapshotted for a later rollback.
                HolyData[] datas = new HolyData[batch.Count];
                // Gravity is read once here so worker threads use the stored value instead of
                // calling Physics.
                ParallelRuntime.gravity = Physics.gravity.y;
                for (int i = 0; i < batch.Count; i += 1) {
                    CharacterBody body = batch[i];
                    HolyData data = datas[i] = bodies[body];
                    data.needsSync = false;
                    data.bailSite = 0;
                    data.error = null;
                    data.deferred.Clear();
                    data.prevLevel = body.level;
                    data.prevMaxHealth = body.maxHealth;
                    data.prevMaxShield = body.maxShield;
                    try {
                        _ = body.master;   // Before anything for another mod can populate it
                        RsapiCompat.Prepare(body, data);
                    } catch (Exception e) {
                        data.needsSync = true;
                        data.error = e;
                    }
                }

                // Copied to a local so every iteration uses the same delegate, even if the field
                // changes.
                Action<CharacterBody> run = worker;
                ParallelOptions options = new ParallelOptions();
                options.MaxDegreeOfParallelism = maxThreads.Value > 0 ? maxThreads.Value : -1;
                // Each index touches only its own HolyData and body; Enter and Exit bracket every
                // run, and Exit runs even when it throws.
                Parallel.For(0, batch.Count, options, i => {
                    HolyData data = datas[i];
                    if (data.needsSync) {
                        return;
                    }
                    ParallelRuntime.Enter(data);
                    try {
                        run(batch[i]);
                    } catch (BailException) {
                        data.needsSync = true;
                    } catch (Exception e) {
                        data.needsSync = true;
                        data.error = e;
                    } finally {
                        ParallelRuntime.Exit();
                    }
                });

                // Counted once per batch; a detour chain longer than one entry sends every
                // finished body through the direct call below.
                bool hooked = HookIntrospection.DetourCount(recalculateStats) > 1;
                int bails = 0;
                // Finishing runs on the main thread in batch order, so deferred effects apply in
                // the same sequence as the queue.
                for (int i = 0; i < batch.Count; i += 1) {
                    CharacterBody body = batch[i];
                    HolyData data = datas[i];
                    if (data.needsSync) {
                        bails += 1;
                        // TryGetValue leaves count at 0 for a new site, so the first hit stores 1.
                        windowBailSites.TryGetValue(data.bailSite, out int count);
                        windowBailSites[data.bailSite] = count + 1;
                        RecalculateOnMainThread(body, data);
                        continue;
                    }
                    try {
                        ParallelRuntime.RunDeferred(body, data);   // Main thread, in the original order
                        if (hooked) {
                            // Other mods' IL hooks and prefixes still run if RecalculateStats is called here in order, our own are skipped
                            ParallelRuntime.skipTarget = body;
                            try {
                                body.RecalculateStats();
                            } finally {
                                // Cleared in finally so that an exception never leaves later calls
                                // on this body skipped.
                                ParallelRuntime.skipTarget = null;
                            }
                        }
                    } catch (Exception e) {
                        LogOnce("Error while finishing a parallel stat recalculation", e);
                    }
                }
                // Bodies that bailed are counted here even if their main-thread redo also failed.
                TrackFallbacks(batch.Count, bails);
            }
        }

        /**
            Re-runs the whole method, from scratch, with the aborted attempt's fields put back first.
        */
        void RecalculateOnMainThread(CharacterBody body, HolyData abandoned) {
            // When abandoned is null (the serial path) this is a plain call. Otherwise the three
            // snapshotted fields are restored and stale deferred calls are dropped, so the rerun
            // starts from the pre-batch values.
            if (abandoned != null) {
                abandoned.deferred.Clear();
                body.level = abandoned.prevLevel;
                body.maxHealth = abandoned.prevMaxHealth;
                body.maxShield = abandoned.prevMaxShield;
            }
            try {
                body.RecalculateStats();
                // If it fails here too it's the original failing for the game, so nothing's changed for it anyway
                if (abandoned?.error != null) {
                    LogOnce("RecalculateStats failed on a worker thread but worked on the main thread", abandoned.error);
                }
            } catch (Exception e) {
                LogOnce("RecalculateStats threw", e);
            }
        }

        /**
            Gives up once most bodies are hitting a main thread fallback anyway, that's just a slower way to run it.
        */
        void TrackFallbacks(int count, int bails) {
            // Evaluated every 32 batches. Example: 200 bodies with 101 bails gives 202 > 200, so
            // serial mode starts; exactly half is not enough.
            windowBatches += 1;
            windowBodies += count;
            windowBails += bails;
            if (windowBatches < 32) {
                return;
            }
            if (windowBails * 2 > windowBodies) {
                serialFallback = true;
                // Lists the three most frequent bail sites with their counts.
                string top = string.Join("; ", windowBailSites
                    .OrderByDescending(p => p.Value)
                    .Take(3)
                    .Select(p => $"{RecalcPatcher.BailSiteName(p.Key)} ({p.Value})"));
                Logger.LogWarning($"{windowBails} of {windowBodies} recent stat recalculations needed the main thread, running them serially until the next run. Most common causes: {top}");
            }
            // The window resets whether or not the switch happened.
            windowBatches = windowBodies = windowBails = 0;
            windowBailSites.Clear();
        }

        /**
            440 bodies each failing on the same callvirt is much more log spam than it is information.
        */
        void LogOnce(string context, Exception e) {
            // Errors with the same context, exception type and message share one key, so a repeat
            // is skipped because Add returns false.
            string key = context + e.GetType().FullName + e.Message;
            if (loggedErrors.Count >= 64 || !loggedErrors.Add(key)) {
                return;
            }
            Logger.LogError($"{context}:\n{e}");
        }

        sealed class ReferenceComparer : IEqualityComparer<CharacterBody> {
            /// <summary>
            /// Casting to object bypasses UnityEngine.Object's == overload.
            /// </summary>
            public bool Equals(CharacterBody a, CharacterBody b) => (object)a == (object)b;
            public int GetHashCode(CharacterBody b) => RuntimeHelpers.GetHashCode(b);
        }
    }

    /// <summary>
    /// Treats two reflection objects for the same method as equal by comparing MethodHandle. Where
    /// reading the handle throws, Equals returns false and the hash falls back to the object's own.
    /// </summary>
    sealed class MethodComparer : IEqualityComparer<MethodBase> {
        public static readonly MethodComparer Instance = new MethodComparer();

        public bool Equals(MethodBase a, MethodBase b) {
            if ((object)a == (object)b) {
                return true;
            }
            if (a == null || b == null) {
                return false;
            }
            try {
                return a.MethodHandle == b.MethodHandle;
            } catch (Exception) {
                return false;
            }
        }

        public int GetHashCode(MethodBase m) {
            try {
                return m.MethodHandle.GetHashCode();
            } catch (Exception) {
                return m.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Every member here is read by name from MonoMod internals; Available reports whether all of
    /// them resolved.
    /// </summary>
    static class HookIntrospection {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        static readonly FieldInfo detourMap = typeof(Detour).GetField("_DetourMap", Any);
        static readonly FieldInfo ilHookMap = typeof(ILHook).GetField("_Map", Any);
        static readonly FieldInfo endpointMap = typeof(HookEndpointManager).GetField("HookEndpointMap", Any);
        static readonly PropertyInfo ilHookCtx = typeof(ILHook).GetProperty("_Ctx", Any);

        internal static bool InspectHarmony = true;
        /// <summary>
        /// One handle index per map field, discarded by BeginSession.
        /// </summary>
        static readonly Dictionary<FieldInfo, HandleIndex> indices = new Dictionary<FieldInfo, HandleIndex>();

        sealed class HandleIndex {
            /// <summary>
            /// -1 never matches a real count, so the first lookup always builds the index.
            /// </summary>
            public int count = -1;
            public readonly Dictionary<RuntimeMethodHandle, object> keys = new Dictionary<RuntimeMethodHandle, object>();
        }

        /**
            A failure here just turns the whole thing off rather than guessing.
        */
        public static bool Available => detourMap != null && ilHookMap != null && endpointMap != null && ilHookCtx != null;

        /// <summary>
        /// Reads the ILHook's context and returns the Target of its inner Detour, which is the
        /// generated replacement method.
        /// </summary>
        public static MethodBase GetILTarget(ILHook hook) {
            object ctx = ilHookCtx.GetValue(hook);
            if (ctx == null) {
                return null;   // Not applied yet
            }
            object detour = ctx.GetType().GetField("Detour", Any)?.GetValue(ctx);
            return (detour as Detour)?.Target;
        }

        public static int DetourCount(MethodBase method) {
            // Returns 0 when the method has no entry or the entry is not a collection.
            return Lookup(detourMap, method) is ICollection chain ? chain.Count : 0;
        }

        /**
            Whether the method is safe on another thread, null, or what blocks it.
        */
        public static string CheckHooks(MethodBase method, List<MethodBase> extras) {
            int detours = DetourCount(method);
            int countable = 0;   // detours that can be accounted for

            object ilHook = Lookup(ilHookMap, method);
            if (ilHook?.GetType().GetField("Chain", Any)?.GetValue(ilHook) is IEnumerable chain) {
                bool applied = false;
                foreach (ILHook hook in chain) {
                    if (!hook.IsApplied) {
                        continue;
                    }
                    applied = true;
                    Type owner = hook.Manipulator?.Method?.DeclaringType;
                    // IL hooks owned by Harmony's patcher or by this assembly are tolerated; any
                    // other applied IL hook rejects the method.
                    if (owner?.FullName == "HarmonyLib.Public.Patching.ManagedMethodPatcher") {
                        continue;
                    }
                    if (owner?.Assembly == typeof(HookIntrospection).Assembly) {
                        continue;
                    }
                    return $"IL-hooked by {Owner(hook.Manipulator)}";
                }
                if (applied) {
                    countable += 1;
                }
            }

            object endpoint = Lookup(endpointMap, method);
            if (endpoint?.GetType().GetField("HookMap", Any)?.GetValue(endpoint) is IDictionary hookMap) {
                foreach (DictionaryEntry entry in hookMap) {
                    if (!(entry.Key is Delegate target) || !(entry.Value is IEnumerable regs)) {
                        continue;
                    }
                    foreach (object reg in regs) {
                        if (reg is Hook hook) {
                            countable += 1;
                            // GetInvocationList adds each method of a multicast delegate.
                            foreach (Delegate d in target.GetInvocationList()) {
                                extras.Add(d.Method);
                            }
                        }
                    }
                }
            }

            if (detours > countable) {
                return "detoured by a hook that can't be inspected";
            }

            HarmonyLib.Patches info = InspectHarmony ? Harmony.GetPatchInfo(method) : null;
            if (info != null) {
                // Any transpiler rejects the method outright.
                if (info.Transpilers.Count > 0) {
                    return $"transpiled by {string.Join(", ", info.Transpilers.Select(p => p.owner))}";
                }
                extras.AddRange(info.Prefixes.Select(p => p.PatchMethod));
                extras.AddRange(info.Postfixes.Select(p => p.PatchMethod));
                extras.AddRange(info.Finalizers.Select(p => p.PatchMethod));
            }

            return null;
        }

        /// <summary>
        /// Formats the owner as "assembly (type)", or "unknown" when the declaring type cannot be
        /// read.
        /// </summary>
        public static string Owner(Delegate d) {
            if (d?.Method?.DeclaringType is Type type) {
                return type.Assembly.GetName().Name + " (" + type.FullName + ")";
            }
            return "unknown";
        }

        public static void BeginSession() {
            indices.Clear();
        }

        /**
            Looks the method up directly, then by MethodHandle through an index of the map's keys that is rebuilt whenever the map's size changes.
        */
        static object Lookup(FieldInfo mapField, MethodBase method) {
            // The map fields are static, hence the null instance; a value that is not an
            // IDictionary yields null.
            if (!(mapField.GetValue(null) is IDictionary map)) {
                return null;
            }
            // Locks on the map itself while reading it and rebuilding the index.
            lock (map) {
                if (map.Contains(method)) {
                    return map[method];
                }
                if (!indices.TryGetValue(mapField, out HandleIndex index)) {
                    indices[mapField] = index = new HandleIndex();
                }
                // The index is rebuilt only when the map's size has changed; keys whose
                // MethodHandle throws are left out.
                if (index.count != map.Count) {
                    index.keys.Clear();
                    foreach (DictionaryEntry entry in map) {
                        try {
                            if (entry.Key is MethodBase key) {
                                index.keys[key.MethodHandle] = key;
                            }
                        } catch (Exception) {
                        }
                    }
                    index.count = map.Count;
                }
                try {
                    // The lookup goes through the stored original key, because the map's own
                    // comparer may not match an equivalent MethodBase.
                    if (index.keys.TryGetValue(method.MethodHandle, out object key)) {
                        return map[key];
                    }
                } catch (Exception) {
                }
            }
            return null;
        }
    }
}
