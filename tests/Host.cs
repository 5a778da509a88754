using System.IO;
using ExamplePlugin.libs;
using RoR2;
using UnityEngine;
using Xunit;
using static RoR2.GenericSkill;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiyEngi.Tests
{
    /// <summary>
    /// Starts the game and the plug-in once, as the example does, with a cfg that stores one
    /// cooldown, on a stage with ground and a wall 12 units ahead of the player.
    /// </summary>
    public static class Host
    {
        public const string Engi = "RoR2/Base/Engi/EngiBody.prefab";
        public const string Lemurian = "RoR2/Base/Lemurian/LemurianBody.prefab";
        public static readonly DiyEngi Plugin;

        static Host()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/top.norrivia.DiyEngi.cfg", "[skillRechargeInterval]\nPressureMines_压力地雷 = 3.5\n");
            Game.LoadContent();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<DiyEngi>();
            Game.FinishLoading();
            Physics.planes.Add((new Vector3(0f, 0f, 0f), Vector3.up));
            Physics.planes.Add((new Vector3(0f, 0f, 12f), new Vector3(0f, 0f, -1f)));
        }

        /// <summary>
        /// Puts the settings back to their defaults, clears the stage and spawns the player facing
        /// the wall, in its main state.
        /// </summary>
        public static CharacterBody Player(params int[] loadout)
        {
            Plugin.turretConfig.Value = TurretEnum.工程师普通机枪塔_EngiTurretMaster;
            Plugin.allyTurretConfig.Value = TurretEnum.工程师普通机枪塔_EngiTurretMaster;
            Plugin.autoFireEngiMissileConfig.Value = true;
            Plugin.autoFireEngiMinesConfig.Value = true;
            Plugin.fireOnMasterConfig.Value = true;
            Plugin.autoFirEngiMissileTypeConfig.Value = AutoFirEngiMissileTypeEnum.single_单发;
            Plugin.turretPositionFix.Value = 0f;
            Plugin.primarySkillSetting.Value = 54f;
            Plugin.secondarySkillSetting.Value = 57f;
            Plugin.utilitySkillSetting.Value = 55f;
            Plugin.specialSkillSetting.Value = 58f;
            Plugin.skillOverridePrioritySetting.Value = SkillOverridePriority.Default;
            CharacterBody.instancesList.Clear();
            Game.summons.Clear();
            Game.projectiles.Clear();
            Game.missiles.Clear();
            var player = Spawn(Engi, TeamIndex.Player, true, loadout);
            CloseGate();
            Game.Step(1);
            return player;
        }

        public static CharacterBody Spawn(string address, TeamIndex team, bool isPlayer, params int[] loadout)
        {
            return Game.Spawn(address, team, new Vector3(0f, 2f, 0f), new Vector3(0f, 0f, 1f), isPlayer, loadout);
        }

        public static CharacterBody Enemy(float z)
        {
            return Game.Spawn(Lemurian, TeamIndex.Monster, new Vector3(0f, 1f, z), new Vector3(0f, 0f, -1f), false);
        }

        /// <summary>
        /// Steps one frame with the 100 ms gate of the auto-fire pass open, then shuts it.
        /// </summary>
        public static void Pass()
        {
            DiyEngi.lastAutoFireTime = -1000;
            Game.Step(1);
            CloseGate();
        }

        public static void CloseGate()
        {
            DiyEngi.lastAutoFireTime = long.MaxValue / 2;
        }

        /// <summary>
        /// Activates the skill and steps the frame that enters its state, with the gate shut.
        /// </summary>
        public static void Press(GenericSkill skill)
        {
            CloseGate();
            skill.ExecuteIfReady();
            Game.Step(1);
        }
    }
}
