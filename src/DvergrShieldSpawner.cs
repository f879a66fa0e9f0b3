/*
 * A component on a world ward waits a few seconds after Start, then calls Place every two seconds
 * until Place returns true, and then removes itself. A flag on the ward's ZDO marks the generator
 * as placed, so across peers and sessions only the owner places it, and only once. The new
 * generator is tagged with GeneratorKey so that DvergrShieldStartPatch also treats it as a Dvergr
 * shield.
 */
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
/// Puts a shield generator next to an Ashlands world ward. It runs once, on the
/// instance that owns the ward.
/// </summary>
internal class DvergrShieldSpawner : MonoBehaviour
{
    private const float FirstTryDelaySeconds = 3f;
    private const float RetrySeconds = 2f;
    private const float GeneratorSideOffset = 3f;

    internal static readonly int PlacedKey = "DvergrRedux_ShieldPlaced".GetStableHashCode();
    internal static readonly int GeneratorKey = "DvergrRedux_ShieldGenerator".GetStableHashCode();

    private float startAt;

    private void Start()
    {
        startAt = Time.time + FirstTryDelaySeconds;
    }

    private void Update()
    {
        if (Time.time < startAt) return;
        // The next try is scheduled before Place runs, so a false result waits RetrySeconds.
        startAt = Time.time + RetrySeconds;
        bool done;
        try { done = Place(); }
        catch (System.Exception ex)
        {
            DvergrRedux.Log.LogWarning("Could not place the Dvergr shield generator: " + ex.Message);
            // An exception counts as finished, so a failing ward is not retried every two seconds.
            done = true;
        }
        if (done) Destroy(this);
    }

    private bool Place()
    {
        if (!AshlandsSettings.ShieldGenerator.Value) return true;
        // The game systems are not ready yet, so it tries again later.
        if (ZNetScene.instance == null || ZoneSystem.instance == null) return false;

        var ward = GetComponentInParent<ZNetView>();
        if (ward == null || !ward.IsValid()) return false;

        var zdo = ward.GetZDO();
        // The flag is read before ownership is checked, so every peer stops once any owner has
        // placed the generator.
        if (zdo.GetBool(PlacedKey, false)) return true;
        // Non-owners keep retrying until the flag appears or they gain ownership.
        if (!ward.IsOwner()) return false;

        var prefab = ZNetScene.instance.GetPrefab(AshlandsSettings.ShieldGeneratorPrefab.Value.Trim());
        if (prefab == null)
        {
            DvergrRedux.Log.LogWarning($"Shield generator prefab '{AshlandsSettings.ShieldGeneratorPrefab.Value}' not found.");
            return true;
        }

        // To the side of the ward, at the height of the ground there.
        var position = transform.position + transform.right * GeneratorSideOffset;
        // If no solid ground is found, the generator keeps the ward's own height.
        if (ZoneSystem.instance.GetSolidHeight(position, out float ground))
            position.y = ground;

        var instance = Instantiate(prefab, position, transform.rotation);
        var view = instance.GetComponent<ZNetView>();
        if (view == null || view.GetZDO() == null)
        {
            // An instance without a networked ZDO cannot be tagged, so it is removed and the
            // spawner gives up.
            Destroy(instance);
            return true;
        }

        // Marked before the generator's own Start so it is seen as the dvergr's.
        view.GetZDO().Set(GeneratorKey, true);

        var shield = instance.GetComponent<ShieldGenerator>();
        if (shield != null) DvergrShields.Prepare(shield, view.GetZDO());

        zdo.Set(PlacedKey, true);
        return true;
    }
}
