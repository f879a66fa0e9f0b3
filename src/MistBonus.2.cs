using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
///     Mist-clearing lights at sites near a friendly site reach further, and site
///     wards heal the local player and friendly dvergr standing inside them.
/// </summary>
internal static class MistBonus
{
    /// <summary>
    /// Woken force fields stay on for at least this many seconds, or longer if the light's own
    /// delay is longer.
    /// </summary>
    private const float ForceFieldWakeSeconds = 20f;

    private static readonly FieldInfo allAreasField =
        AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    private static readonly FieldInfo forceFieldField =
        AccessTools.Field(typeof(Demister), "m_forceField");

    private static readonly Dictionary<int, float> originalRanges = new();

    private static List<KeyValuePair<object, float>> enforced = new();

    private static PropertyInfo endRangeProperty;

    private static bool IsActive =>
        BossQuestSettings.MistBonusEnabled.Value
        && BossQuestSettings.MistBonusPercent.Value > 0f
        && DvergrFriendship.HasFriendlySites;

    private static List<KeyValuePair<Vector3, float>> CollectWards()
    {
        var wards = new List<KeyValuePair<Vector3, float>>();
        if (!BossQuestSettings.HealEnabled.Value || !DvergrFriendship.HasFriendlySites)
        {
            return wards;
        }

        // The list of all wards is a private static field, read by reflection; if it can't be
        // read, nobody is healed.
        var areas = allAreasField != null ? allAreasField.GetValue(null) as List<PrivateArea> : null;
        if (areas == null)
        {
            return wards;
        }

        foreach (PrivateArea area in areas)
        {
            if (DvergrFriendship.IsSiteWard(area))
            {
                wards.Add(new KeyValuePair<Vector3, float>(area.transform.position, area.m_radius));
            }
        }
        return wards;
    }

    private static void HealNearby(List<KeyValuePair<Vector3, float>> lights)
    {
        if (lights.Count == 0)
        {
            return;
        }

        float fraction = BossQuestSettings.HealPercentPerSecond.Value / 100f;
        if (BossQuestSettings.HealPlayers.Value)
        {
            HealIfInside(Player.m_localPlayer, lights, fraction);
        }

        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead())
            {
                continue;
            }
            // Dvergr are only healed by the client that owns them, so each one is healed once
            // rather than once per client.
            if (character.m_faction == Character.Faction.Dverger && character.IsOwner())
            {
                HealIfInside(character, lights, fraction);
            }
        }
    }

    private static void HealIfInside(Character character, List<KeyValuePair<Vector3, float>> lights, float fraction)
    {
        if (character == null || character.IsDead())
        {
            return;
        }

        // Nearly full health is treated as full, so tiny float leftovers don't trigger a heal.
        float missing = character.GetMaxHealth() - character.GetHealth();
        if (missing <= 0.01f)
        {
            return;
        }

        Vector3 position = character.transform.position;
        foreach (KeyValuePair<Vector3, float> light in lights)
        {
            if (Vector3.Distance(light.Key, position) <= light.Value)
            {
                // Each call heals a fraction of max health, never more than is missing. The heal
                // is applied once even when the character stands in overlapping wards.
                character.Heal(Mathf.Min(missing, character.GetMaxHealth() * fraction), false);
                return;
            }
        }
    }

    /// <summary>
    ///     Turns the force field on so a changed range shows, and keeps it on for a while.
    /// </summary>
    private static void WakeForceField(Demister demister, object forceField)
    {
        PropertyInfo enabled = forceField.GetType().GetProperty("enabled");
        if (enabled == null)
        {
            return;
        }

        enabled.SetValue(forceField, true, null);
        demister.CancelInvoke("DisableForcefield");
        // Any pending disable is cancelled first so an earlier, shorter timer can't turn the field
        // off too soon.
        demister.Invoke("DisableForcefield", Mathf.Max(demister.m_disableForcefieldDelay, ForceFieldWakeSeconds));
    }

    /// <summary>
    ///     A light that belongs to a location or is a placed mist ball, not one carried
    ///     by a player or lying on the ground as an item.
    /// </summary>
    private static bool IsSiteLight(Demister demister)
    {
        if (demister == null)
        {
            return false;
        }

        // Carried and dropped lights are excluded before the location check, because either can
        // sit under a location.
        if (demister.GetComponentInParent<Player>() != null || demister.GetComponentInParent<ItemDrop>() != null)
        {
            return false;
        }

        if (demister.GetComponentInParent<Location>() != null)
        {
            return true;
        }

        string rootName = demister.transform.root.name;
        return rootName == "demister_ball" || rootName == "demister_ball(Clone)";
    }

    /// <summary>
    ///     Puts the boosted range back on lights whose range was changed elsewhere.
    /// </summary>
    public static void Reapply()
    {
        if (endRangeProperty == null || enforced.Count == 0)
        {
            return;
        }

        for (int i = 0; i < enforced.Count; i++)
        {
            object forceField = enforced[i].Key;
            // Unity's null check catches force fields that were destroyed since the last refresh.
            if (forceField as Object == null)
            {
                continue;
            }

            // Only ranges that drifted away from the boosted value are written back.
            if (!Mathf.Approximately((float)endRangeProperty.GetValue(forceField, null), enforced[i].Value))
            {
                endRangeProperty.SetValue(forceField, enforced[i].Value, null);
            }
        }
    }

    /// <summary>
    ///     Boosts or restores every site light's range and, unless told otherwise,
    ///     heals whoever stands inside a site ward.
    /// </summary>
    public static void Refresh(bool heal = true)
    {
        if (forceFieldField == null)
        {
            return;
        }

        float multiplier = 1f + BossQuestSettings.MistBonusPercent.Value / 100f;
        float friendlyRadius = BossQuestSettings.FriendlyRadius.Value;
        bool active = IsActive;

        var boosted = new List<KeyValuePair<object, float>>();
        var seen = new HashSet<int>();
        List<Demister> demisters = Demister.GetDemisters();
        for (int i = 0; i < demisters.Count; i++)
        {
            Demister demister = demisters[i];
            if (!IsSiteLight(demister))
            {
                continue;
            }

            object forceField = forceFieldField.GetValue(demister);
            if (forceField == null)
            {
                continue;
            }

            if (endRangeProperty == null)
            {
                // The range property is looked up once, on the first force field found, and reused
                // for all lights.
                endRangeProperty = forceField.GetType().GetProperty("endRange");
            }
            if (endRangeProperty == null)
            {
                continue;
            }

            int id = demister.GetInstanceID();
            seen.Add(id);

            float current = (float)endRangeProperty.GetValue(forceField, null);
            // The first range seen for each light is its base. Boosts are always worked out from
            // that base, so repeated refreshes don't stack. For example, a base of 10 with 50%
            // gives 15, not 22.5.
            if (!originalRanges.TryGetValue(id, out float original))
            {
                original = current;
                originalRanges[id] = original;
            }

            bool boost = active && DvergrFriendship.IsNearFriendlySite(demister.transform.position, friendlyRadius);
            // When the bonus turns off or the light isn't near a friendly site, its range goes
            // back to the stored base.
            float wanted = boost ? original * multiplier : original;
            if (!Mathf.Approximately(current, wanted))
            {
                endRangeProperty.SetValue(forceField, wanted, null);
                WakeForceField(demister, forceField);
            }

            if (boost)
            {
                boosted.Add(new KeyValuePair<object, float>(forceField, wanted));
            }
        }

        // Only boosted lights are re-enforced by Reapply; restored lights are left alone.
        enforced = boosted;

        if (heal)
        {
            HealNearby(CollectWards());
        }

        // Base ranges for lights not found this pass are dropped, so a reused instance id starts
        // again from its own range.
        var stale = new List<int>();
        foreach (int id in originalRanges.Keys)
        {
            if (!seen.Contains(id))
            {
                stale.Add(id);
            }
        }
        foreach (int id in stale)
        {
            originalRanges.Remove(id);
        }
    }
}
