/*
 * Gives each Dvergr MonsterAI its own record, keyed by instance id. The first time one is seen in
 * the Ashlands, it finds the nearest world ward and stores that ward's centre, radius and a spot
 * to return to. On each tick, Update measures the planar distance from the ward centre against
 * radius times WardLeash. Once the Dvergr is past that limit, Update drops its target and alert
 * and drives MoveTo toward the spot. It keeps doing so until the Dvergr is well inside the limit,
 * reaches the spot or stops gaining ground. A false result tells the patch to skip the game's
 * UpdateAI for that tick.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
/// Makes an Ashlands Dvergr stop chasing once it is too far from the ward it
/// guards.
/// </summary>
internal static class AshlandsLeash
{
    /// <summary>
    /// Once more than this many AIs are tracked, the whole table is cleared and each Dvergr is
    /// looked up again from scratch on its next tick.
    /// </summary>
    private const int MostTrackedHomes = 256;
    /// <summary>
    /// Wait between ward lookups for a Dvergr that stands in the Ashlands but has no world ward
    /// within the search range yet.
    /// </summary>
    private const float HomeCheckSeconds = 5f;
    private const float SmallestHomeRadius = 8f;
    private const float WanderShareOfHome = 0.8f;
    private const float SettledShareOfLeash = 0.75f;
    private const float CloseEnoughToSpot = 3f;
    private const float ProgressStep = 0.5f;
    private const float GiveUpWithoutProgressSeconds = 4f;
    private const float RestAfterGivingUpSeconds = 10f;
    private const float ReturnStopDistance = 2f;
    private const bool ReturnRunning = true;

    /// <summary>
    /// Per-AI state: Checked means the lookup is finished, and Leashed is set only when a ward was
    /// found, so Checked without Leashed means the Dvergr is never held back.
    /// </summary>
    private sealed class Home
    {
        public bool Checked;
        public bool Leashed;
        public Vector3 Position;
        public float Radius;
        public Vector3 Spot;
        public bool Returning;
        public float NextCheck;
        /// <summary>
        /// Closest distance to Spot during the current return; it is reset to float.MaxValue at
        /// each start, so the first tick always counts as progress.
        /// </summary>
        public float BestDistance;
        public float ProgressAt;
        public float RestUntil;
    }

    private static readonly Dictionary<int, Home> homes = new Dictionary<int, Home>();
    private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    private static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo",
        new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

    private static readonly MethodInfo SetAlertedMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted",
        new[] { typeof(bool) });

    private static readonly MethodInfo SetPatrolMethod = AccessTools.Method(typeof(BaseAI), "SetPatrolPoint",
        new[] { typeof(Vector3) });

    /// <summary>
    /// True lets the normal AI keep going; false means this tick is ours.
    /// </summary>
    public static bool Update(MonsterAI ai, float dt)
    {
        if (!AshlandsSettings.StayNearWard.Value || MoveToMethod == null) return true;

        var character = CharacterRef.Invoke(ai);
        if (character == null || character.m_faction != Character.Faction.Dverger
            || DvergrBossQuest.IsBoss(ai)) return true;

        int id = ai.GetInstanceID();
        if (!homes.TryGetValue(id, out var home))
        {
            // The check runs before the insert, so the table is cleared when it already holds 257
            // entries and a new AI arrives.
            if (homes.Count > MostTrackedHomes) homes.Clear();
            home = new Home();
            homes[id] = home;
        }

        // NextCheck is pushed forward before the lookup, so a failed lookup waits HomeCheckSeconds
        // before it tries again.
        if (!home.Checked && Time.time >= home.NextCheck)
        {
            home.NextCheck = Time.time + HomeCheckSeconds;
            var position = character.transform.position;
            if (AshlandsWards.IsAshlands(position))
            {
                var ward = AshlandsWards.Nearest(position);
                if (ward != null)
                {
                    home.Checked = true;
                    home.Leashed = true;
                    home.Position = ward.transform.position;
                    // The floor keeps a tiny ward usable: a ward radius of 5 becomes 8.
                    home.Radius = Mathf.Max(SmallestHomeRadius, ward.m_radius);
                    // Head back to where it stood if that was inside the ward,
                    // otherwise to the ward itself.
                    home.Spot = DvergrTowerQuest.PlanarDistance(position, home.Position) <= home.Radius
                        ? position
                        : home.Position;

                    if (AshlandsSettings.WanderInWard.Value)
                    {
                        // Walk about the ward rather than only around the point the
                        // dvergr started at.
                        ai.m_randomMoveRange = Mathf.Max(ai.m_randomMoveRange, home.Radius * WanderShareOfHome);
                        // Only the network owner sets the patrol point, while every peer widens
                        // the random move range.
                        var zn = ai.GetComponent<ZNetView>();
                        if (SetPatrolMethod != null && zn != null && zn.IsOwner())
                            SetPatrolMethod.Invoke(ai, new object[] { home.Position });
                    }
                }
            }
            else
            {
                // A Dvergr first seen outside the Ashlands is marked done without a leash and is
                // not checked again, even if it later walks in.
                home.Checked = true;
            }
        }

        if (!home.Leashed) return true;

        // Example: a radius of 20 with WardLeash 1.15 gives a leash of 23, and a return ends
        // within 17.25 of the centre or within 3 of the spot.
        float leash = home.Radius * AshlandsSettings.WardLeash.Value;
        var current = character.transform.position;
        float distance = DvergrTowerQuest.PlanarDistance(current, home.Position);

        if (!home.Returning)
        {
            // While resting after giving up, it may stay out past the leash without a new return
            // starting.
            if (distance <= leash || Time.time < home.RestUntil) return true;
            home.Returning = true;
            home.BestDistance = float.MaxValue;
            home.ProgressAt = Time.time;
        }

        // Stop returning a good way inside the leash, so it does not flip-flop
        // at the edge.
        float toSpot = DvergrTowerQuest.PlanarDistance(current, home.Spot);
        if (distance <= leash * SettledShareOfLeash || toSpot <= CloseEnoughToSpot)
        {
            home.Returning = false;
            return true;
        }
        // Progress must beat the best distance by more than half a unit: with a best of 30, only a
        // distance under 29.5 resets the timer.
        if (toSpot < home.BestDistance - ProgressStep)
        {
            home.BestDistance = toSpot;
            home.ProgressAt = Time.time;
        }
        else if (Time.time - home.ProgressAt > GiveUpWithoutProgressSeconds)
        {
            // Boxed in by the terrain: give up and wait where it is for a while.
            home.Returning = false;
            home.RestUntil = Time.time + RestAfterGivingUpSeconds;
            return true;
        }

        // The chased creature is cleared so the game's AI does not pick the chase straight back
        // up.
        TargetRef.Invoke(ai) = null;
        SetAlertedMethod?.Invoke(ai, new object[] { false });
        // Walks to the spot with a stop distance of 2 and at a run.
        MoveToMethod.Invoke(ai, new object[] { dt, home.Spot, ReturnStopDistance, ReturnRunning });
        return false;
    }
}
