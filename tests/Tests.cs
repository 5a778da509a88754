/*
 * Drives the plug-in through Host and checks what the game stub recorded: its summons, projectiles
 * and missiles, skill slots and config entries. Each test starts with Host.Player, which resets
 * every setting, clears the live bodies and the recorded lists, and spawns a fresh player. The
 * test then changes settings, presses a skill or runs Host.Pass for one frame with the auto-fire
 * gate open. All tests share one plug-in and the static game lists, so they rely on that reset and
 * on the assembly-wide switch that turns off parallel runs. Positions are compared as strings with
 * at most two decimals.
 */
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using ExamplePlugin.libs;
using RiskOfOptions;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;
using static RoR2.GenericSkill;

namespace DiyEngi.Tests
{
    public class StartTests
    {
        [Fact]
        public void SettingsAreBoundIntoTheMenuAndPersist()
        {
            Host.Player();
            // The test expects eighteen keys in bind order: seven general settings, the six
            // Engineer cooldowns, the override priority and the four slot sliders.
            Assert.Equal(new[]
                {
                    "TurretType", "AllyTurretType", "MissileSkillAutoUse", "MissileSkillUseType", "MinesAutoUse",
                    "FireOnMonsterPosition", "TurretPositionFix", "PressureMines_压力地雷", "SpiderMines_蜘蛛地雷",
                    "BubbleShield_泡泡护盾", "ThermalHarpoons_热力鱼叉", "TR12GaussAutoTurret_TR12高斯自动炮塔",
                    "TR58CarbonizerTurret_TR58碳化器炮塔", "skillOverridePriority", "primary", "secondary", "utility", "special"
                },
                ModSettingsManager.options.Select(option => option.entry.Key));
            Host.Plugin.turretPositionFix.Value = -3f;
            // A second ConfigFile on the same path reads what is on disk, so -3 shows the change
            // above was saved. The 3.5 is the value Host wrote to the cfg before loading, returned
            // in place of the default 8 passed here.
            var nextStart = new ConfigFile("BepInEx/config/top.norrivia.DiyEngi.cfg");
            Assert.Equal(-3f, nextStart.Bind("setting", "TurretPositionFix", 0f, "").Value);
            Assert.Equal(3.5f, nextStart.Bind("skillRechargeInterval", "PressureMines_压力地雷", 8f, "").Value);
        }

        [Fact]
        public void CooldownsLandInTheEngineersSkillDefsAndAStoredValueWins()
        {
            var skills = Host.Player().GetComponent<SkillLocator>();
            // The values come in variant order per slot: Pressure Mines, Spider Mines, Bubble
            // Shield, Thermal Harpoons, then both turrets. The stub gives every skill 5 s, so each
            // value here must have been written by the plug-in, and 3.5 is the stored value
            // beating the mines' default.
            Assert.Equal(new[] { 3.5f, 8f, 25f, 2.5f, 30f, 30f },
                new[] { skills.secondary, skills.utility, skills.special }
                    .SelectMany(skill => skill.skillFamily.variants.Select(variant => variant.skillDef.baseRechargeInterval)));
        }

        [Fact]
        public void SkillListNamesEachSkillByItsFirstBodyAndSlotAndDescribesTheSliders()
        {
            Host.Player();
            // The indices follow LoadContent's order: 0 grenades, 1 pressure mines, 2 spider
            // mines, 3 shield, 4 harpoons, 5 and 6 the turrets, 7 fireball, 8 the unused skill.
            // The fireball sits in both Lemurian slots but is named by primary, its first one. The
            // unused skill belongs to no body, so its line has no body or slot.
            Assert.Equal("1_Engineer_secondary_PlaceMine_Pressure Mines\n", DiyEngi.skillTextList[1]);
            Assert.Equal("7_Lemurian_primary_FireFireball_Fireball\n", DiyEngi.skillTextList[7]);
            Assert.Equal("8_UnusedSkill_Unused Skill\n", DiyEngi.skillTextList[8]);
            var plugin = Host.Plugin;
            foreach (var slider in new[] { plugin.primarySkillSetting, plugin.secondarySkillSetting, plugin.utilitySkillSetting, plugin.specialSkillSetting })
            {
                Assert.Equal(string.Concat(DiyEngi.skillTextList), slider.entry.Description);
                // The range 0 to 8 covers exactly the nine skill indices listed above.
                Assert.Equal((0f, 8f), (slider.config.min, slider.config.max));
            }
        }
    }

    public class TurretTests
    {
        /// <summary>
        /// A player-controlled placer takes turretConfig (walker), whatever its own skill. An AI
        /// placer on the player team takes allyTurretConfig, even when its special is the walker
        /// variant. The test also expects the plain turret when the ally setting names
        /// EngiMonsterMaster, and for a monster-team placer regardless of the ally setting.
        /// </summary>
        [Theory]
        [InlineData(true, TeamIndex.Player, TurretEnum.工程师普通机枪塔_EngiTurretMaster, 0, "EngiWalkerTurretMaster")]
        [InlineData(false, TeamIndex.Player, TurretEnum.工程师普通机枪塔_EngiTurretMaster, 1, "EngiTurretMaster")]
        [InlineData(false, TeamIndex.Player, TurretEnum.工程师_EngiMonsterMaster, 0, "EngiTurretMaster")]
        [InlineData(false, TeamIndex.Monster, TurretEnum.工程师移动炮塔_EngiWalkerTurretMaster, 0, "EngiTurretMaster")]
        public void TurretTypeFollowsThePlacersTeamAndControl(bool isPlayer, TeamIndex team, TurretEnum allyTurret,
            int special, string master)
        {
            var player = Host.Player(0, 0, 0, special);
            Host.Plugin.turretConfig.Value = TurretEnum.工程师移动炮塔_EngiWalkerTurretMaster;
            Host.Plugin.allyTurretConfig.Value = allyTurret;
            var placer = isPlayer ? player : Host.Spawn(Host.Engi, team, false, 0, 0, 0, special);
            Host.Press(placer.GetComponent<SkillLocator>().special);
            Assert.Equal(master, Assert.Single(Game.summons).master.name);
        }

        [Fact]
        public void PlacementTheGameWouldRefuseStaysOkAtTheHitPlusTheFix()
        {
            var player = Host.Player();
            Host.Plugin.turretPositionFix.Value = -3f;
            // The seeded entry takes index 0, so the turret this press places is summons[1]. The
            // aim from (0, 2, 0) along +z hits the wall at z 12, and the fix of -3 gives z 9.
            Game.summons.Add((null, new Vector3(0f, 2f, 9f), TeamIndex.Player));
            Host.Press(player.GetComponent<SkillLocator>().special);
            Assert.Equal("(0, 2, 9)", Game.summons[1].position.ToString());
            // Normalised, this aim points up and back, at about (0, 0.71, -0.71). The ground gives
            // distance -2 / 0.71 and the wall -12 / 0.71, both behind the origin, so nothing is
            // hit and the turret is expected at the aim origin.
            player.inputBank.aimDirection = new Vector3(0f, 1f, -1f);
            Host.Press(player.GetComponent<SkillLocator>().special);
            Assert.Equal("(0, 2, 0)", Game.summons[2].position.ToString());
        }
    }

    public class AutoFireTests
    {
        [Fact]
        public void SlotsTakeTheSliderSkillsAndAPriorityChangeRedoesAllFour()
        {
            var skills = Host.Player().GetComponent<SkillLocator>();
            var slots = new[] { skills.primary, skills.secondary, skills.utility, skills.special };
            Host.Plugin.primarySkillSetting.Value = 7f;
            Host.Plugin.secondarySkillSetting.Value = 2f;
            Host.Plugin.utilitySkillSetting.Value = 4f;
            Host.Plugin.specialSkillSetting.Value = 6f;
            // Each slider value is a skill index, so after the pass the slots are expected to hold
            // the skills numbered 7, 2, 4 and 6.
            Host.Pass();
            Assert.Equal(new[] { 7, 2, 4, 6 }, slots.Select(slot => slot.skillDef.skillIndex));
            Host.Plugin.skillOverridePrioritySetting.Value = SkillOverridePriority.Upgrade;
            Host.Pass();
            // The test's own overrides sit at Default, below the plug-in's, which are now at
            // Upgrade. skillDef sorts by priority and takes the last, so the slider skills still
            // win.
            foreach (var slot in slots) slot.SetSkillOverride(this, SkillCatalog.GetSkillDef(8), SkillOverridePriority.Default);
            Assert.Equal(new[] { 7, 2, 4, 6 }, slots.Select(slot => slot.skillDef.skillIndex));
            skills.GetComponent<EntityStateMachine>().SetNextStateToMain();
            Game.Step(1);
            Host.Plugin.skillOverridePrioritySetting.Value = SkillOverridePriority.Default;
            Host.Plugin.primarySkillSetting.Value = 0f;
            // Back at Default, the plug-in's new override is added after the test's index-8
            // overrides at the same priority. As the last one at that priority it wins, giving
            // index 0.
            Host.Pass();
            Assert.Equal(0, skills.primary.skillDef.skillIndex);
        }

        [Theory]
        [InlineData(AutoFirEngiMissileTypeEnum.single_单发, 1, 1)]
        [InlineData(AutoFirEngiMissileTypeEnum.all_并发, 1, 0)]
        [InlineData(AutoFirEngiMissileTypeEnum.all_并发, 4, 4)]
        public void HarpoonsFireEachChargeInSingleModeAndOnlyFullStockInAllMode(AutoFirEngiMissileTypeEnum type,
            int stock, int missiles)
        {
            // Loadout variant 1 in utility is the harpoons: four max stock and no stock spent on
            // activation. Turning mines off keeps the secondary from firing. In single mode one
            // charge gives one missile. In all mode one charge of four gives none and four give
            // four.
            var utility = Host.Player(0, 0, 1).GetComponent<SkillLocator>().utility;
            Host.Enemy(20f);
            Host.Plugin.autoFirEngiMissileTypeConfig.Value = type;
            Host.Plugin.autoFireEngiMinesConfig.Value = false;
            utility.stock = stock;
            Host.Pass();
            Assert.Equal(missiles, Game.missiles.Count);
        }

        [Theory]
        [InlineData(true, 100f, 1)]
        [InlineData(true, 0f, 0)]
        [InlineData(false, 0f, 1)]
        public void HarpoonsNeedALivingEnemyWithFireOnMonsterPosition(bool fireOnMaster, float health, int missiles)
        {
            var utility = Host.Player(0, 0, 1).GetComponent<SkillLocator>().utility;
            // With fireOnMaster on, an enemy at health 0 gets no missile. With it off, the pass
            // still fires one.
            Host.Enemy(20f).GetComponent<HealthComponent>().health = health;
            Host.Plugin.fireOnMasterConfig.Value = fireOnMaster;
            Host.Plugin.autoFireEngiMinesConfig.Value = false;
            utility.stock = 1;
            Host.Pass();
            Assert.Equal(missiles, Game.missiles.Count);
        }

        [Theory]
        [InlineData(true, true, 1)]
        [InlineData(false, true, 0)]
        [InlineData(false, false, 1)]
        public void MinesFireAtFullStockWithAnyUtilityWhileAnEnemyIsFound(bool enemy, bool fireOnMaster, int mines)
        {
            // Utility variant 0 is the bubble shield, not harpoons. Mines are expected only when
            // an enemy is found, or when fireOnMaster is off and no enemy is needed.
            Host.Player(0, 0, 0);
            if (enemy) Host.Enemy(20f);
            Host.Plugin.fireOnMasterConfig.Value = fireOnMaster;
            Host.Pass();
            Host.Pass();
            Assert.Equal(mines, Game.projectiles.Count);
        }

        [Fact]
        public void AutoFireRunsAtMostOncePer100Ms()
        {
            Host.Player();
            Host.Enemy(20f);
            // Setting the last time to now shuts the gate, and two frames place nothing. Moving it
            // back 100 ms opens it, and two frames give a single projectile.
            DiyEngi.lastAutoFireTime = DiyEngi.stopwatch.ElapsedMilliseconds;
            Game.Step(2);
            Assert.Empty(Game.projectiles);
            DiyEngi.lastAutoFireTime = DiyEngi.stopwatch.ElapsedMilliseconds - 100;
            Game.Step(2);
            Assert.Single(Game.projectiles);
        }
    }

    public class PlacementTests
    {
        /// <summary>
        /// The aim origin is (0, 2, 0). Aiming +z hits the wall at z 12, and the expected (0, 2,
        /// 10) lies 2 units short of it. Aiming -z hits nothing, so the expected position is the
        /// origin. Mines on a player with fireOnMaster and enemies are expected at (0, 1, 20), the
        /// aim origin of the nearer of the two enemies. Without enemies, or for an AI-controlled
        /// placer, they are expected at the player's own origin.
        /// </summary>
        [Theory]
        [InlineData(true, 1f, true, true, true, "(0, 2, 10)")]
        [InlineData(true, -1f, true, true, true, "(0, 2, 0)")]
        [InlineData(false, 1f, true, true, true, "(0, 1, 20)")]
        [InlineData(false, 1f, true, false, true, "(0, 2, 0)")]
        [InlineData(false, 1f, false, true, true, "(0, 2, 10)")]
        [InlineData(false, 1f, true, true, false, "(0, 2, 0)")]
        public void MinesAndShieldLandByTheRules(bool shield, float aimZ, bool fireOnMaster, bool enemies, bool isPlayer,
            string position)
        {
            var player = Host.Player();
            Host.Plugin.fireOnMasterConfig.Value = fireOnMaster;
            if (enemies)
            {
                Host.Enemy(30f);
                Host.Enemy(20f);
            }

            var body = isPlayer ? player : Host.Spawn(Host.Engi, TeamIndex.Player, false);
            body.inputBank.aimDirection = new Vector3(0f, 0f, aimZ);
            var skills = body.GetComponent<SkillLocator>();
            Host.Press(shield ? skills.utility : skills.secondary);
            Assert.Equal(position, Assert.Single(Game.projectiles).position.ToString());
        }

        [Theory]
        [InlineData(true, "(0, 1, 20)")]
        [InlineData(false, "(0, 2, 0)")]
        public void HarpoonsSpendEveryChargeAtOnce(bool fireOnMaster, string origin)
        {
            // Three charges give three missiles in one press. With fireOnMaster they are expected
            // to start at the nearer enemy's aim origin, (0, 1, 20), and target it. Without it
            // they start at the player's origin with no target.
            var player = Host.Player(0, 0, 1);
            Host.Plugin.fireOnMasterConfig.Value = fireOnMaster;
            Host.Enemy(30f);
            var nearest = Host.Enemy(20f);
            var utility = player.GetComponent<SkillLocator>().utility;
            utility.stock = 3;
            Host.Press(utility);
            Assert.Equal(3, Game.missiles.Count);
            Assert.All(Game.missiles, missile => Assert.Equal((origin, fireOnMaster ? nearest.gameObject : null),
                (missile.position.ToString(), missile.target)));
            // The harpoons' stockToConsume is 0, so ExecuteIfReady spends nothing. Stock reaching
            // 0 therefore comes from the state entered by the press, which has then returned to
            // Idle by the next frame.
            Assert.Equal(0, utility.stock);
            Game.Step(1);
            Assert.IsType<Idle>(player.GetComponent<EntityStateMachine>().state);
        }
    }
}
