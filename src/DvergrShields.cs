using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
/// What makes an ordinary shield generator a Dvergr one: its fuel is seen to, and
/// it does not go out when that fuel runs low.
/// </summary>
internal static class DvergrShields
{
    /// <summary>
    /// The two fields are set on the component of each instance, while the fuel lives in the ZDO. A
    /// maximum of zero or less still fills to 1.
    /// </summary>
    public static void Prepare(ShieldGenerator shield, ZDO zdo)
    {
        shield.m_fuelPerDamage = 0f;
        shield.m_offWhenNoFuel = false;

        // The fuel is filled up, written only by the owner of the ZDO.
        if (zdo != null && zdo.IsOwner())
            zdo.Set(ZDOVars.s_fuel, (float)Mathf.Max(1, shield.m_maxFuel));
    }
}
