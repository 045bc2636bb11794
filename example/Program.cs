// The host's part, as BepInEx and the game would play it: load R2API's plugin and then this one,
// finish loading, start a run and a stage, spawn bodies, and run fixed ticks in which the bodies
// gain and lose buffs, level up and sprint. Then one line of stats per body.
using System;
using System.Globalization;
using System.Linq;
using HolyHolyHoly;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
NetworkServer.active = true;
GameObject loader = new GameObject("BepInEx");
loader.AddComponent<RecalculateStatsPlugin>();
loader.AddComponent<HolyPlugin>();
RoR2Application.onLoad?.Invoke();
new GameObject("Run").AddComponent<Run>();
new GameObject("Stage").AddComponent<Stage>();

CharacterBody[] bodies = Enumerable.Range(0, 12).Select(i =>
{
    CharacterMaster master = new GameObject("Master " + i).AddComponent<CharacterMaster>();
    master.level = 1 + i % 3;
    CharacterBody body = new GameObject("Body " + i).AddComponent<CharacterBody>();
    master.OnBodyStart(body);
    return body;
}).ToArray();

BuffDef[] buffs = { RoR2Content.Buffs.Warbanner, RoR2Content.Buffs.AffixBlue, DLC2Content.Buffs.DisableAllSkills };
System.Random random = new System.Random(1);
for (int tick = 0; tick < 40; tick++)
{
    foreach (CharacterBody body in bodies)
    {
        switch (random.Next(8))
        {
            case 0: body.AddBuff(buffs[random.Next(buffs.Length)]); break;
            case 1: body.RemoveBuff(buffs[random.Next(buffs.Length)]); break;
            case 2: body.isSprinting = !body.isSprinting; break;
            case 3:
                body.master.level += 1;
                body.statsDirty = true;
                break;
        }
    }
    Host.FixedStep();
}

foreach (CharacterBody body in bodies)
{
    HealthComponent hc = body.healthComponent;
    Console.WriteLine($"{body.gameObject.name}: level {body.level}, health {hc.health:0.##}/{body.maxHealth:0.##}, " +
        $"shield {hc.shield:0.##}/{body.maxShield:0.##}, speed {body.moveSpeed:0.##}, damage {body.damage:0.##}, " +
        $"jump {body.maxJumpHeight:0.##}, scale {body.desiredScale:0.##}, sprint effect {body.sprintEffectActive}, " +
        $"level-up effect {body.levelUpEffectActive}, skills disabled {body.allSkillsDisabled}");
}
