// Stand-in for the game itself: its content and catalogs, the spawning of bodies, the frame step
// that the example and the tests share, and what the game made, kept for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Engi.EngiMissilePainter;
using EntityStates.Engi.EngiWeapon;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class RoR2Application
    {
        public static Action onLoad;
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new();

        public static string GetString(string token) => strings.GetValueOrDefault(token, token);
    }

    public static class BodyCatalog
    {
        public static readonly List<GameObject> allBodyPrefabs = new();
    }

    public static class MasterCatalog
    {
        public static readonly List<GameObject> masterPrefabs = new();

        public static GameObject FindMasterPrefab(string name) => masterPrefabs.Find(master => master.name == name);
    }

    public static class MissileUtils
    {
        public static void FireMissile(Vector3 position, CharacterBody attackerBody, ProcChainMask procChainMask,
            GameObject victim, float damage, bool crit, GameObject projectilePrefab, DamageColorIndex damageColorIndex,
            Vector3 initialDirection, float force, bool addMissileProc)
        {
            // Unlike the game's MissileUtils.FireMissile, which spawns a missile projectile, this
            // stub spawns nothing and only records the position, victim, damage and crit for tests
            // to read. The attacker, proc mask, prefab, colour, direction, force and proc flag are
            // ignored.
            Game.missiles.Add((position, victim, damage, crit));
        }
    }

    public struct ProcChainMask
    {
    }

    public enum DamageColorIndex
    {
        Default
    }

    public class Indicator
    {
        /// <summary>
        /// This stub's constructor keeps neither argument, unlike the game's Indicator, which
        /// stores the owner and visualizer prefab for when the indicator is made active, so no
        /// visualizer ever appears here.
        /// </summary>
        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
        }
    }

    public static class Game
    {
        /// <summary>
        /// Seconds of game time in a frame.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;

        public static readonly List<(GameObject master, Vector3 position, TeamIndex team)> summons = new();
        public static readonly List<(string name, Vector3 position)> projectiles = new();
        public static readonly List<(Vector3 position, GameObject target, float damage, bool crit)> missiles = new();
        private static readonly List<SkillDef> skillDefs = new();

        /// <summary>
        /// Makes the Engineer, one enemy, the turret masters and their skills, and puts the bodies
        /// at their addresses.
        /// </summary>
        public static void LoadContent()
        {
            foreach (var master in new[] { "EngiTurretMaster", "EngiWalkerTurretMaster", "EngiMonsterMaster" })
                MasterCatalog.masterPrefabs.Add(new GameObject(master));
            var grenades = Skill("EngiFireGrenade", "Bouncing Grenades", typeof(Idle));
            var mines = Skill("PlaceMine", "Pressure Mines", typeof(FireMines), 4);
            var spiderMines = Skill("PlaceSpiderMine", "Spider Mines", typeof(FireMines), 4);
            var shield = Skill("PlaceBubbleShield", "Bubble Shield", typeof(FireBubbleShield));
            var harpoons = Skill("EngiHarpoons", "Thermal Harpoons", typeof(Paint), 4);
            harpoons.stockToConsume = 0;
            var turret = Skill("PlaceTurret", "TR12 Gauss Auto-Turret", typeof(PlaceTurret), 2);
            var walkerTurret = Skill("PlaceWalkerTurret", "TR58 Carbonizer Turret", typeof(PlaceWalkerTurret), 2);
            var fireball = Skill("FireFireball", "Fireball", typeof(Idle));
            Skill("UnusedSkill", "Unused Skill", typeof(Idle));
            Body("RoR2/Base/Engi/EngiBody.prefab", "Engineer", new[] { grenades }, new[] { mines, spiderMines },
                new[] { shield, harpoons }, new[] { turret, walkerTurret });
            var lemurianFamily = new[] { fireball };
            Body("RoR2/Base/Lemurian/LemurianBody.prefab", "Lemurian", lemurianFamily, lemurianFamily);
        }

        /// <summary>
        /// Numbers the skills into the catalog, then fires onLoad, as the game does once it has
        /// loaded.
        /// </summary>
        public static void FinishLoading()
        {
            for (var i = 0; i < skillDefs.Count; i++) skillDefs[i].skillIndex = i;
            SkillCatalog._allSkillDefs = skillDefs.ToArray();
            RoR2Application.onLoad?.Invoke();
        }

        private static SkillDef Skill(string skillName, string displayName, Type activationState, int baseMaxStock = 1)
        {
            var skillDef = new SkillDef
            {
                skillName = skillName, skillNameToken = skillName.ToUpperInvariant() + "_NAME",
                activationState = activationState, baseMaxStock = baseMaxStock, baseRechargeInterval = 5f
            };
            Language.strings[skillDef.skillNameToken] = displayName;
            skillDefs.Add(skillDef);
            return skillDef;
        }

        private static void Body(string address, string displayName, params SkillDef[][] families)
        {
            var prefab = new GameObject(address.Split('/').Last().Replace(".prefab", ""));
            var body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = prefab.name.ToUpperInvariant() + "_NAME";
            Language.strings[body.baseNameToken] = displayName;
            var skills = families.Select(family => new GenericSkill(new SkillFamily
                { variants = family.Select(skillDef => new SkillFamily.Variant { skillDef = skillDef }).ToArray() })).ToArray();
            var skillLocator = prefab.AddComponent<SkillLocator>();
            skillLocator.primary = skills.ElementAtOrDefault(0);
            skillLocator.secondary = skills.ElementAtOrDefault(1);
            skillLocator.utility = skills.ElementAtOrDefault(2);
            skillLocator.special = skills.ElementAtOrDefault(3);
            BodyCatalog.allBodyPrefabs.Add(prefab);
            Addressables.assets[address] = prefab;
        }

        /// <summary>
        /// Makes a live body from the prefab at this address, sharing its skills; loadout holds the
        /// variant of each slot in turn.
        /// </summary>
        public static CharacterBody Spawn(string address, TeamIndex teamIndex, Vector3 aimOrigin, Vector3 aimDirection,
            bool isPlayerControlled, params int[] loadout)
        {
            var prefab = (GameObject)Addressables.assets[address];
            var gameObject = new GameObject(prefab.name);
            var body = gameObject.AddComponent<CharacterBody>();
            body.baseNameToken = prefab.GetComponent<CharacterBody>().baseNameToken;
            body.isPlayerControlled = isPlayerControlled;
            gameObject.AddComponent<TeamComponent>()._teamIndex = teamIndex;
            var inputBank = gameObject.AddComponent<InputBankTest>();
            inputBank.aimOrigin = aimOrigin;
            inputBank.aimDirection = aimDirection;
            gameObject.AddComponent<HealthComponent>();
            gameObject.AddComponent<HurtBox>();
            var stateMachine = gameObject.AddComponent<EntityStateMachine>();
            stateMachine.SetNextStateToMain();
            var prefabSkills = prefab.GetComponent<SkillLocator>();
            var skillLocator = gameObject.AddComponent<SkillLocator>();
            GenericSkill Slot(GenericSkill skill, int slot) =>
                skill == null ? null : new GenericSkill(skill.skillFamily, loadout.ElementAtOrDefault(slot), stateMachine);
            skillLocator.primary = Slot(prefabSkills.primary, 0);
            skillLocator.secondary = Slot(prefabSkills.secondary, 1);
            skillLocator.utility = Slot(prefabSkills.utility, 2);
            skillLocator.special = Slot(prefabSkills.special, 3);
            CharacterBody.instancesList.Add(body);
            return body;
        }

        /// <summary>
        /// Steps frames: each live body's skills recharge and its state machine runs.
        /// </summary>
        public static void Step(int frames)
        {
            for (var frame = 0; frame < frames; frame++)
            {
                foreach (var body in CharacterBody.instancesList.ToList())
                {
                    var skillLocator = body.GetComponent<SkillLocator>();
                    foreach (var skill in new[] { skillLocator.primary, skillLocator.secondary, skillLocator.utility, skillLocator.special })
                        skill?.RunRecharge(fixedDeltaTime);
                    body.GetComponent<EntityStateMachine>().FixedUpdate();
                }
            }
        }
    }
}
