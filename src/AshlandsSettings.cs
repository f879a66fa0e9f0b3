/*
 * Binds the Ashlands options under one config section. Bind must run before any reader uses these
 * static entries, since they stay null until then. The leash runs off StayNearWard, WardLeash and
 * WanderInWard, while the shield spawner and ward patch use the two ShieldGenerator entries.
 */
using BepInEx;
using BepInEx.Configuration;

namespace DvergrRedux;

/// <summary>
/// Settings for Dvergr living in the Ashlands: guarding their ward, its shield
/// generator, and walking around the whole area it covers.
/// </summary>
internal static class AshlandsSettings
{
    /// <summary>
    /// A multiple of the ward radius: with the default, a radius-20 ward lets the Dvergr chase out
    /// to 23 from the ward centre.
    /// </summary>
    private const float DefaultWardLeash = 1.15f;
    private const float MinWardLeash = 0.5f;
    private const float MaxWardLeash = 5f;
    private const string Section = "Ashlands";

    public static ConfigEntry<bool> StayNearWard;
    public static ConfigEntry<float> WardLeash;
    public static ConfigEntry<bool> WanderInWard;
    public static ConfigEntry<bool> ShieldGenerator;
    /// <summary>
    /// The name is trimmed when it is looked up; if no prefab matches, a warning is logged and that
    /// ward gets no generator.
    /// </summary>
    public static ConfigEntry<string> ShieldGeneratorPrefab;

    public static void Bind(ConfigFile config)
    {
        StayNearWard = config.Bind(
            Section, "StayNearWard", true,
            "Ashlands Dvergr are reluctant to leave their ward: once they stray too far they stop chasing and head back to it.");
        WardLeash = config.Bind(
            Section, "WardLeash", DefaultWardLeash,
            UiSettings.Range(MinWardLeash, MaxWardLeash,
                "How far an Ashlands Dvergr goes before turning back, as a multiple of its ward's radius."));
        WanderInWard = config.Bind(
            Section, "WanderInWard", true,
            "Ashlands Dvergr wander around the whole area of their ward when they have nothing to do.");
        ShieldGenerator = config.Bind(
            Section, "ShieldGenerator", true,
            "Place a shield generator next to the ward at Ashlands Dvergr sites. It never runs out of fuel.");
        ShieldGeneratorPrefab = config.Bind(
            Section, "ShieldGeneratorPrefab", "piece_shieldgenerator",
            "Prefab placed as the shield generator.");
    }
}
