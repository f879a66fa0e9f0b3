using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
/// Finds the ashlands world wards: the private areas the game generates to mark
/// dvergr sites, not the ones players build themselves.
/// </summary>
internal static class AshlandsWards
{
    private const float SearchRadius = 80f;
    /// <summary>
    /// The field is private and read by reflection. If it cannot be found, All yields nothing and
    /// no ward is ever found.
    /// </summary>
    private static readonly FieldInfo allAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");

    public static bool IsAshlands(Vector3 position)
    {
        return WorldGenerator.instance != null
            && WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands;
    }

    /// <summary>
    /// A ward built by a player has a creator; the generated one does not.
    /// </summary>
    public static bool IsWorldWard(PrivateArea area)
    {
        if (area == null) return false;
        var piece = area.GetComponent<Piece>();
        // A ward without a Piece also counts as generated.
        return piece == null || piece.GetCreator() == 0;
    }

    /// <summary>
    /// Every private area the game knows about, taken from the game's own list.
    /// </summary>
    public static IEnumerable<PrivateArea> All()
    {
        var list = allAreasField != null ? allAreasField.GetValue(null) as List<PrivateArea> : null;
        if (list == null) yield break;
        foreach (var area in list)
            if (area != null) yield return area;
    }

    public static PrivateArea Nearest(Vector3 position)
    {
        PrivateArea best = null;
        // Starting at the search radius means only wards within 80 units count. Beyond that, the
        // result is null.
        float bestDistance = SearchRadius;
        foreach (var area in All())
        {
            if (!IsWorldWard(area)) continue;
            // Height is ignored, so a ward above or below still counts as near.
            float distance = DvergrTowerQuest.PlanarDistance(area.transform.position, position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = area;
            }
        }
        return best;
    }
}
