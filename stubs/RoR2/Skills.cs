// Stand-in for the game's skills: skill definitions, families and catalog, and a body's skill slots
// with stock, recharge and overrides.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.Skills;

namespace RoR2.Skills
{
    public class SkillDef
    {
        public string skillName;
        public string skillNameToken;
        public int skillIndex;
        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool cancelSprintingOnActivation = true;

        /// <summary>
        /// The state that activating the skill puts on the body's weapon state machine.
        /// </summary>
        public Type activationState;
    }

    public class SkillFamily
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants;
    }

    public static class SkillCatalog
    {
        public static SkillDef[] _allSkillDefs = Array.Empty<SkillDef>();

        public static IEnumerable<SkillDef> allSkillDefs => _allSkillDefs;

        public static SkillDef GetSkillDef(int skillIndex)
        {
            return skillIndex >= 0 && skillIndex < _allSkillDefs.Length ? _allSkillDefs[skillIndex] : null;
        }
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        Primary,
        Secondary,
        Utility,
        Special
    }

    public class SkillLocator : UnityEngine.MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill GetSkill(SkillSlot skillSlot)
        {
            return skillSlot switch
            {
                SkillSlot.Primary => primary,
                SkillSlot.Secondary => secondary,
                SkillSlot.Utility => utility,
                _ => special
            };
        }
    }

    public class GenericSkill
    {
        public enum SkillOverridePriority
        {
            Default,
            Upgrade
        }

        public readonly SkillFamily skillFamily;
        private readonly SkillDef baseSkill;
        private readonly EntityStateMachine stateMachine;
        private readonly List<(object source, SkillDef skillDef, SkillOverridePriority priority)> overrides = new();
        private float rechargeStopwatch;
        public int stock;

        /// <summary>
        /// A slot with the family's variant that the body's loadout chose, at full stock; a
        /// prefab's slot has no state machine.
        /// </summary>
        public GenericSkill(SkillFamily skillFamily, int variant = 0, EntityStateMachine stateMachine = null)
        {
            this.skillFamily = skillFamily;
            baseSkill = skillFamily.variants[variant].skillDef;
            this.stateMachine = stateMachine;
            stock = maxStock;
        }

        /// <summary>
        /// The override set last at the highest priority, else the loadout's skill.
        /// </summary>
        public SkillDef skillDef =>
            overrides.OrderBy(skillOverride => skillOverride.priority).Select(skillOverride => skillOverride.skillDef)
                .LastOrDefault() ?? baseSkill;

        public int maxStock => skillDef.baseMaxStock;

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            if (skillDef != null) overrides.Add((source, skillDef, priority));
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            var index = overrides.IndexOf((source, skillDef, priority));
            if (index >= 0) overrides.RemoveAt(index);
        }

        /// <summary>
        /// With enough stock, spends it and puts the skill's activation state on the weapon state
        /// machine.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (stock < skillDef.requiredStock) return false;
            stock -= skillDef.stockToConsume;
            var state = (EntityState)Activator.CreateInstance(skillDef.activationState);
            state.activatorSkillSlot = this;
            stateMachine.SetNextState(state);
            return true;
        }

        public void DeductStock(int count)
        {
            stock = Math.Max(0, stock - count);
        }

        /// <summary>
        /// Gives one stock back per baseRechargeInterval seconds of game time until stock is full.
        /// </summary>
        public void RunRecharge(float dt)
        {
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }

            rechargeStopwatch += dt;
            if (rechargeStopwatch < skillDef.baseRechargeInterval) return;
            rechargeStopwatch -= skillDef.baseRechargeInterval;
            stock++;
        }
    }
}
