using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
///     Widens the force field of demisters at Dvergr sites the player has befriended by a configured percentage,
///     and heals players and Dvergr standing inside friendly wards.
/// </summary>
internal static class MistBonus
{
    // The bonus applies only while it is enabled, positive and at least one site is friendly.
    private static bool IsActive => BossQuestSettings.MistBonusEnabled.Value &&
                                    BossQuestSettings.MistBonusPercent.Value > 0f &&
                                    DvergrFriendship.HasFriendlySites;

    /// <summary>
    /// The list of every ward in the world, read as a static field.
    /// </summary>
    private static readonly FieldInfo allAreasField =
        AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    private static readonly FieldInfo forceFieldField =
        AccessTools.Field(typeof(Demister), "m_forceField");

    // Each demister's original range by instance id; entries of unloaded demisters are dropped on each Refresh.
    private static readonly Dictionary<int, float> originalRanges = new();

    // The force fields currently widened, with the range they were widened to, for Reapply to hold.
    private static List<KeyValuePair<object, float>> enforced = new();

    // The force field's "endRange" property, looked up on the first force field found.
    private static PropertyInfo endRangeProperty;

    /// <summary>
    /// Woken force fields stay on for at least this many seconds, or longer if the light's own
    /// delay is longer.
    /// </summary>
    private const float ForceFieldWakeSeconds = 20f;
    private const float Percent = 100f;
    private const float FullHealthTolerance = 0.01f;

    private static List<KeyValuePair<Vector3, float>> CollectWards()
    {
        List<KeyValuePair<Vector3, float>> wards = new();
        if (!BossQuestSettings.HealEnabled.Value || !DvergrFriendship.HasFriendlySites)
            return wards;
        // Site wards, and world wards near a friendly site.
        // The list of all wards is a private static field, read by reflection; if it can't be
        // read, nobody is healed.
        if (allAreasField?.GetValue(null) is not
            List<PrivateArea> areas)
        {
            return wards;
        }
        // A site ward always counts. A world ward counts only within the friendly radius of a
        // befriended site.
        foreach (var area in areas)
            if (DvergrFriendship.IsSiteWard(area) || area != null &&
                AshlandsWards.IsWorldWard(area) &&
                DvergrFriendship.IsNearFriendlySite(area.transform.position,
                    BossQuestSettings.FriendlyRadius.Value))
                wards.Add(new KeyValuePair<Vector3, float>(area.transform.position,
                    area.m_radius));
        return wards;
    }

    private static void HealNearby(List<KeyValuePair<Vector3, float>> wards)
    {
        if (wards.Count == 0) return;
        // A setting of 5 heals 5% of maximum health on each call.
        float fraction =
            BossQuestSettings.HealPercentPerSecond.Value / Percent;
        // Only the local player is healed here; the loop below skips every player.
        if (BossQuestSettings.HealPlayers.Value)
            HealIfInside(Player.m_localPlayer, wards, fraction);
        foreach (var character in Character.GetAllCharacters())
        {
            if (character == null || character.IsDead() || character.IsPlayer()) continue;
            // Dvergr by faction, or by prefab name as a fallback.
            if (character.m_faction != Character.Faction.Dverger &&
                !character.gameObject.name.StartsWith("Dverger",
                    StringComparison.OrdinalIgnoreCase)) continue;
            // Only the instance that owns a character heals it.
            // Dvergr are only healed by the client that owns them, so each one is healed once
            // rather than once per client.
            if (!character.IsOwner()) continue;
            HealIfInside(character, wards, fraction);
        }
    }

    private static void HealIfInside(Character character,
        List<KeyValuePair<Vector3, float>> wards, float fraction)
    {
        if (character == null || character.IsDead()) return;
        // Nearly full health is treated as full, so tiny float leftovers don't trigger a heal.
        float missing = character.GetMaxHealth() - character.GetHealth();
        if (missing <= FullHealthTolerance) return;
        Vector3 position = character.transform.position;
        foreach (var ward in wards)
            if (Vector3.Distance(ward.Key, position) <= ward.Value)
            {
                // The heal is capped at the missing health: with 200 max and 5%, 10 is offered,
                // but only 4 is healed when 4 is missing. It is healed once, even inside several
                // wards.
                character.Heal(Mathf.Min(missing, character.GetMaxHealth() * fraction), false);
                return;
            }
    }

    /// <summary>
    ///     Turns the force field on so a changed range shows, and keeps it on for a while.
    /// Switches the field on and reschedules its disable for at least 20 seconds. The pending
    /// disable is cancelled first so it cannot cut the shown change short.
    /// </summary>
    private static void WakeForceField(Demister demister, object forceField)
    {
        PropertyInfo enabledProperty = forceField.GetType().GetProperty("enabled");
        if (enabledProperty == null) return;
        enabledProperty.SetValue(forceField, true, null);
        demister.CancelInvoke("DisableForcefield");
        demister.Invoke("DisableForcefield",
            Mathf.Max(demister.m_disableForcefieldDelay, ForceFieldWakeSeconds));
    }

    /// <summary>
    ///     A light that belongs to a location or is a placed mist ball, not one carried
    ///     by a player or lying on the ground as an item.
    /// </summary>
    private static bool IsSiteLight(Demister demister)
    {
        if (demister == null) return false;
        // Carried and dropped lights are excluded before the location check, because either can
        // sit under a location.
        if (demister.GetComponentInParent<Player>() != null ||
            demister.GetComponentInParent<ItemDrop>() !=
            null) // held or dropped: never a site's own
            return false;
        if (demister.GetComponentInParent<Location>() != null)
            return true;
        string rootName = demister.transform.root.gameObject.name;
        // Site demisters that are not under a Location are recognised by their root object's name.
        return rootName == "demister_ball" ||
               rootName == "demister_ball(Clone)";
    }

    /// <summary>
    ///     Writes the widened range back to every enforced force field whose range was changed since; fields
    ///     that no longer exist are skipped.
    /// </summary>
    public static void Reapply()
    {
        // The property is known only after a Refresh has found a force field.
        if (endRangeProperty == null || enforced.Count == 0) return;
        for (int i = 0; i < enforced.Count; i++)
        {
            object field = enforced[i].Key;
            // Unity's null check treats destroyed fields as null, so they are skipped.
            if (field as UnityEngine.Object == null) continue;
            // Only ranges that drifted away from the boosted value are written back.
            if (Mathf.Approximately((float)endRangeProperty.GetValue(field, null), enforced[i].Value)) continue;
            endRangeProperty.SetValue(field, enforced[i].Value, null);
        }
    }

    /// <summary>
    ///     Sets every site demister's range to its original value, plus the bonus while near a friendly site,
    ///     wakes the force field when the range changes, optionally heals inside friendly wards, and forgets
    ///     demisters that are no longer loaded.
    /// </summary>
    public static void Refresh(bool heal = true)
    {
        if (forceFieldField == null) return;
        // 50 percent gives 1.5, widening a range of 10 to 15.
        float multiplier = 1f + BossQuestSettings.MistBonusPercent.Value / Percent;
        float radius = BossQuestSettings.FriendlyRadius.Value;
        bool active = IsActive;
        List<KeyValuePair<object, float>> updated = new();
        HashSet<int> stillLoaded = new();
        List<Demister> demisters = Demister.GetDemisters();
        for (int i = 0; i < demisters.Count; i++)
        {
            Demister demister = demisters[i];
            if (!IsSiteLight(demister)) continue;
            object field = forceFieldField.GetValue(demister);
            if (field == null) continue;
            // Looked up on the first field found and reused for all the others.
            endRangeProperty ??= field.GetType().GetProperty("endRange");
            if (endRangeProperty == null) continue;
            int id = demister.GetInstanceID();
            stillLoaded.Add(id);
            float current = (float)endRangeProperty.GetValue(field, null);
            // The range is recorded only on first sight. Later targets come from the record, so
            // repeated refreshes never compound the bonus.
            // For example, a base of 10 with 50% gives 15, not 22.5.
            if (!originalRanges.TryGetValue(id, out float original))
            {
                original = current;
                originalRanges[id] = original;
            }

            bool friendlySite = active && DvergrFriendship.IsNearFriendlySite(demister.transform.position, radius);
            // When the bonus turns off or the light isn't near a friendly site, its range goes
            // back to the stored base.
            float target = friendlySite ? original * multiplier : original;
            // Written and woken only on change, so an unchanged field is not re-woken every
            // refresh.
            if (!Mathf.Approximately(current, target))
            {
                endRangeProperty.SetValue(field, target, null);
                WakeForceField(demister, field);
            }

            // Only widened fields are kept; restored ones need no enforcing.
            if (friendlySite) updated.Add(new KeyValuePair<object, float>(field, target));
        }

        enforced = updated;
        if (heal) HealNearby(CollectWards());
        // Base ranges for lights not found this pass are dropped, so a reused instance id starts
        // again from its own range.
        // Collected first, because the dictionary cannot be changed while its keys are being
        // enumerated.
        List<int> gone = new();
        foreach (int id in originalRanges.Keys)
            if (!stillLoaded.Contains(id))
                gone.Add(id);
        foreach (int id in gone) originalRanges.Remove(id);
    }
}
