using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DvergrRedux;

/// <summary>
///     Draws a list of quests as cards in a shared container below Jatify's achievement tracker. Subclasses
///     supply the quests; this class finds Jatify's tracker by reflection, builds the cards and keeps the
///     container placed below the tracker.
/// </summary>
internal abstract class JatifyQuestHud
{
    /// <summary>
    /// Set on the first call so the reflection lookups run once; a lookup that finds nothing stays
    /// null and is never retried.
    /// </summary>
    private static bool tried;
    private static PropertyInfo rootAch;
    private static FieldInfo achTracker;
    private static FieldInfo achBottom;
    private static FieldInfo cfgCollapsed;
    private RectTransform group;
    private string shownKey;
    private float nextCollect;
    private bool failed;

    /// <summary>The name of this tracker's group object inside the shared container.</summary>
    protected abstract string GroupName { get; }

    /// <summary>The group's title, drawn small at the top of it.</summary>
    protected abstract string Title { get; }

    /// <summary>Writes a message to the log.</summary>
    protected abstract void Log(string message);

    /// <summary>The quests to show right now; <c>null</c> shows none.</summary>
    protected abstract List<TrackedQuest> Collect();

    /// <summary>
    ///     Looks up Jatify's tracker, its bottom edge and its collapse setting once.
    /// </summary>
    private static void Init()
    {
        // Marked before the lookups so a missing Jatify is not searched for again every frame.
        if (tried) return;
        tried = true;
        Type root = AccessTools.TypeByName("Jatify.UI.Root");
        Type achHud = AccessTools.TypeByName("Jatify.UI.Deeds.AchHud");
        Type cfg = AccessTools.TypeByName("Jatify.UI.Cfg");
        rootAch = root != null ? AccessTools.Property(root, "Ach") : null;
        achTracker = achHud != null ? AccessTools.Field(achHud, "_tracker") : null;
        achBottom = achHud != null ? AccessTools.Field(achHud, "Bottom") : null;
        cfgCollapsed = cfg != null ? AccessTools.Field(cfg, "TrackerCollapsed") : null;
    }

    /// <summary>
    /// A zero time makes the next Tick collect at once instead of waiting up to a second.
    /// </summary>
    internal void Refresh() => nextCollect = 0f;

    /// <summary>
    ///     Once a frame: collects the quests at most once a second, shows or hides the group, redraws it when its
    ///     content changed and places the container below Jatify's tracker. Any error turns the tracker off.
    /// </summary>
    internal void Tick()
    {
        if (failed) return;
        try
        {
            Init();
            // Without Jatify's tracker there is nothing to draw under.
            if (!JatifyTab.Ready(Log) || rootAch == null || achTracker == null) return;
            // Both members are read as statics, with a null target; either can be null until
            // Jatify has built its tracker.
            object ach = rootAch.GetValue(null);
            RectTransform tracker = ach != null ? achTracker.GetValue(ach) as RectTransform : null;
            if (tracker == null || tracker.parent == null) return;

            RectTransform box = Container(tracker.parent);
            // While the group is hidden, nothing is collected, so the last list is kept until it
            // shows again.
            bool wanted = Player.m_localPlayer != null && !InventoryGui.IsVisible() && !StoreGui.IsVisible();
            if (wanted && Time.unscaledTime >= nextCollect)
            {
                // Unscaled time keeps collection going while the game's time scale is slowed or
                // stopped.
                nextCollect = Time.unscaledTime + CollectSeconds;
                // A null result becomes an empty list so the count check below always has a list.
                current = Collect() ?? new List<TrackedQuest>();
            }

            wanted = wanted && current.Count > 0;
            // Rebuilt when the group was destroyed or sits under a different container than the
            // one found this frame.
            if (group == null || group.parent != box) BuildGroup(box);
            if (group.gameObject.activeSelf != wanted) group.gameObject.SetActive(wanted);
            if (wanted) Render(Collapsed());
            // Runs even while hidden so the other groups move up and Jatify's bottom edge stays
            // current.
            Place(tracker, box);
        }
        catch (Exception exception)
        {
            failed = true;
            Log($"The quest tracker failed and is turned off: {exception}");
        }
    }

    // Uses Jatify's own tracker collapse setting.
    private static bool Collapsed() => cfgCollapsed?.GetValue(null) is ConfigEntry<bool> entry && entry.Value;

    private static void ToggleCollapsed()
    {
        // Flips Jatify's own setting. The collapse state starts the signature, so the next Render
        // redraws.
        if (cfgCollapsed?.GetValue(null) is ConfigEntry<bool> entry) entry.Value = !entry.Value;
    }

    private static RectTransform Container(Transform parent)
    {
        // One container shared by every tracker, found by name next to Jatify's tracker.
        Transform existing = parent.Find(ContainerName);
        // The shared container may have been made by another tracker, so it is reused rather than
        // duplicated.
        if (existing != null) return (RectTransform)existing;
        GameObject host = new(ContainerName, typeof(RectTransform));
        host.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)host.transform;
        // Anchored top-left, so a negative y moves it down the screen.
        rect.anchorMin = rect.anchorMax = rect.pivot = Anchor.TopLeft;
        rect.anchoredPosition = new Vector2(ScreenLeft, -ScreenTop);
        rect.sizeDelta = new Vector2(CardWidth, 0f);
        return rect;
    }

    private void BuildGroup(RectTransform container)
    {
        if (group != null) UnityEngine.Object.Destroy(group.gameObject);
        // Cleared so the next Render draws into the new, empty group.
        shownKey = null;
        GameObject host = new(GroupName, typeof(RectTransform));
        host.transform.SetParent(container, false);
        group = (RectTransform)host.transform;
        JatifyTab.At(group, 0f, 0f, CardWidth, HeaderHeight);
        // Keep the container's groups in name order so each has a stable place.
        List<Transform> children = new();
        foreach (Transform child in container) children.Add(child);
        // Ordinal sorting gives the same order on every machine, whichever tracker was created
        // first.
        children.Sort((a, b) => StringComparer.Ordinal.Compare(a.name, b.name));
        for (int i = 0; i < children.Count; i++) children[i].SetSiblingIndex(i);
    }

    private void Render(bool collapsed)
    {
        // The collapse flag comes first, so collapsing or expanding alone changes the signature.
        StringBuilder signature = new(collapsed ? "c" : "o");
        foreach (TrackedQuest quest in current)
        {
            signature.Append('|').Append(quest.Key).Append(':').Append(quest.Name).Append(':').Append(quest.Right);
            foreach (string line in quest.Lines) signature.Append(':').Append(line);
        }

        // An unchanged signature skips the rebuild, so cards are not recreated every frame.
        if (signature.ToString() == shownKey) return;
        shownKey = signature.ToString();
        // Destroy takes effect at the end of the frame, so the old cards vanish when the new ones
        // appear.
        for (int i = group.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(group.GetChild(i).gameObject);

        // The header: a clickable row with the title and a badge counting the quests.
        GameObject trayHeader = new("Header", typeof(RectTransform), typeof(Image), typeof(Button));
        trayHeader.transform.SetParent(group, false);
        JatifyTab.At((RectTransform)trayHeader.transform, 0f, 0f, CardWidth, HeaderHeight);
        Image plate = trayHeader.GetComponent<Image>();
        // Invisible but still a raycast target, so the whole row takes clicks.
        plate.color = Color.clear;
        plate.raycastTarget = true;
        trayHeader.GetComponent<Button>().onClick.AddListener(ToggleCollapsed);

        TMP_Text title = JatifyTab.Text(trayHeader.transform, "Title", Title, JatifyTab.Mono(), TitleFontSize,
            Color.white);
        title.characterSpacing = TitleSpacing;
        title.alignment = TextAlignmentOptions.Left;
        title.textWrappingMode = TextWrappingModes.NoWrap;
        JatifyTab.At(title.rectTransform, TitleLeft, 0f, TitleWidth, HeaderHeight);
        // The badge follows the title's measured width: a title 100 wide puts it at 4 + 100 + 8 =
        // 112.
        float badgeLeft = TitleLeft + title.GetPreferredValues(Title).x + BadgeGap;
        Image badge = JatifyTab.Box(trayHeader.transform, "Count", JatifyTab.Accent, JatifyTab.Accent,
            BadgeRadius, out _);
        JatifyTab.At(badge.rectTransform, badgeLeft, BadgeTop, BadgeWidth, BadgeHeight);
        TMP_Text number = JatifyTab.Text(badge.rectTransform, "N", current.Count.ToString(), JatifyTab.Mono(),
            BadgeFontSize, Palette.DarkInk);
        number.alignment = TextAlignmentOptions.Center;
        // The number stretches over the whole badge and is centred in it.
        number.rectTransform.anchorMin = Vector2.zero;
        number.rectTransform.anchorMax = Vector2.one;
        number.rectTransform.offsetMin = Vector2.zero;
        number.rectTransform.offsetMax = Vector2.zero;

        // Collapsed, only the header shows.
        float top = FirstCardTop;
        // Expanded, each card adds its height plus 6. One card with two lines gives 32 + 74 + 6 =
        // 112.
        if (!collapsed)
            foreach (TrackedQuest quest in current)
                top = Card(quest, top) + CardGap;
        else
            top = HeaderHeight;

        // The height set here is what Place uses to stack the groups.
        group.sizeDelta = new Vector2(CardWidth, top);
    }

    /// <summary>One card: a rounded panel with an accent edge, the quest's icon and name, the text on the right,
    ///     and a bullet before each of its first lines.</summary>
    private float Card(TrackedQuest quest, float y)
    {
        // Five lines give 36 + 3 × 16 + 6 = 90. No lines give just 36, with no bottom padding.
        int lines = Mathf.Min(quest.Lines.Count, MostLinesPerCard);
        float height = CardHeaderHeight + lines * CardLineHeight + (lines > 0 ? CardBottomPadding : 0f);
        Image panelImage = JatifyTab.PanelImage(group, "Card", Palette.TrackerCard, CardRadius);
        RectTransform panel = panelImage.rectTransform;
        JatifyTab.At(panel, 0f, y, CardWidth, height);
        if (panelImage != null) panelImage.raycastTarget = false;

        // The accent edge is clipped by a rounded mask so it follows the card's corners. Without
        // the sprite, no edge is drawn.
        Sprite clip = JatifyTab.RoundedSprite(CardClipRadius);
        if (clip != null)
        {
            Image clipper = JatifyTab.Img(panel, "EdgeClip", clip, Color.white);
            clipper.type = Image.Type.Sliced;
            clipper.rectTransform.anchorMin = Vector2.zero;
            clipper.rectTransform.anchorMax = Vector2.one;
            clipper.rectTransform.offsetMin = Vector2.zero;
            clipper.rectTransform.offsetMax = Vector2.zero;
            // The mask's own sprite is hidden; it only clips the edge.
            clipper.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            Image edge = JatifyTab.Img(clipper.rectTransform, "Edge", null, JatifyTab.Accent);
            JatifyTab.At(edge.rectTransform, 0f, 0f, EdgeWidth, height);
        }

        if (quest.Icon != null)
        {
            Image icon = JatifyTab.Img(panel, "Icon", quest.Icon, Color.white);
            icon.preserveAspect = true;
            JatifyTab.At(icon.rectTransform, CardIconLeft, CardIconTop, CardIconSize, CardIconSize);
        }

        TMP_Text nameText = JatifyTab.Text(panel, "Name", quest.Name, JatifyTab.Bold(), CardNameSize,
            Color.white);
        nameText.alignment = TextAlignmentOptions.Left;
        nameText.overflowMode = TextOverflowModes.Ellipsis;
        nameText.textWrappingMode = TextWrappingModes.NoWrap;
        JatifyTab.At(nameText.rectTransform, CardTextLeft, CardIconTop, CardNameWidth, CardRowHeight);

        // The text on the right of the name row; empty when the quest has none.
        TMP_Text value = JatifyTab.Text(panel, "Progress", quest.Right ?? "", JatifyTab.Mono(), ProgressSize,
            quest.RightColour);
        value.alignment = TextAlignmentOptions.Right;
        value.textWrappingMode = TextWrappingModes.NoWrap;
        JatifyTab.At(value.rectTransform, ProgressLeft, CardIconTop, ProgressWidth, CardRowHeight);

        Sprite bullet = JatifyTab.CircleSprite();
        // Lines start below the name row, one every 16 units.
        float lineTop = CardHeaderHeight;
        for (int i = 0; i < lines; i++)
        {
            JatifyTab.At(JatifyTab.Img(panel, "Dot", bullet, Palette.Bullet).rectTransform,
                CardTextLeft, lineTop + BulletOffset, BulletSize, BulletSize);
            TMP_Text text = JatifyTab.Text(panel, "Line", quest.Lines[i], JatifyTab.Medium(), LineFontSize,
                Palette.TrackerLine);
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            JatifyTab.At(text.rectTransform, LineTextLeft, lineTop, LineTextWidth, CardLineHeight);
            lineTop += CardLineHeight;
        }

        return y + height;
    }

    private static void Place(RectTransform tracker, RectTransform container)
    {
        // How far down Jatify's tracker reaches, measured from its active children.
        float trayBottom = 0f;
        if (tracker.gameObject.activeSelf)
        {
            float below = 0f;
            foreach (Transform child in tracker)
            {
                if (child is not RectTransform childRect || !child.gameObject.activeSelf) continue;
                below = Mathf.Max(below, -childRect.anchoredPosition.y + childRect.sizeDelta.y);
            }

            trayBottom = ScreenTop + below;
        }

        // The tray bottom stays zero only while the tracker is inactive. The container then takes
        // the tracker's place at the top.
        float containerTop = trayBottom > 0f ? trayBottom + Gap : ScreenTop;

        // Stack the container's active groups one below the other, then move the container below the tracker
        // and tell Jatify where the whole lot ends.
        float stack = 0f;
        bool any = false;
        foreach (Transform child in container)
        {
            if (child is not RectTransform childRect || !child.gameObject.activeSelf) continue;
            // The gap goes only between groups, not above the first one.
            if (any) stack += Gap;
            // Positions are written only when they are off by more than the tolerance, so layout
            // is not dirtied every frame.
            if (Mathf.Abs(childRect.anchoredPosition.y + stack) > TolerancePixels)
                childRect.anchoredPosition = new Vector2(0, -stack);
            stack += childRect.sizeDelta.y;
            any = true;
        }

        Vector2 anchor = new(ScreenLeft, -containerTop);
        // This compares the squared distance with 0.01, so the container moves only when it is
        // more than 0.1 units off.
        if ((container.anchoredPosition - anchor).sqrMagnitude > TolerancePixels) container.anchoredPosition = anchor;
        // Jatify's bottom becomes the end of the whole stack, or its own bottom when no group
        // shows.
        if (achBottom != null) achBottom.SetValue(null, any ? containerTop + stack : trayBottom);
    }

    /// <summary>The name of the container shared by every tracker.</summary>
    private const string ContainerName = "Dreich-QuestTracker";

    private const float CardWidth = 300f;
    private const float Gap = 10f;

    /// <summary>Smallest change of position worth writing.</summary>
    private const float TolerancePixels = 0.01f;

    /// <summary>How often the quests are collected, in seconds.</summary>
    private const float CollectSeconds = 1f;

    private const float ScreenLeft = 24f;

    private const float ScreenTop = 22f;

    private const float HeaderHeight = 26f;

    private const float TitleFontSize = 11f;
    private const float TitleSpacing = 12f, TitleLeft = 4f, TitleWidth = 200f;
    private const float BadgeGap = 8f;
    private const float BadgeRadius = 5f, BadgeTop = 5f, BadgeWidth = 22f, BadgeHeight = 16f,
        BadgeFontSize = 10f;

    private const float FirstCardTop = 32f;
    private const float CardGap = 6f;

    /// <summary>The most lines a card shows.</summary>
    private const int MostLinesPerCard = 3;

    private const float CardHeaderHeight = 36f, CardLineHeight = 16f, CardBottomPadding = 6f, CardRadius = 10f;
    private const int CardClipRadius = 10;
    private const float EdgeWidth = 4f;

    private const float CardIconLeft = 10f, CardIconTop = 8f,
        CardIconSize = 22f;

    private const float CardNameSize = 13.5f,
        CardTextLeft = 40f;

    private const float CardNameWidth = 170f, CardRowHeight = 22f, ProgressSize = 11f,
        ProgressLeft = 200f;

    private const float ProgressWidth = 90f;
    private const float BulletOffset = 5f, BulletSize = 5f;

    private const float LineFontSize = 12f, LineTextLeft = 52f,
        LineTextWidth = 238f;

    /// <summary>
    /// Starts empty so a frame before the first collection still has a list to count.
    /// </summary>
    private List<TrackedQuest> current = [];
}
