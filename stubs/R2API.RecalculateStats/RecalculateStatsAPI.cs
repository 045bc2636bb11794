// Stand-in for R2API.RecalculateStats, another mod the plugin depends on, which isn't served: other
// mods add to a body's stats through GetStatCoefficients, and its own IL hook on RecalculateStats
// gathers them into StatMods and applies them, keeping each body's custom stats in BodyCustomStats.
using System.Runtime.CompilerServices;
using BepInEx;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine.Networking;

namespace R2API
{
    [BepInPlugin(PluginGUID, "R2API.RecalculateStats", "1.0.0")]
    public class RecalculateStatsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";

        void Awake() => RecalculateStatsAPI.SetHooks();
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            public float baseHealthAdd;
            public float healthMultAdd;
            public float baseShieldAdd;
            public float moveSpeedMultAdd;
            public float damageMultAdd;
            public float armorAdd;
        }

        // what the game's body has no field for, kept per body
        public class CustomStats
        {
            public float armorAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        static StatHookEventArgs StatMods;
        static CustomStats BodyCustomStats;
        static readonly ConditionalWeakTable<CharacterBody, CustomStats> customStats = new ConditionalWeakTable<CharacterBody, CustomStats>();
        static ILHook hook;

        internal static void SetHooks()
        {
            if (hook == null) hook = new ILHook(typeof(CharacterBody).GetMethod(nameof(CharacterBody.RecalculateStats)), HookRecalculateStats);
        }

        public static CustomStats GetCustomStatsFromBody(CharacterBody body) => customStats.GetOrCreateValue(body);

        static void GetStatMods(CharacterBody body)
        {
            StatMods = new StatHookEventArgs();
            BodyCustomStats = GetCustomStatsFromBody(body);
            GetStatCoefficients?.Invoke(body, StatMods);
        }

        // gathers the mods first, and applies them before the health change is worked out
        static void HookRecalculateStats(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Call, typeof(RecalculateStatsAPI).GetMethod(nameof(GetStatMods), BindingFlags));
            if (c.TryGotoNext(x => x.MatchCallOrCallvirt(typeof(NetworkServer).GetProperty(nameof(NetworkServer.active)).GetGetMethod())))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Call, typeof(RecalculateStatsAPI).GetMethod(nameof(ApplyStatMods), BindingFlags));
            }
        }

        static void ApplyStatMods(CharacterBody body)
        {
            StatHookEventArgs mods = StatMods;
            body.maxHealth = (body.maxHealth + mods.baseHealthAdd) * (1f + mods.healthMultAdd);
            body.maxShield += mods.baseShieldAdd;
            body.moveSpeed *= 1f + mods.moveSpeedMultAdd;
            body.damage *= 1f + mods.damageMultAdd;
            CustomStats custom = BodyCustomStats;
            custom.armorAdd = mods.armorAdd;
            body.armor += custom.armorAdd;
            BodyCustomStats = null;
        }

        const System.Reflection.BindingFlags BindingFlags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
    }
}
