using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Makes hostile Dvergr calm down again.
    ///
    /// When a Dvergr turns hostile this stamps the world time onto the creature.
    /// Once the configured amount of play time has passed the creature is made
    /// peaceful again. World time is kept by the server and advances while you
    /// sleep, so the countdown is stored on the creature's own ZDO rather than
    /// measured with Time.time.
    /// </summary>
    internal static class DvergrCalm
    {
        private const float DefaultHours = 3f;
        private const float MinHours = 0.1f;
        private const float MaxHours = 48f;
        private const double SecondsPerHour = 3600;
        public const string Section = "Calm Down";

        /// <summary>World time, in seconds, at which a hostile Dvergr was stamped.</summary>
        private const string AngryAtKey = "DvergrRedux_AngryAt";

        /// <summary>
        /// The scan over every AI runs at most once per 5 seconds of unscaled time. A calm-down can
        /// therefore land up to 5 seconds after the limit.
        /// </summary>
        private const float CheckInterval = 5f;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Hours;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(
                Section,
                "Enabled",
                true,
                "Dvergr you made hostile, for example by hitting one by accident, calm down again after a while.");
            Hours = config.Bind(
                Section,
                "Hours",
                DefaultHours,
                UiSettings.Range(
                    MinHours,
                    MaxHours,
                    "Hours of play after they turned hostile before the Dvergr calm down. This is world time, so sleeping through the night moves it along too."));
        }

        private static float nextCheck;

        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        /// <summary>Called from the Player.Update patch. Cheap when there is nothing to do.</summary>
        public static void Tick()
        {
            // When disabled, any stamps already written stay on the ZDOs. They are picked up again
            // once the feature is re-enabled.
            if (!Enabled.Value || ZNet.instance == null || Time.unscaledTime < nextCheck)
            {
                return;
            }

            // The next check is scheduled before the scan, so a scan that bails out early still
            // waits the full interval.
            nextCheck = Time.unscaledTime + CheckInterval;

            double now = ZNet.instance.GetTimeSeconds();
            // For example, the default 3 hours gives 10800 seconds of world time.
            double limit = Hours.Value * SecondsPerHour;

            foreach (BaseAI baseAi in BaseAI.BaseAIInstances)
            {
                if (baseAi == null)
                {
                    continue;
                }

                Character character = baseAi.GetComponent<Character>();
                if (character == null || character.m_faction != Character.Faction.Dverger || character.IsDead())
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                // Only the ZDO owner reads and writes the stamp, so exactly one client runs each
                // creature's countdown.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();

                if (!baseAi.IsAggravated())
                {
                    // Peaceful again, so forget when it snapped.
                    if (zdo.GetLong(AngryAtKey, 0L) != 0L)
                    {
                        zdo.Set(AngryAtKey, 0L);
                    }

                    continue;
                }

                long started = zdo.GetLong(AngryAtKey, 0L);
                // 0 means "not stamped". The clock starts at the first scan that sees the creature
                // aggravated, not at the moment it turned.
                if (started == 0L)
                {
                    // First sighting - start the clock.
                    zdo.Set(AngryAtKey, (long)now);
                    continue;
                }

                // World seconds are truncated to whole seconds when stamped. That error is far
                // below the 0.1-hour minimum.
                if (now - started < limit)
                {
                    continue;
                }

                baseAi.SetAggravated(false, BaseAI.AggravatedReason.Damage);
                // Clearing the stamp means a later aggravation starts a fresh countdown instead of
                // calming instantly.
                zdo.Set(AngryAtKey, 0L);

                MonsterAI monster = baseAi as MonsterAI;
                if (monster != null)
                {
                    // Only a player target is dropped. Without this the creature would keep
                    // attacking the player it just forgave, while fights with non-players carry
                    // on.
                    Character target = TargetRef(monster);
                    if (target != null && target.IsPlayer())
                    {
                        TargetRef(monster) = null;
                    }
                }
            }
        }

        // No public accessor for the current target; the aggravated flag is fine
        // through the public API, the target is not.
    }
}
