/*
 * Checks the verdicts NativeAnalyzer gives for small static methods, and what
 * HookIntrospection.CheckHooks reports for a patched method. Each theory row names a method here,
 * a MaxDepth and the expected reason: a call path from the analyzed method that ends in what made
 * it unsafe, or null when the method should be accepted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Xunit;

namespace HolyHolyHoly.Tests;

public class AnalysisTests
{
    static int shared;
    /// <summary>
    /// Because this is ThreadStatic, each thread has its own copy, so the first row expects writing
    /// it to pass.
    /// </summary>
    [ThreadStatic] static int perThread;

    static void WritesThreadStatic() => perThread++;
    static void WritesStatic() => shared++;
    static void CallsWriter() => WritesStatic();
    /// <summary>
    /// Ping and Pong call each other, and the row for Ping expects the cycle to be accepted, not
    /// reported.
    /// </summary>
    static void Ping(int n) { if (n > 0) Pong(n - 1); }
    static void Pong(int n) { if (n > 0) Ping(n - 1); }
    static void PingWrites(int n) { if (n > 0) PongWrites(n - 1); }
    /// <summary>
    /// Only the base case writes the shared static, so the analyzer has to follow the cycle into
    /// PongWrites to find it.
    /// </summary>
    static void PongWrites(int n) { if (n > 0) PingWrites(n - 1); else shared = n; }
    [DllImport("libc")] static extern int getpid();
    static int CallsNative() => getpid();
    static void CallsDelegate(Action action) => action();
    /// <summary>
    /// With MaxDepth 1 the walk goes from Deep1 into Deep2 and stops at Deep3, so Deep1 is reported
    /// even though Deep3 only calls Ping.
    /// </summary>
    static void Deep1() => Deep2();
    static void Deep2() => Deep3();
    static void Deep3() => Ping(1);

    [Theory]
    [InlineData(nameof(WritesThreadStatic), 48, null)]
    [InlineData(nameof(Ping), 48, null)]
    [InlineData(nameof(CallsWriter), 48, "AnalysisTests.CallsWriter -> AnalysisTests.WritesStatic -> writes shared static AnalysisTests.shared")]
    [InlineData(nameof(PingWrites), 48, "AnalysisTests.PingWrites -> AnalysisTests.PongWrites -> writes shared static AnalysisTests.shared")]
    [InlineData(nameof(CallsNative), 48, "AnalysisTests.CallsNative -> native AnalysisTests.getpid")]
    [InlineData(nameof(CallsDelegate), 48, "AnalysisTests.CallsDelegate -> opaque delegate call Action.Invoke")]
    [InlineData(nameof(Deep1), 1, "AnalysisTests.Deep1 -> AnalysisTests.Deep2 -> call chain too deep to verify at AnalysisTests.Deep3")]
    public void AnalyzerFindsWhatIsUnsafeOnAWorker(string method, int maxDepth, string reason)
    {
        var analyzer = new NativeAnalyzer { MaxDepth = maxDepth };
        var verdict = analyzer.Analyze(Method(method));
        Assert.Equal(reason != null, verdict.Unsafe);
        Assert.Equal(reason, verdict.Reason);
    }

    static MethodInfo Method(string name) => typeof(AnalysisTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    static void Callee() { }
    static void Prefix() => shared++;
    static void KeepsIL(ILContext il) { }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) => code;

    [Fact]
    public void CheckHooksWalksHarmonyPatchesAndBlocksWhatItCantRead()
    {
        MethodInfo callee = Method(nameof(Callee));
        var harmony = new Harmony("tests.checkhooks");
        try
        {
            harmony.Patch(callee, prefix: new HarmonyMethod(Method(nameof(Prefix))));
            var extras = new List<MethodBase>();
            // A plain prefix gives no reason, and the prefix method comes back through extras
            // instead.
            Assert.Null(HookIntrospection.CheckHooks(callee, extras));
            Assert.Equal(new MethodBase[] { Method(nameof(Prefix)) }, extras);

            harmony.Patch(callee, transpiler: new HarmonyMethod(Method(nameof(Transpiler))));
            // Once a transpiler is added, the reason names the Harmony id that transpiled the
            // method.
            Assert.Equal("transpiled by tests.checkhooks", HookIntrospection.CheckHooks(callee, new List<MethodBase>()));
        }
        finally
        {
            // The patches are removed before the ILHook, so that case sees only the MonoMod hook.
            harmony.UnpatchAll("tests.checkhooks");
        }
        using (new ILHook(callee, KeepsIL))
        {
            // The reason names the assembly and the declaring type of the IL manipulator.
            Assert.Equal("IL-hooked by HolyHolyHoly.Tests (HolyHolyHoly.Tests.AnalysisTests)", HookIntrospection.CheckHooks(callee, new List<MethodBase>()));
        }
    }
}
