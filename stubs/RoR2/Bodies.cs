// Stand-in for the game's bodies and teams: the components of a body, team masks, and the search
// for targets over the live bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex
    {
        Neutral,
        Player,
        Monster
    }

    public struct TeamMask
    {
        private int mask;

        public static TeamMask allButNeutral => new TeamMask { mask = ~(1 << (int)TeamIndex.Neutral) };

        /// <summary>
        /// The teams that a body of this team may hurt: all but neutral and its own.
        /// </summary>
        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex)
        {
            var teamMask = allButNeutral;
            teamMask.RemoveTeam(teamIndex);
            return teamMask;
        }

        public bool HasTeam(TeamIndex teamIndex) => (mask & (1 << (int)teamIndex)) != 0;

        public void RemoveTeam(TeamIndex teamIndex)
        {
            mask &= ~(1 << (int)teamIndex);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// The live bodies, in the order they were spawned.
        /// </summary>
        public static readonly List<CharacterBody> instancesList = new();

        public string baseNameToken;
        public bool isPlayerControlled;
        public float damage = 12f;
        public float crit;

        public TeamComponent teamComponent => GetComponent<TeamComponent>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public bool RollCrit() => Random.Shared.NextDouble() * 100 < crit;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex _teamIndex;

        public TeamIndex teamIndex => _teamIndex;
    }

    /// <summary>
    /// Where a body aims from and to; the stand-in has no transforms, so a body stands at its aim
    /// origin.
    /// </summary>
    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimOrigin;
        public Vector3 aimDirection;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;

        public CharacterBody body => GetComponent<CharacterBody>();
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    public class BullseyeSearch
    {
        public enum SortMode
        {
            None,
            Distance
        }

        public TeamMask teamMaskFilter;
        public bool filterByLoS;
        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public SortMode sortMode;
        private List<HurtBox> candidates = new();

        /// <summary>
        /// Takes the hurt boxes of the live bodies that pass the team, distance and angle
        /// filters, nearest first when sorting by distance.
        /// </summary>
        public void RefreshCandidates()
        {
            Vector3 Offset(HurtBox hurtBox) => hurtBox.healthComponent.body.inputBank.aimOrigin - searchOrigin;
            float Distance(HurtBox hurtBox) => Offset(hurtBox).magnitude;
            float Angle(HurtBox hurtBox) => Vector3.Angle(searchDirection, Offset(hurtBox));
            candidates = CharacterBody.instancesList.Where(body => teamMaskFilter.HasTeam(body.teamComponent.teamIndex))
                .Select(body => body.GetComponent<HurtBox>())
                .Where(hurtBox => Distance(hurtBox) >= minDistanceFilter && Distance(hurtBox) <= maxDistanceFilter &&
                                  Angle(hurtBox) >= minAngleFilter && Angle(hurtBox) <= maxAngleFilter)
                .OrderBy(hurtBox => sortMode == SortMode.Distance ? Distance(hurtBox) : 0f).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(hurtBox => hurtBox.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults() => candidates;
    }
}
