// Stand-in for the game (RoR2), which doesn't run here: the members the plugin and its hooks use,
// with a RecalculateStats that holds every step the plugin hooks and computes stats from base
// values, level, buffs and sprinting. Its engine effects go through the UnityEngine stand-in, so
// they throw off the main thread as the game's do. Hooked methods are NoInlining so a detour holds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// This BuffDef is empty, while the game's BuffDef is a ScriptableObject that carries the
    /// buff's settings.
    /// </summary>
    public class BuffDef { }

    public struct ProcChainMask { }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Warbanner = new BuffDef();
            public static readonly BuffDef AffixBlue = new BuffDef();
        }
    }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef DisableAllSkills = new BuffDef();
        }
    }

    public static class RoR2Application
    {
        // raised by the game once its content has loaded
        public static Action onLoad;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;

        void Awake()
        {
            instance = this;
            onRunStartGlobal?.Invoke(this);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;

        void Awake() => onStageStartGlobal?.Invoke(this);
    }

    public static class Trajectory
    {
        public static float CalculateApex(float initialSpeed) => CalculateApex(initialSpeed, Physics.gravity.y);

        public static float CalculateApex(float initialSpeed, float gravity) => initialSpeed * initialSpeed / (2f * -gravity);
    }

    public class CharacterMaster : MonoBehaviour
    {
        public float level = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBodyStart(CharacterBody body)
        {
            body.masterObject = gameObject;
            body.RecalculateStats();
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        public float shield;
        public float regainableHealth;

        public float missingHealth => body.maxHealth - health;
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        public float NetworkregainableHealth { set => regainableHealth = value; }

        void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Heal here only adds and clamps to maxHealth, ignoring procChainMask and nonRegen, while
        /// the game's Heal also applies item modifiers and works only on the server.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            float before = health;
            health = Math.Min(health + amount, body.maxHealth);
            return health - before;
        }

        public void RechargeShield(float value) => shield = Math.Min(shield + value, body.maxShield);
    }

    public class CharacterBody : MonoBehaviour
    {
        public float baseMaxHealth = 110f;
        public float levelMaxHealth = 33f;
        public float baseMoveSpeed = 7f;
        public float sprintingSpeedMultiplier = 1.45f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseJumpPower = 15f;
        public float baseArmor;

        public GameObject masterObject;
        public bool statsDirty;
        public float level;
        public float maxHealth;
        public float maxShield;
        public float moveSpeed;
        public float damage;
        public float armor;
        public float jumpPower;
        public float maxJumpHeight;
        public float desiredScale = 1f;
        public bool allSkillsDisabled;
        public event Action<CharacterBody> onRecalculateStats;

        CharacterMaster cachedMaster;
        bool sprinting;
        readonly List<BuffDef> buffs = new List<BuffDef>();
        GameObject levelUpEffect;
        GameObject sprintEffect;
        GameObject skillsDisabledEffect;

        public HealthComponent healthComponent { get; private set; }

        // filled on first use: looking it up is main-thread work
        public CharacterMaster master
        {
            get
            {
                if (!cachedMaster && masterObject) cachedMaster = masterObject.GetComponent<CharacterMaster>();
                return cachedMaster;
            }
        }

        public bool isSprinting
        {
            get => sprinting;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (sprinting != value)
                {
                    sprinting = value;
                    RecalculateStats();
                }
            }
        }

        // what the effects show, for whoever looks
        public bool levelUpEffectActive => levelUpEffect.activeSelf;
        public bool sprintEffectActive => sprintEffect.activeSelf;

        void Awake()
        {
            healthComponent = gameObject.AddComponent<HealthComponent>();
            levelUpEffect = new GameObject("LevelUpEffect");
            sprintEffect = new GameObject("SprintEffect");
            skillsDisabledEffect = new GameObject("SkillsDisabledEffect");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
        }

        public void AddBuff(BuffDef buff)
        {
            buffs.Add(buff);
            statsDirty = true;
        }

        public void RemoveBuff(BuffDef buff)
        {
            if (buffs.Remove(buff)) statsDirty = true;
        }

        public bool HasBuff(BuffDef buff) => buffs.Contains(buff);

        public void OnCalculatedLevelChanged(float oldLevel, float newLevel) => levelUpEffect.SetActive(newLevel > oldLevel);

        public void UpdateAllTemporaryVisualEffects() => sprintEffect.SetActive(isSprinting);

        public void HandleDisableAllSkillsDebuff()
        {
            bool disabled = HasBuff(DLC2Content.Buffs.DisableAllSkills);
            if (disabled == allSkillsDisabled) return;
            allSkillsDisabled = disabled;
            skillsDisabledEffect.SetActive(disabled);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            statsDirty = false;
            CharacterMaster characterMaster = master;
            float newLevel = characterMaster ? characterMaster.level : 1f;
            if (newLevel != level)
            {
                float oldLevel = level;
                level = newLevel;
                OnCalculatedLevelChanged(oldLevel, newLevel);
            }
            float oldMaxHealth = maxHealth;
            float oldMaxShield = maxShield;
            float levelBonus = level - 1f;
            float warbanner = HasBuff(RoR2Content.Buffs.Warbanner) ? 1.3f : 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levelBonus;
            maxShield = HasBuff(RoR2Content.Buffs.AffixBlue) ? maxHealth * 0.5f : 0f;
            HandleDisableAllSkillsDebuff();
            moveSpeed = baseMoveSpeed * (isSprinting ? sprintingSpeedMultiplier : 1f) * warbanner;
            damage = (baseDamage + levelDamage * levelBonus) * warbanner;
            armor = baseArmor;
            jumpPower = baseJumpPower;
            maxJumpHeight = Trajectory.CalculateApex(jumpPower);
            desiredScale = 1f + 0.05f * levelBonus;
            UpdateAllTemporaryVisualEffects();
            if (NetworkServer.active)
            {
                HealthComponent hc = healthComponent;
                float dMax = maxHealth - oldMaxHealth;
                float dShield = maxShield - oldMaxShield;
                if (dMax > 0f) hc.Heal(dMax, default(ProcChainMask), false);
                else if (hc.health > maxHealth) hc.Networkhealth = Mathf.Max(hc.health + dMax, maxHealth);
                if (dShield > 0f) hc.RechargeShield(dShield);
                else if (hc.shield > maxShield) hc.Networkshield = Mathf.Max(hc.shield + dShield, maxShield);
                if (hc.regainableHealth > hc.missingHealth) hc.NetworkregainableHealth = hc.missingHealth;
            }
            onRecalculateStats?.Invoke(this);
        }
    }
}

namespace RoR2.Orbs
{
    // the plugin imports this namespace and uses nothing in it
    public class OrbManager { }
}
