using System.Collections.Generic;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
///     A quest as the tracker draws it: one card with an icon, a name, text on the right and a few lines below.
/// </summary>
internal sealed class TrackedQuest
{
    /// <summary>
    /// Every line counts towards the redraw signature, but a card draws only the first few.
    /// </summary>
    internal readonly List<string> Lines = new();

    /// <summary>
    ///     Part of the signature that decides whether the cards need to be redrawn.
    /// </summary>
    internal string Key;

    /// <summary>The quest's icon, drawn before its name.</summary>
    internal Sprite Icon;

    /// <summary>The quest's name on the top line.</summary>
    internal string Name;

    /// <summary>The text on the right of the name; <c>null</c> draws nothing.</summary>
    internal string Right;

    internal Color RightColour;
}
