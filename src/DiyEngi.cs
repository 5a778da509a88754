/*
 * A BepInEx plugin for Risk of Rain 2 that changes how the Engineer plays. It binds its settings
 * and shows them through RiskOfOptions, writes six configured cooldowns onto the Engineer body
 * prefab at startup, and builds four skill-index sliders once the game's catalogs have loaded. It
 * then hooks several entity states. Each FixedUpdate swaps the player's skills and can auto-fire
 * harpoons and mines. The hooks also move mines and bubble shields, choose which master a placed
 * turret spawns, and re-aim turret placement along the aim ray. The harpoon painter is made to
 * fire its whole stock at once. Several statics are shared across all bodies, including the
 * auto-fire clock and the last turret prefab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExamplePlugin.libs;
using HarmonyLib;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.Skills;
using EntityStates.Engi.EngiWeapon;
using EntityStates.Engi.EngiMissilePainter;
using static RoR2.GenericSkill;
using EntityStates;

namespace DiyEngi
{
    /// <summary>
    /// Only one instance is used, and Awake wires every hook to it. The hooks read its config
    /// entries on every call, so a setting changed in the options menu applies on the next call.
    /// The cooldown entries are the exception, since they are read only once in Awake.
    /// </summary>
    [BepInPlugin("top.norrivia.DiyEngi", "DiyEngi", "1.0.0")]
    public class DiyEngi : BaseUnityPlugin
    {
        /// <summary>
        /// HookPlaceTurret takes the part of the enum member name after the first underscore as the
        /// master prefab name to spawn, so every member name needs one.
        /// </summary>
        public ConfigEntry<TurretEnum> turretConfig;
        public ConfigEntry<TurretEnum> allyTurretConfig;
        public ConfigEntry<bool> autoFireEngiMissileConfig;
        public ConfigEntry<bool> autoFireEngiMinesConfig;
        /// <summary>
        /// Read by three code paths: the painter hook, the auto-fire pass and the mine position
        /// hook. When on, each runs its own nearest-enemy search and aims at what it finds.
        /// </summary>
        public ConfigEntry<bool> fireOnMasterConfig;
        public ConfigEntry<AutoFirEngiMissileTypeEnum> autoFirEngiMissileTypeConfig;
        /// <summary>
        /// The four skill sliders are only created in the RoR2Application.onLoad callback, so they
        /// stay null until the catalogs have loaded.
        /// </summary>
        public StepSliderOption primarySkillSetting;
        public StepSliderOption secondarySkillSetting;
        public StepSliderOption utilitySkillSetting;
        public StepSliderOption specialSkillSetting;
        public ConfigEntry<SkillOverridePriority> skillOverridePrioritySetting;
        public StepSliderOption pressureMinesCooldown;
        public StepSliderOption spiderMinesCooldown;
        public StepSliderOption bubbleShieldCooldown;
        public StepSliderOption thermalHarpoonsCooldown;
        public StepSliderOption gaussTurretCooldown;
        public StepSliderOption carbonizerTurretCooldown;
        public StepSliderOption turretPositionFix;
        /// <summary>
        /// Holds the priority last applied by AutoFireEngiMissile. The next pass compares it with
        /// the setting, and a change there re-applies all four overrides.
        /// </summary>
        public SkillOverridePriority skillOverridePriority;
        /// <summary>
        /// Holds one label per skill, indexed by skillIndex. It is filled in onLoad and joined into
        /// the slider descriptions.
        /// </summary>
        public static string[] skillTextList;
        public static ConfigFile RoRConfig { get; set; }
        /// <summary>
        /// Static and overwritten by every HookPlaceTurret call, whichever team the body is on.
        /// </summary>
        public static GameObject currentTurret { get; set; }
        public static DiyEngi Instance { get; set; }
        internal static new ManualLogSource Logger { get; set; }
        /// <summary>
        /// Loaded synchronously while the plugin is being constructed, because WaitForCompletion
        /// blocks until the prefab is available. Awake needs it ready to write the cooldowns.
        /// </summary>
        private GameObject engiBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Engi/EngiBody.prefab")
            .WaitForCompletion();
        /// <summary>
        /// Both values are static and shared by all bodies. lastAutoFireTime holds the stopwatch
        /// reading, in milliseconds, of the last auto-fire pass that got past the 100 ms throttle.
        /// </summary>
        public static Stopwatch stopwatch = Stopwatch.StartNew();
        public static long lastAutoFireTime = stopwatch.ElapsedMilliseconds;

        public void Awake()
        {
            RoRConfig = Config;
            Logger = base.Logger;

            // Sets the throttle clock to the time of plugin load, so the first pass can run about
            // 100 ms later.
            lastAutoFireTime = stopwatch.ElapsedMilliseconds;
            turretConfig = RoRConfig.Bind("setting", "TurretType", TurretEnum.工程师普通机枪塔_EngiTurretMaster,
                "怪物名称");
            allyTurretConfig = RoRConfig.Bind("setting", "AllyTurretType",
                TurretEnum.工程师普通机枪塔_EngiTurretMaster,
                "友军工程师炮塔");
            autoFireEngiMissileConfig = RoRConfig.Bind("setting", "MissileSkillAutoUse", true, "是否自动使用导弹");
            autoFireEngiMinesConfig = RoRConfig.Bind("setting", "MinesAutoUse", true, "是否自动使用地雷");
            fireOnMasterConfig = RoRConfig.Bind("setting", "FireOnMonsterPosition", true, "地雷和鱼叉是否生成在怪物身上");
            // An offset in units along the aim direction, from -20 to 20. DiyPlacementInfo adds it
            // to the raycast hit point.
            turretPositionFix = new StepSliderOption(
                Config.Bind("setting", "TurretPositionFix", 0f, "炮塔摆放位置视线方向前后调整距离,-20,20"),
                new StepSliderConfig
                {
                    min = -20f,
                    max = 20f,
                    increment = 1.0f
                });
            autoFirEngiMissileTypeConfig = RoRConfig.Bind("setting", "MissileSkillUseType",
                AutoFirEngiMissileTypeEnum.single_单发, "自动使用导弹发射类型");
            // The six cooldown sliders allow 0 to 50 seconds in 0.1 steps. Their values are
            // written to the prefab only once, below, so a change needs a game restart.
            pressureMinesCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "PressureMines_压力地雷", 8f,
                    "PressureMinesCooldown_压力地雷基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });

            spiderMinesCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "SpiderMines_蜘蛛地雷", 8f,
                    "SpiderMinesCooldown_蜘蛛地雷基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });
            bubbleShieldCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "BubbleShield_泡泡护盾", 25f,
                    "BubbleShieldCooldown_泡泡护盾基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });
            thermalHarpoonsCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "ThermalHarpoons_热力鱼叉", 2.5f,
                    "ThermalHarpoonsCooldown_热力鱼叉基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });
            gaussTurretCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "TR12GaussAutoTurret_TR12高斯自动炮塔", 30f,
                    "TR12GaussAutoTurretCooldown_TR12高斯自动炮塔基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });
            carbonizerTurretCooldown = new StepSliderOption(
                Config.Bind("skillRechargeInterval", "TR58CarbonizerTurret_TR58碳化器炮塔", 30f,
                    "TR58CarbonizerTurretCooldown_TR58碳化器炮塔基础冷却时间_needRestartGame需要重启游戏"),
                new StepSliderConfig
                {
                    min = 0f,
                    max = 50f,
                    increment = 0.1f
                });

            Harmony.CreateAndPatchAll(GetType());


            ModSettingsManager.AddOption(new ChoiceOption(turretConfig));
            ModSettingsManager.AddOption(new ChoiceOption(allyTurretConfig));
            ModSettingsManager.AddOption(new CheckBoxOption(autoFireEngiMissileConfig));
            ModSettingsManager.AddOption(new ChoiceOption(autoFirEngiMissileTypeConfig));
            ModSettingsManager.AddOption(new CheckBoxOption(autoFireEngiMinesConfig));
            ModSettingsManager.AddOption(new CheckBoxOption(fireOnMasterConfig));
            ModSettingsManager.AddOption(turretPositionFix);
            ModSettingsManager.AddOption(pressureMinesCooldown);
            ModSettingsManager.AddOption(spiderMinesCooldown);
            ModSettingsManager.AddOption(bubbleShieldCooldown);
            ModSettingsManager.AddOption(thermalHarpoonsCooldown);
            ModSettingsManager.AddOption(gaussTurretCooldown);
            ModSettingsManager.AddOption(carbonizerTurretCooldown);
            // Writes the cooldowns onto the skill defs of the Engineer prefab by variant order:
            // index 0 and 1 of the secondary, utility and special families. For example, the
            // default of 8 gives the first secondary variant a base recharge of 8 seconds.
            engiBody.GetComponent<SkillLocator>().secondary.skillFamily.variants[0].skillDef.baseRechargeInterval =
                pressureMinesCooldown.Value;
            engiBody.GetComponent<SkillLocator>().secondary.skillFamily.variants[1].skillDef.baseRechargeInterval =
                spiderMinesCooldown.Value;
            engiBody.GetComponent<SkillLocator>().utility.skillFamily.variants[0].skillDef.baseRechargeInterval =
                bubbleShieldCooldown.Value;
            engiBody.GetComponent<SkillLocator>().utility.skillFamily.variants[1].skillDef.baseRechargeInterval =
                thermalHarpoonsCooldown.Value;
            engiBody.GetComponent<SkillLocator>().special.skillFamily.variants[0].skillDef.baseRechargeInterval =
                gaussTurretCooldown.Value;
            engiBody.GetComponent<SkillLocator>().special.skillFamily.variants[1].skillDef.baseRechargeInterval =
                carbonizerTurretCooldown.Value;


            // Runs after the catalogs are filled, because the skill count, body prefabs and
            // language strings are only usable then. Everything that depends on skill indices is
            // therefore built here.
            RoR2Application.onLoad += () =>
            {
                // Sized by the skill catalog, so every skillIndex is a valid slot in the array.
                skillTextList = new string[SkillCatalog._allSkillDefs.Length];


                // Labels each skill as index_body_slot_name_localized name. A skill that several
                // bodies share keeps the label of the first body and slot that reached it, because
                // later passes only fill empty slots.
                foreach (var prefab in BodyCatalog.allBodyPrefabs)
                {
                    var skill = prefab.GetComponent<SkillLocator>();
                    var bodyPrefab = prefab.GetComponent<CharacterBody>();
                    if (skill == null || bodyPrefab == null) continue;

                    if (skill.primary != null && skill.primary.skillFamily != null)
                    {
                        var variants = skill.primary.skillFamily.variants;
                        if (variants != null)
                            for (var i = 0; i < variants.Length; i++)
                            {
                                var skillDef = variants[i].skillDef;
                                // A slot that is already filled is left alone. Primary is checked
                                // before secondary, utility and special for each body.
                                if (skillDef != null && skillTextList[skillDef.skillIndex] == null)
                                    skillTextList[skillDef.skillIndex] = skillDef.skillIndex + "_" +
                                                                         bodyPrefab.GetDisplayName() + "_primary_" +
                                                                         skillDef.skillName + "_" +
                                                                         Language.GetString(
                                                                             skillDef.skillNameToken) +
                                                                         "\n";
                            }
                    }

                    if (skill.secondary != null && skill.secondary.skillFamily != null)
                    {
                        var variants = skill.secondary.skillFamily.variants;
                        if (variants != null)
                            for (var i = 0; i < variants.Length; i++)
                            {
                                var skillDef = variants[i].skillDef;
                                if (skillDef != null && skillTextList[skillDef.skillIndex] == null)
                                    skillTextList[skillDef.skillIndex] = skillDef.skillIndex + "_" +
                                                                         bodyPrefab.GetDisplayName() + "_secondary_" +
                                                                         skillDef.skillName + "_" +
                                                                         Language.GetString(
                                                                             skillDef.skillNameToken) +
                                                                         "\n";
                            }
                    }

                    if (skill.utility != null && skill.utility.skillFamily != null)
                    {
                        var variants = skill.utility.skillFamily.variants;
                        if (variants != null)
                            for (var i = 0; i < variants.Length; i++)
                            {
                                var skillDef = variants[i].skillDef;
                                if (skillDef != null && skillTextList[skillDef.skillIndex] == null)
                                    skillTextList[skillDef.skillIndex] = skillDef.skillIndex + "_" +
                                                                         bodyPrefab.GetDisplayName() + "_utility_" +
                                                                         skillDef.skillName + "_" +
                                                                         Language.GetString(
                                                                             skillDef.skillNameToken) +
                                                                         "\n";
                            }
                    }

                    if (skill.special != null && skill.special.skillFamily != null)
                    {
                        var variants = skill.special.skillFamily.variants;
                        if (variants != null)
                            for (var i = 0; i < variants.Length; i++)
                            {
                                var skillDef = variants[i].skillDef;
                                if (skillDef != null && skillTextList[skillDef.skillIndex] == null)
                                    skillTextList[skillDef.skillIndex] = skillDef.skillIndex + "_" +
                                                                         bodyPrefab.GetDisplayName() + "_special_" +
                                                                         skillDef.skillName + "_" +
                                                                         Language.GetString(
                                                                             skillDef.skillNameToken) +
                                                                         "\n";
                            }
                    }
                }

                // Any skill that no body prefab lists still gets a label, just without a body or
                // slot part.
                foreach (var skillDef in SkillCatalog.allSkillDefs)
                {
                    if (skillTextList[skillDef.skillIndex] == null)
                        skillTextList[skillDef.skillIndex] = skillDef.skillIndex + "_" +
                                                             skillDef.skillName + "_" +
                                                             Language.GetString(skillDef.skillNameToken) + "\n";
                }

                // Joins all labels, one per line, into a single text. It is logged and then used
                // as the description of each of the four skill sliders, so the options list
                // index-to-skill.
                var result = "";
                for (var i = 0; i < skillTextList.Length; i++)
                {
                    result += skillTextList[i];
                }

                Logger.LogDebug(result);
                // Each slider holds a skill index from 0 to the last one in the catalog in steps of 1.
                // AutoFireEngiMissile converts it to int on every pass.
                primarySkillSetting = new StepSliderOption(Config.Bind("setting", "primary", 54f, result),
                    new StepSliderConfig
                    {
                        min = 0,
                        max = SkillCatalog._allSkillDefs.Length - 1,
                        increment = 1f
                    });
                secondarySkillSetting = new StepSliderOption(Config.Bind("setting", "secondary", 57f, result),
                    new StepSliderConfig
                    {
                        min = 0,
                        max = SkillCatalog._allSkillDefs.Length - 1,
                        increment = 1f
                    });
                utilitySkillSetting = new StepSliderOption(Config.Bind("setting", "utility", 55f, result),
                    new StepSliderConfig
                    {
                        min = 0,
                        max = SkillCatalog._allSkillDefs.Length - 1,
                        increment = 1f
                    });
                specialSkillSetting = new StepSliderOption(Config.Bind("setting", "special", 58f, result),
                    new StepSliderConfig
                    {
                        min = 0,
                        max = SkillCatalog._allSkillDefs.Length - 1,
                        increment = 1f
                    });
                // Bound here next to the sliders. AutoFireEngiMissile reads its Value on every
                // pass, so this entry must exist before that method runs.
                skillOverridePrioritySetting = RoRConfig.Bind("setting", "skillOverridePriority",
                    SkillOverridePriority.Default, "技能覆盖优先级");
                ModSettingsManager.AddOption(new ChoiceOption(skillOverridePrioritySetting));
                ModSettingsManager.AddOption(primarySkillSetting);
                ModSettingsManager.AddOption(secondarySkillSetting);
                ModSettingsManager.AddOption(utilitySkillSetting);
                ModSettingsManager.AddOption(specialSkillSetting);
            };
            // Turret choice and mine placement are changed by hooks on state entry. Auto-fire runs
            // as a hook on every entity state's FixedUpdate. The placement hook rewrites the IL of
            // GetPlacementInfo.
            On.EntityStates.Engi.EngiWeapon.PlaceTurret.OnEnter += HookPlaceTurret;
            IL.EntityStates.Engi.EngiWeapon.FireMines.OnEnter += HookMinePosition;
            On.EntityStates.EntityState.FixedUpdate += AutoFireEngiMissile;
            IL.EntityStates.Engi.EngiWeapon.PlaceTurret.GetPlacementInfo += DiyPlacementInfo;
            // Replaces the harpoon painter's targeting with an instant volley. Each charge in the
            // activating slot fires one missile at the moment the state is entered, and the state
            // then returns to main at once.
            On.EntityStates.Engi.EngiMissilePainter.Paint.OnEnter +=
                (orig, self) =>
                {
                    if (self.isAuthority)
                    {
                        // The base OnEnter runs only for bodies that are not player controlled.
                        // The target list, indicators and search are then created here in either
                        // case.
                        if (!self.characterBody.isPlayerControlled)
                        {
                            orig(self);
                        }

                        self.targetsList = new List<HurtBox>();
                        self.targetIndicators = new Dictionary<HurtBox, Paint.IndicatorInfo>();
                        self.stickyTargetIndicator =
                            new Indicator(base.gameObject, Paint.stickyTargetIndicatorPrefab);
                        self.search = new BullseyeSearch();

                        // The stock is read before it is all deducted, so the loop below fires
                        // once per charge. For example, a stock of 3 fires three missiles and
                        // leaves 0.
                        var stock = self.activatorSkillSlot.stock;
                        self.activatorSkillSlot.DeductStock(stock);
                        HurtBox hurtBox = null;
                        // Finds the nearest hurt box of any team that is unprotected from this
                        // body's team, within 2000 units in every direction, with line of sight
                        // ignored. With the setting off, hurtBox stays null.
                        if (fireOnMasterConfig.Value)
                        {
                            var aimRay = self.GetAimRay();
                            self.search.teamMaskFilter = TeamMask.GetUnprotectedTeams(self.teamComponent.teamIndex);
                            self.search.filterByLoS = false;
                            self.search.viewer = null;
                            self.search.searchOrigin = aimRay.origin;
                            self.search.searchDirection = aimRay.direction;
                            self.search.minDistanceFilter = 0f;
                            self.search.maxDistanceFilter = 2000;
                            self.search.sortMode = BullseyeSearch.SortMode.Distance;
                            self.search.minAngleFilter = 0f;
                            self.search.maxAngleFilter = 180f;
                            self.search.RefreshCandidates();
                            self.search.FilterOutGameObject(base.gameObject);
                            hurtBox = self.search.GetResults().FirstOrDefault();
                        }


                        // Each missile spawns at the target body's aim origin when a target was
                        // found, and otherwise at the shooter's own aim origin. Missiles with no
                        // target get a null target object.
                        while (stock-- > 0)
                        {
                            var position = self.inputBank.aimOrigin;
                            if (null != hurtBox)
                            {
                                position = hurtBox.healthComponent.body.inputBank.aimOrigin;
                            }

                            // Damage is the body's damage times Fire.damageCoefficient. Crit is
                            // rolled separately for each missile.
                            MissileUtils.FireMissile(position, self.characterBody, default,
                                hurtBox != null ? hurtBox.gameObject : null,
                                self.characterBody.damage * Fire.damageCoefficient, self.characterBody.RollCrit(),
                                Fire.projectilePrefab, DamageColorIndex.Default, Vector3.up, 0f, false);
                        }


                        // Ends the painter right away, so no painting phase follows the volley.
                        self.outer.SetNextStateToMain();
                    }
                };
        }

        /// <summary>
        /// Runs after the original FixedUpdate of every entity state. It only acts for a
        /// player-controlled body on the authority client, and passes the shared 100 ms throttle.
        /// It first syncs the four skill overrides with the sliders and then tries to auto-fire
        /// harpoons and mines.
        /// </summary>
        private void AutoFireEngiMissile(On.EntityStates.EntityState.orig_FixedUpdate orig, EntityState self)
        {
            orig(self);
            var skillLocator = self.skillLocator;
            // Returns early when the state has no skill locator, secondary or utility slot, or
            // skill def. Primary and special are fetched but not checked here.
            if (skillLocator == null) return;
            var primary = skillLocator.GetSkill(SkillSlot.Primary);
            var secondary = skillLocator.GetSkill(SkillSlot.Secondary);
            var utility = skillLocator.GetSkill(SkillSlot.Utility);
            var special = skillLocator.GetSkill(SkillSlot.Special);
            if (utility == null || secondary == null)
                return;
            var utilitySkillDef = utility.skillDef;
            var mineSkillDef = secondary.skillDef;
            if (utilitySkillDef == null || mineSkillDef == null) return;
            if (self.characterBody == null || !self.characterBody.isPlayerControlled ||
                !self.isAuthority)
                return;
            var now = stopwatch.ElapsedMilliseconds;
            // lastAutoFireTime is static and shared by every entity state, so across all bodies only
            // one FixedUpdate call per 100 ms gets past here. For example, with lastAutoFireTime at
            // 1000, a call at 1050 returns and one at 1120 proceeds.
            if ((lastAutoFireTime + 100) > now) return;
            lastAutoFireTime = now;

            // An override is re-applied when the priority setting has changed or the slot's
            // current skill differs from the slider. The current override, registered under this
            // plugin as source and the previous priority, is removed first. For example, with the
            // slider at 54 and the primary showing skill 12, skill 12's override is removed and
            // skill 54's is set.
            if (skillOverridePrioritySetting.Value != skillOverridePriority ||
                primary.skillDef.skillIndex != Convert.ToInt32(primarySkillSetting.Value))
            {
                skillLocator.primary.UnsetSkillOverride(this, SkillCatalog.GetSkillDef(primary.skillDef.skillIndex),
                    skillOverridePriority);

                skillLocator.primary.SetSkillOverride(this,
                    SkillCatalog.GetSkillDef(Convert.ToInt32(primarySkillSetting.Value)),
                    skillOverridePrioritySetting.Value);
            }

            if (skillOverridePrioritySetting.Value != skillOverridePriority ||
                secondary.skillDef.skillIndex != Convert.ToInt32(secondarySkillSetting.Value))
            {
                skillLocator.secondary.UnsetSkillOverride(this, SkillCatalog.GetSkillDef(secondary.skillDef.skillIndex),
                    skillOverridePriority);
                skillLocator.secondary.SetSkillOverride(this,
                    SkillCatalog.GetSkillDef(Convert.ToInt32(secondarySkillSetting.Value)),
                    skillOverridePrioritySetting.Value);
            }


            if (skillOverridePrioritySetting.Value != skillOverridePriority ||
                utility.skillDef.skillIndex != Convert.ToInt32(utilitySkillSetting.Value))
            {
                skillLocator.utility.UnsetSkillOverride(this, SkillCatalog.GetSkillDef(utility.skillDef.skillIndex),
                    skillOverridePriority);
                skillLocator.utility.SetSkillOverride(this,
                    SkillCatalog.GetSkillDef(Convert.ToInt32(utilitySkillSetting.Value)),
                    skillOverridePrioritySetting.Value);
            }

            if (skillOverridePrioritySetting.Value != skillOverridePriority ||
                special.skillDef.skillIndex != Convert.ToInt32(specialSkillSetting.Value))
            {
                skillLocator.special.UnsetSkillOverride(this, SkillCatalog.GetSkillDef(special.skillDef.skillIndex),
                    skillOverridePriority);
                skillLocator.special.SetSkillOverride(this,
                    SkillCatalog.GetSkillDef(Convert.ToInt32(specialSkillSetting.Value)),
                    skillOverridePrioritySetting.Value);
            }

            // Records the applied priority, so the next pass re-applies only if the setting
            // changes again or a slot drifts.
            skillOverridePriority = skillOverridePrioritySetting.Value;


            HurtBox targetHurtbox = null;
            if (fireOnMasterConfig.Value)
            {
                // Picks the nearest body that is neither neutral nor on the player
                // team, in any direction (180°) up to 2000 units, with line of sight
                // ignored. Both the harpoon and the mine branches below use it.
                var search = new BullseyeSearch();
                search.teamMaskFilter = TeamMask.allButNeutral;
                search.teamMaskFilter.RemoveTeam(TeamIndex.Player);
                search.filterByLoS = false;
                search.viewer = null;
                search.searchOrigin = self.inputBank.aimOrigin;
                search.searchDirection = self.inputBank.aimDirection;
                search.minDistanceFilter = 0f;
                search.maxDistanceFilter = 2000;
                search.sortMode = BullseyeSearch.SortMode.Distance;
                search.minAngleFilter = 0f;
                search.maxAngleFilter = 180f;
                search.RefreshCandidates();
                search.FilterOutGameObject(base.gameObject);
                targetHurtbox = search.GetResults().FirstOrDefault();
            }
            // Auto-fire for the utility slot only works while it holds the skill named
            // EngiHarpoons.
            if (null != utilitySkillDef && "EngiHarpoons".Equals(utilitySkillDef.skillName))
            {
                try
                {
                    if (self.isAuthority)
                    {
                        // With fireOnMaster on, it fires only while the search found a target that
                        // is alive. With it off, the target is ignored.
                        if (autoFireEngiMissileConfig.Value && (!fireOnMasterConfig.Value ||
                                                                (null != targetHurtbox &&
                                                                 targetHurtbox.healthComponent.alive)))
                        {
                            var value = autoFirEngiMissileTypeConfig.Value;
                            // Single mode passes the stock check with any non-negative stock, so
                            // ExecuteIfReady decides and each charge is spent as it becomes ready.
                            // All mode waits until the stock is full. Since the painter hook
                            // spends the whole stock on entry, this gives one large volley.
                            if (value == AutoFirEngiMissileTypeEnum.single_单发)
                            {
                                if (utility.stock >= 0)
                                {
                                    // This is written to the shared skill def, not to a copy, and
                                    // it stays false after the call.
                                    utility.skillDef.cancelSprintingOnActivation = false;
                                    utility.ExecuteIfReady();
                                }
                            }
                            else if (value == AutoFirEngiMissileTypeEnum.all_并发)
                            {
                                if (utility.stock >= utility.maxStock)
                                {
                                    utility.skillDef.cancelSprintingOnActivation = false;
                                    utility.ExecuteIfReady();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is written to the console and rethrown, so it leaves the
                    // FixedUpdate hook.
                    Console.WriteLine(e);
                    throw;
                }
            }


            if (null != mineSkillDef)
            {
                // Mine auto-fire works only while the secondary slot holds a skill named
                // PlaceSpiderMine or PlaceMine.
                if ("PlaceSpiderMine".Equals(mineSkillDef.skillName) ||
                    "PlaceMine".Equals(mineSkillDef.skillName))
                {
                    if (self.isAuthority && autoFireEngiMinesConfig.Value)
                    {
                        // With fireOnMaster on, mines fire only while the search above found an
                        // enemy.
                        if (!fireOnMasterConfig.Value || null != targetHurtbox)
                        {
                            try
                            {
                                // Fires only at full stock, so charges build up and are released
                                // together.
                                if (secondary.stock >= secondary.maxStock)
                                {
                                    secondary.skillDef.cancelSprintingOnActivation = false;
                                    secondary.ExecuteIfReady();
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e);
                                throw;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the spawn position in FireMines.OnEnter. Right after the first Ray.get_origin
        /// call, the original origin is popped. The state and local 0, which the delegate takes as
        /// the aim ray, are pushed, and the delegate's Vector3 is used in its place.
        /// FireBubbleShield shares this code and is handled inside the delegate.
        /// </summary>
        private void HookMinePosition(ILContext il)
        {
            ILCursor ilCursor = new ILCursor(il);
            ilCursor.GotoNext(MoveType.After,
                c => c.MatchCall<Ray>("get_origin")
            );


            {
                ilCursor.Emit(OpCodes.Pop);
                ilCursor.Emit(OpCodes.Ldarg_0);
                ilCursor.Emit(OpCodes.Ldloc_0);
                ilCursor.EmitDelegate<Func<FireMines, Ray, Vector3>>((mines, aimRay) =>
                {
                    // Bodies that are not player controlled keep the original origin.
                    if (!mines.characterBody.isPlayerControlled) return aimRay.origin;

                    // The bubble shield is checked before the fireOnMaster setting, so it always
                    // goes on the surface ahead. The raycast starts 2 units out along the aim and
                    // the hit point is pulled back 2 units. For example, with the origin at z 0,
                    // direction +z and a hit at z 20, the shield spawns at z 18.
                    if (mines is FireBubbleShield)
                    {
                        if (Physics.Raycast(new Ray(aimRay.origin + aimRay.direction * 2, aimRay.direction),
                                out var hitInfo))
                        {
                            return hitInfo.point - (aimRay.direction * 2);
                        }

                        return aimRay.origin;
                    }

                    // The same nearest-enemy search as in auto-fire, but from the aim ray. The
                    // mine spawns at the target body's aim origin, or at the original origin when
                    // no enemy is found.
                    if (fireOnMasterConfig.Value)
                    {
                        HurtBox targetHurtbox = null;
                        var search = new BullseyeSearch();
                        search.teamMaskFilter = TeamMask.allButNeutral;
                        search.teamMaskFilter.RemoveTeam(TeamIndex.Player);
                        search.filterByLoS = false;
                        search.viewer = null;
                        search.searchOrigin = aimRay.origin;
                        search.searchDirection = aimRay.direction;
                        search.minDistanceFilter = 0f;
                        search.maxDistanceFilter = 2000;
                        search.sortMode = BullseyeSearch.SortMode.Distance;
                        search.minAngleFilter = 0f;
                        search.maxAngleFilter = 180f;
                        search.RefreshCandidates();
                        search.FilterOutGameObject(base.gameObject);
                        targetHurtbox = search.GetResults().FirstOrDefault();
                        if (null != targetHurtbox)
                        {
                            return targetHurtbox.healthComponent.body.inputBank.aimOrigin;
                        }

                        return aimRay.origin;
                    }


                    // Without fireOnMaster, the raycast starts 5 units ahead and the mine lands 2
                    // units short of the hit point. With no hit it stays at the ray origin.
                    if (Physics.Raycast(new Ray(aimRay.origin + aimRay.direction * 5, aimRay.direction), out var info))
                    {
                        return info.point - (aimRay.direction * 2);
                    }

                    return aimRay.origin;
                });
            }
        }

        private void DiyPlacementInfo(ILContext il)
        {
            //覆盖自动瞄准
            ILCursor ilCursor = new ILCursor(il);
            // The three instructions store 0 into the y field of a local Vector3. Removing them
            // keeps that vector's vertical part.
            ilCursor.GotoNext(MoveType.Before,
                x => x.Match(OpCodes.Ldloca_S),
                x => x.Match(OpCodes.Ldc_R4, 0f),
                x => x.MatchStfld<Vector3>("y")
            );
            ilCursor.RemoveRange(3);

            // Finds where the placement info's ok field is first set to false. The cursor steps
            // onto the 0 constant and replaces it with 1, so ok starts as true.
            ilCursor.GotoNext(MoveType.Before,
                c => c.Match(OpCodes.Ldloca_S),
                c => c.Match(OpCodes.Ldc_I4_0),
                c => c.MatchStfld<PlaceTurret.PlacementInfo>("ok")
            );


            ilCursor.Index += 1;
            ilCursor.Remove();
            ilCursor.Emit(OpCodes.Ldc_I4_1);
            // The searches only move forward, so these patches must keep the order in which their
            // patterns appear in the method.
            ilCursor.GotoNext(MoveType.Before,
                c => c.MatchStfld<PlaceTurret.PlacementInfo>("position")
            );
            // Drops the position the method computed and uses the aim ray (local 0) instead. The
            // cast starts 5 units ahead, and the hit point is shifted along the aim direction by
            // TurretPositionFix. For example, a fix of -3 puts the turret 3 units back toward the
            // player. With no hit the turret stays at the ray origin.
            ilCursor.Emit(OpCodes.Pop);
            ilCursor.Emit(OpCodes.Ldloc_0);
            ilCursor.EmitDelegate<Func<Ray, Vector3>>(aimRay =>
            {
                if (Physics.Raycast(new Ray(aimRay.origin + aimRay.direction * 5, aimRay.direction), out var info))
                {
                    return info.point + (aimRay.direction * turretPositionFix.Value);
                }

                return aimRay.origin;
            });

            // Finds the branch on local 2's ok flag. Stepping 2 places the cursor before brfalse,
            // and the emitted pop and 0 replace the flag. The branch is therefore always taken,
            // and the code that runs when ok is true is skipped.
            ilCursor.GotoNext(c => c.MatchLdloc(2),
                c => c.MatchLdfld<PlaceTurret.PlacementInfo>("ok"),
                c => c.Match(OpCodes.Brfalse));
            ilCursor.Index += 2;
            ilCursor.Emit(OpCodes.Pop);
            ilCursor.Emit(OpCodes.Ldc_I4_0);
        }

        /// <summary>
        /// Chooses which master a placed turret spawns before the original OnEnter runs.
        /// Player-controlled bodies use TurretType, and other Player-team bodies use
        /// AllyTurretType. Bodies of any other team keep the prefab they already have.
        /// </summary>
        private void HookPlaceTurret(On.EntityStates.Engi.EngiWeapon.PlaceTurret.orig_OnEnter orig, PlaceTurret self)
        {
            try
            {
                // For example, 工程师普通机枪塔_EngiTurretMaster gives EngiTurretMaster, which is looked
                // up in the master catalog.
                var split = turretConfig.Value.ToString().Split('_');
                var turretName = split[1];
                currentTurret = MasterCatalog.FindMasterPrefab(turretName);
                if (self.characterBody.teamComponent._teamIndex == TeamIndex.Player)
                {
                    if (self.characterBody.isPlayerControlled)
                    {
                        self.turretMasterPrefab = currentTurret;
                    }
                    else
                    {
                        var split2 = allyTurretConfig.Value.ToString().Split('_');
                        turretName = split2[1];
                        // When the ally setting names EngiMonsterMaster, the ally's prefab is left
                        // as it was. currentTurret also keeps the player's choice in that case.
                        if (!turretName.Equals("EngiMonsterMaster"))
                        {
                            currentTurret = MasterCatalog.FindMasterPrefab(turretName);
                            self.turretMasterPrefab = currentTurret;
                        }
                    }
                }

                orig(self);
            }
            catch (Exception e)
            {
                // An exception is only written to the console and not rethrown. If it happens
                // before orig, the original OnEnter is skipped for that placement.
                Console.WriteLine(e);
            }
        }
    }
}
