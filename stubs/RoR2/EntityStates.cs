// Stand-in for the game's entity states: the state machine, the base state, and the Engineer's
// states that DiyEngi hooks, each plain game logic.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
        private EntityStates.EntityState nextState;

        public void SetNextState(EntityStates.EntityState newNextState)
        {
            nextState = newNextState;
        }

        public void SetNextStateToMain()
        {
            SetNextState(new EntityStates.Idle());
        }

        /// <summary>
        /// Runs the state's FixedUpdate, then enters the next state if one is set.
        /// </summary>
        public void FixedUpdate()
        {
            state?.FixedUpdate();
            if (nextState == null) return;
            state = nextState;
            nextState = null;
            state.outer = this;
            state.OnEnter();
        }
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public GenericSkill activatorSkillSlot;

        public GameObject gameObject => outer.gameObject;

        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();

        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();

        public TeamComponent teamComponent => outer.GetComponent<TeamComponent>();

        /// <summary>
        /// One player hosts the run, so every body is simulated with authority.
        /// </summary>
        public bool isAuthority => true;

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate()
        {
        }

        public Ray GetAimRay() => new Ray(inputBank.aimOrigin, inputBank.aimDirection);
    }

    public class Idle : EntityState
    {
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class PlaceTurret : EntityState
    {
        public struct PlacementInfo
        {
            public bool ok;
            public Vector3 position;
        }

        public GameObject turretMasterPrefab = MasterCatalog.FindMasterPrefab("EngiTurretMaster");

        /// <summary>
        /// Summons the turret master where the placement is ok, on the placer's team.
        /// </summary>
        public override void OnEnter()
        {
            var placementInfo = GetPlacementInfo();
            if (placementInfo.ok) Game.summons.Add((turretMasterPrefab, placementInfo.position, teamComponent.teamIndex));
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// The spot 4 units ahead on the level, dropped to the ground; ok when there is ground,
        /// unless a wall stands before the spot or a turret already stands at it.
        /// </summary>
        public PlacementInfo GetPlacementInfo()
        {
            var aimRay = GetAimRay();
            var direction = aimRay.direction;
            direction.y = 0f;
            var placementInfo = default(PlacementInfo);
            placementInfo.ok = false;
            if (Physics.Raycast(new Ray(aimRay.origin + direction * 4f, new Vector3(0f, -1f, 0f)), out var ground))
            {
                placementInfo.ok = true;
            }

            placementInfo.position = ground.point;
            if (placementInfo.ok)
            {
                if (Physics.Raycast(new Ray(aimRay.origin, direction), out var wall) && wall.distance < 4f)
                {
                    placementInfo.ok = false;
                }

                foreach (var summon in Game.summons)
                {
                    if ((summon.position - placementInfo.position).magnitude < 2f)
                    {
                        placementInfo.ok = false;
                    }
                }
            }

            return placementInfo;
        }
    }

    public class PlaceWalkerTurret : PlaceTurret
    {
        public PlaceWalkerTurret()
        {
            turretMasterPrefab = MasterCatalog.FindMasterPrefab("EngiWalkerTurretMaster");
        }
    }

    public class FireMines : EntityState
    {
        /// <summary>
        /// Throws the projectile from the aim ray's origin.
        /// </summary>
        public override void OnEnter()
        {
            var aimRay = GetAimRay();
            Game.projectiles.Add((GetType().Name, aimRay.origin));
            outer.SetNextStateToMain();
        }
    }

    public class FireBubbleShield : FireMines
    {
    }
}

namespace EntityStates.Engi.EngiMissilePainter
{
    public class Paint : EntityState
    {
        public struct IndicatorInfo
        {
        }

        public static GameObject stickyTargetIndicatorPrefab = new GameObject("EngiMissileTrackingIndicator");
        public List<HurtBox> targetsList;
        public Dictionary<HurtBox, IndicatorInfo> targetIndicators;
        public Indicator stickyTargetIndicator;
        public BullseyeSearch search;

        public override void OnEnter()
        {
            targetsList = new List<HurtBox>();
            targetIndicators = new Dictionary<HurtBox, IndicatorInfo>();
            stickyTargetIndicator = new Indicator(gameObject, stickyTargetIndicatorPrefab);
            search = new BullseyeSearch();
        }
    }

    public class Fire : EntityState
    {
        public static float damageCoefficient = 3f;
        public static GameObject projectilePrefab = new GameObject("EngiHarpoon");
    }
}
