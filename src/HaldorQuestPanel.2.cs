using System;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrRedux;

/// <summary>
///     A button on Haldor's shop window that opens our own panel describing the quest.
///     Nothing here touches the shop's item lists or the trade screen.
/// </summary>
internal static class HaldorQuestPanel
{
    private static readonly Color UnaffordableColor = new(0.55f, 0.55f, 0.55f, 1f);

    private const float SideMargin = 35f;
    private const float TopMargin = 30f;
    private const float TitleHeight = 40f;
    private const float GapBelowTitle = 10f;
    private const float StatusHeight = 40f;
    private const float StatusCenterFromBottom = 100f;
    private const float AcceptCenterFromBottom = 50f;
    private const float BottomReserved = 130f;
    private const float MinimumDescriptionHeight = 40f;

    private const float CoinCheckInterval = 0.5f;

    private static GameObject questButton;
    private static Text questButtonLabel;
    private static Color labelColor = Color.white;
    private static float nextCoinCheck;

    private static GameObject questPanel;
    private static Text statusText;
    private static Button acceptButton;
    private static Text acceptLabel;
    private static Trader currentTrader;

    private static bool repairMissingLogged;
    private static string loggedRepairName;

    public static void OnStoreShown(StoreGui gui, Trader trader)
    {
        DvergrRedux.Log.LogDebug($"Store opened for trader token '{(trader != null ? trader.m_name : "null")}'");
        currentTrader = trader;
        EnsureCreated(gui);
        TryPlaceAboveRepair(gui);
        ApplyVisibility();
    }

    public static void OnStoreHidden()
    {
        currentTrader = null;
        if (questPanel != null)
        {
            questPanel.SetActive(false);
        }
    }

    /// <summary>Rebuilds the button and panel with the current settings.</summary>
    public static void Rebuild()
    {
        // The open state is read before DestroyUi clears the panel reference, so a rebuild with
        // the panel showing reopens it afterwards.
        bool panelOpen = questPanel != null && questPanel.activeSelf;

        DestroyUi();

        StoreGui gui = StoreGui.instance;
        // With no trader open there is no window to rebuild into; the UI is then created fresh on
        // the next OnStoreShown.
        if (currentTrader == null || gui == null)
        {
            return;
        }

        EnsureCreated(gui);
        ApplyVisibility();
        // The panel is only reopened when the rebuilt button is visible, so a rebuild that hides
        // the button also leaves the panel closed.
        if (panelOpen && questButton != null && questButton.activeSelf)
        {
            OpenQuestPanel();
        }
    }

    /// <summary>
    ///     Destroys the button and panel.
    /// </summary>
    public static void DestroyUi()
    {
        if (questButton != null)
        {
            UnityEngine.Object.Destroy(questButton);
        }
        if (questPanel != null)
        {
            UnityEngine.Object.Destroy(questPanel);
        }
        questButton = null;
        questButtonLabel = null;
        questPanel = null;
        statusText = null;
        acceptButton = null;
        acceptLabel = null;
    }

    private static bool IsHaldor(Trader trader)
    {
        // The trader name must match the configured token exactly, case included.
        return trader != null
               && string.Equals(trader.m_name, DvergrRedux.HaldorTraderName.Value, StringComparison.Ordinal);
    }

    private static void ApplyVisibility()
    {
        if (questButton == null || questPanel == null)
        {
            return;
        }

        questButton.SetActive(UiSettings.ButtonVisible.Value && IsHaldor(currentTrader)
                                                             && !ShouldHideForProgress());
        // Applying visibility always closes the panel; it only opens again through the button.
        questPanel.SetActive(false);
        UpdateButton();
    }

    /// <summary>
    ///     The coin counter can't watch the player's inventory, so it's refreshed if
    ///     coins move while the window is open.
    /// </summary>
    public static void Tick()
    {
        if (questButton == null || !questButton.activeSelf)
        {
            return;
        }

        // Checks run at most every half second of real time, using unscaled time so a paused or
        // slowed game still refreshes.
        if (Time.unscaledTime < nextCoinCheck)
        {
            return;
        }
        nextCoinCheck = Time.unscaledTime + CoinCheckInterval;

        // The repair button can be created after the store opens, so placement is
        // re-checked here rather than trusted to whatever ran on ShowShop.
        if (StoreGui.instance != null)
        {
            TryPlaceAboveRepair(StoreGui.instance);
        }

        UpdateButton();
    }

    private static bool PriceApplies(Player player)
    {
        // A zero or negative cost never shows a price. Once paid, or once the quest has left
        // Available, the price no longer applies.
        return UiSettings.QuestCost.Value > 0
               && DvergrTowerQuest.GetStatus(player) == QuestStatus.Available
               && !DvergrTowerQuest.IsPaid(player);
    }

    private static int CountCoins(Player player)
    {
        return player.GetInventory().CountItems(UiSettings.CostItem.Value);
    }

    /// <summary>
    ///     The price stays on the button while it applies and is greyed out when you
    ///     can't afford it. After you pay (or accept) it goes for good.
    /// </summary>
    private static void UpdateButton()
    {
        Player player = Player.m_localPlayer;
        if (questButton == null || questButtonLabel == null || player == null)
        {
            return;
        }

        bool priceApplies = PriceApplies(player);
        int cost = UiSettings.QuestCost.Value;

        string text = UiSettings.ButtonLabel.Value;
        if (priceApplies)
        {
            // For example, a cost of 50 turns "{cost}" in the cost line into "50", formatted for
            // the player's culture.
            text += "\n" + UiSettings.CostLine.Value.Replace("{cost}",
                cost.ToString(CultureInfo.CurrentCulture));
        }

        // Assignments are skipped when nothing changed, since this runs twice a second.
        if (questButtonLabel.text != text)
        {
            questButtonLabel.text = text;
        }

        // The grey colour only appears while a price applies; otherwise the label keeps the colour
        // it was created with.
        Color wanted = priceApplies && CountCoins(player) < cost ? UnaffordableColor : labelColor;
        if (questButtonLabel.color != wanted)
        {
            questButtonLabel.color = wanted;
        }
    }

    /// <summary>
    ///     Pays if there's a price to pay and you can afford it, then opens the
    ///     window, which says what to do next.
    /// </summary>
    private static void OnQuestButtonClicked()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        if (PriceApplies(player))
        {
            int cost = UiSettings.QuestCost.Value;
            // Without enough coins nothing is taken and the panel stays closed; the button is
            // refreshed so the grey colour shows.
            if (CountCoins(player) < cost)
            {
                UpdateButton();
                return;
            }

            // Coins are removed before the quest is marked paid, so the paid flag is only set
            // after the check above passed.
            player.GetInventory().RemoveItem(UiSettings.CostItem.Value, cost);
            DvergrTowerQuest.SetPaid(player);
            player.Message(MessageHud.MessageType.TopLeft,
                UiSettings.PaidMessage.Value.Replace("{cost}",
                    cost.ToString(CultureInfo.CurrentCulture)));
        }

        UpdateButton();
        OpenQuestPanel();
    }

    private static bool ShouldHideForProgress()
    {
        Player player = Player.m_localPlayer;
        // Only hides when a local player exists; with none, the button stays visible.
        return UiSettings.HideAfterAccept.Value && player != null
                                                && DvergrTowerQuest.GetStatus(player) != QuestStatus.Available;
    }

    private static void EnsureCreated(StoreGui gui)
    {
        // Both objects must exist; if only one does, everything is destroyed and rebuilt so the
        // two stay paired.
        if (questButton != null && questPanel != null)
        {
            return;
        }

        // Without Jotunn's GUI manager or the shop's root panel there is nothing to build on, and
        // the next store opening tries again.
        if (GUIManager.Instance == null || gui.m_rootPanel == null)
        {
            return;
        }

        DestroyUi();

        Transform root = gui.m_rootPanel.transform;

        questButton = CreateQuestButton(gui, root);
        UiScale.Apply(questButton, UiSettings.ButtonScale.Value, false);

        questButtonLabel = questButton.GetComponentInChildren<Text>();
        // The original label colour is kept so it can be restored after the grey unaffordable
        // colour.
        labelColor = questButtonLabel != null ? questButtonLabel.color : Color.white;

        if (questButtonLabel != null)
        {
            // The label takes the shop's buy button text settings.
            MatchBuyButtonText(gui);

            // A long label shrinks into the fixed cell rather than growing it or
            // leaving the window to paint outside it.
            questButtonLabel.resizeTextForBestFit = true;
            questButtonLabel.resizeTextMinSize = 8;
            // The maximum is the font size taken from the buy button, so best fit only ever
            // shrinks the text.
            questButtonLabel.resizeTextMaxSize = questButtonLabel.fontSize;
            questButtonLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        questButton.GetComponent<Button>().onClick.AddListener(OnQuestButtonClicked);

        TryPlaceAboveRepair(gui);
        BuildQuestPanel(root);
    }

    /// <summary>
    ///     Copies the font, style and size of the shop's buy button text onto our label.
    /// </summary>
    private static void MatchBuyButtonText(StoreGui gui)
    {
        if (gui.m_buyButton == null)
        {
            return;
        }

        // Legacy Text is looked for first, TMP only as a fallback.
        Text buyText = gui.m_buyButton.GetComponentInChildren<Text>(true);
        if (buyText != null)
        {
            if (buyText.font != null)
            {
                questButtonLabel.font = buyText.font;
            }
            questButtonLabel.fontStyle = buyText.fontStyle;
            questButtonLabel.fontSize = buyText.fontSize;
            return;
        }

        // Where the buy button uses TextMeshPro, only its size is taken.
        TMPro.TMP_Text tmp = gui.m_buyButton.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (tmp != null)
        {
            // TextMeshPro sizes are floats; legacy Text needs a whole number.
            questButtonLabel.fontSize = Mathf.RoundToInt(tmp.fontSize);
        }
    }

    private static GameObject CreateQuestButton(StoreGui gui, Transform root)
    {
        Vector2 anchor = UiSettings.AnchorVector(UiSettings.ButtonAnchor.Value);
        return GUIManager.Instance.CreateButton(
            UiSettings.ButtonLabel.Value, root,
            anchor, anchor,
            new Vector2(UiSettings.ButtonOffsetX.Value, UiSettings.ButtonOffsetY.Value),
            UiSettings.ButtonWidth.Value, UiSettings.ButtonHeight.Value);
    }

    /// <summary>
    ///     Places our button a gap above the store's Repair button, at the Repair
    ///     button's size. Without one, the configured anchor and offset are used.
    /// </summary>
    private static void TryPlaceAboveRepair(StoreGui gui)
    {
        if (questButton == null)
        {
            return;
        }

        RectTransform rt = questButton.GetComponent<RectTransform>();
        var parent = rt.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        RectTransform repair = UiSettings.PlaceAboveRepair.Value ? FindRepairButton(gui) : null;
        if (repair != null)
        {
            var corners = new Vector3[4];
            // The repair corners are converted into the parent's local space so size and position
            // work with any canvas scale.
            repair.GetWorldCorners(corners); // bottom-left, top-left, top-right, bottom-right
            Vector3 bottomLeft = parent.InverseTransformPoint(corners[0]);
            Vector3 topRight = parent.InverseTransformPoint(corners[2]);

            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.sizeDelta = new Vector2(topRight.x - bottomLeft.x, topRight.y - bottomLeft.y);
            // Anchor and pivot are both the parent's bottom-left, so the position is measured from
            // parent.rect's min corner. The gap puts the button that far above the repair button's
            // top edge.
            rt.anchoredPosition = new Vector2(bottomLeft.x - parent.rect.xMin,
                topRight.y - parent.rect.yMin + UiSettings.RepairGap.Value);

            // The scale is reset here on both paths because each placement overwrites the
            // RectTransform.
            rt.localScale = Vector3.one * UiSettings.ButtonScale.Value;
        }
        else
        {
            Vector2 anchor = UiSettings.AnchorVector(UiSettings.ButtonAnchor.Value);
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(UiSettings.ButtonWidth.Value, UiSettings.ButtonHeight.Value);
            rt.anchoredPosition = new Vector2(UiSettings.ButtonOffsetX.Value, UiSettings.ButtonOffsetY.Value);

            rt.localScale = Vector3.one * UiSettings.ButtonScale.Value;
        }

        // An open panel that follows the button is moved along with it.
        if (questPanel != null && questPanel.activeSelf)
        {
            PositionPanel();
        }
    }

    /// <summary>
    ///     Finds the active Repair button on the open store page, by its object name
    ///     or by the text of its label.
    /// </summary>
    private static RectTransform FindRepairButton(StoreGui gui)
    {
        Button[] buttons = gui.GetComponentsInChildren<Button>(true);
        foreach (Button button in buttons)
        {
            // Our own button is skipped because its label could contain the word as well.
            if (button.gameObject == questButton || !button.gameObject.activeInHierarchy)
            {
                continue;
            }

            // A button matches on either its object name or any label text, in any case; the first
            // match in hierarchy order wins.
            bool nameMatches = button.name.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0;
            bool textMatches = false;
            foreach (Text text in button.GetComponentsInChildren<Text>(true))
            {
                if (text.text != null && text.text.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    textMatches = true;
                }
            }
            foreach (TMPro.TMP_Text tmp in button.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (tmp.text != null && tmp.text.IndexOf("repair", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    textMatches = true;
                }
            }

            if (nameMatches || textMatches)
            {
                // The log is written only when the chosen button changes, since this runs every
                // half second.
                if (loggedRepairName != button.name)
                {
                    loggedRepairName = button.name;
                    DvergrRedux.Log.LogInfo($"Placing the Quests button above '{button.name}'.");
                }
                return button.GetComponent<RectTransform>();
            }
        }

        // The missing-button log, with the list of button names, is written once per session.
        if (!repairMissingLogged)
        {
            repairMissingLogged = true;
            var names = new StringBuilder();
            foreach (Button button in buttons)
            {
                names.Append(button.name).Append(", ");
            }
            DvergrRedux.Log.LogInfo($"No Repair button found in the shop window. Buttons there: {names}");
        }
        return null;
    }

    private static void BuildQuestPanel(Transform root)
    {
        GUIManager gui = GUIManager.Instance;

        float w = UiSettings.PanelWidth.Value;
        float h = UiSettings.PanelHeight.Value;
        // The content width never drops below 100 units, even for a narrow panel.
        float contentWidth = Mathf.Max(StatusCenterFromBottom, w - SideMargin * 2f);

        Vector2 topCenter = new(0.5f, 1f);
        Vector2 bottomCenter = new(0.5f, 0f);

        Color titleColor = UiSettings.ResolveColor(UiSettings.TitleColor, gui.ValheimOrange);
        Color bodyColor = UiSettings.ResolveColor(UiSettings.BodyColor, gui.ValheimBeige);
        Color statusColor = UiSettings.ResolveColor(UiSettings.StatusColor, gui.ValheimYellow);

        Vector2 panelAnchor = UiSettings.AnchorVector(UiSettings.PanelAnchor.Value);
        questPanel = gui.CreateWoodpanel(
            root, panelAnchor, panelAnchor,
            new Vector2(UiSettings.PanelOffsetX.Value, UiSettings.PanelOffsetY.Value),
            w, h, UiSettings.PanelDraggable.Value);
        UiScale.Apply(questPanel, UiSettings.PanelScale.Value, false);

        gui.CreateText(
            DvergrTowerQuest.Title, questPanel.transform,
            topCenter, topCenter,
            new Vector2(0f, -(TopMargin + TitleHeight / 2f)),
            UiSettings.ResolveFont(UiSettings.TitleFont.Value), UiSettings.TitleFontSize.Value,
            titleColor, true, Color.black,
            contentWidth, TitleHeight, false);

        float descriptionTop = TopMargin + TitleHeight + GapBelowTitle;
        // The description fills the space between the title and the reserved bottom strip, but
        // stays at least 40 units tall. For example, a 400 high panel gives 400 - 80 - 130 = 190.
        float descriptionHeight = Mathf.Max(MinimumDescriptionHeight, h - descriptionTop - BottomReserved);
        GameObject descriptionObject = gui.CreateText(
            DvergrTowerQuest.Description, questPanel.transform,
            topCenter, topCenter,
            new Vector2(0f, -(descriptionTop + descriptionHeight / 2f)),
            UiSettings.ResolveFont(UiSettings.BodyFont.Value), UiSettings.BodyFontSize.Value,
            bodyColor, true, Color.black,
            contentWidth, descriptionHeight, false);
        Text description = descriptionObject.GetComponent<Text>();
        // Long text wraps and is cut off at the panel rather than shrunk to fit.
        description.horizontalOverflow = HorizontalWrapMode.Wrap;
        description.verticalOverflow = VerticalWrapMode.Truncate;
        description.alignment = TextAnchor.UpperLeft;

        statusText = gui.CreateText(
            string.Empty, questPanel.transform,
            bottomCenter, bottomCenter,
            new Vector2(0f, StatusCenterFromBottom),
            UiSettings.ResolveFont(UiSettings.TitleFont.Value), UiSettings.StatusFontSize.Value,
            statusColor, true, Color.black,
            contentWidth, StatusHeight, false).GetComponent<Text>();
        statusText.horizontalOverflow = HorizontalWrapMode.Wrap;

        GameObject acceptButtonObject = gui.CreateButton(
            UiSettings.AcceptLabel.Value, questPanel.transform,
            bottomCenter, bottomCenter,
            new Vector2(0f, AcceptCenterFromBottom),
            220f, 45f);
        acceptButton = acceptButtonObject.GetComponent<Button>();
        acceptLabel = acceptButtonObject.GetComponentInChildren<Text>();
        acceptButton.onClick.AddListener(OnAcceptClicked);

        // The panel starts hidden; OpenQuestPanel shows it.
        questPanel.SetActive(false);
    }

    /// <summary>
    ///     Refreshes the panel's state, places it next to the button when that's
    ///     configured, and shows it.
    /// </summary>
    private static void OpenQuestPanel()
    {
        // State is refreshed before showing so stale text is never on screen, even for one frame.
        Refresh();
        PositionPanel();
        questPanel.SetActive(true);
    }

    private static void PositionPanel()
    {
        if (!UiSettings.PanelAboveButton.Value || questButton == null || questPanel == null)
        {
            return;
        }

        var rt = questPanel.GetComponent<RectTransform>();
        var parent = rt.parent as RectTransform;
        if (parent == null)
        {
            return;
        }

        var buttonRect = questButton.GetComponent<RectTransform>();
        var corners = new Vector3[4];
        buttonRect.GetWorldCorners(corners);
        Vector3 buttonTopLeft = parent.InverseTransformPoint(corners[1]);

        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;

        // PanelOffset moves it; left at zero, the panel's bottom-left corner sits
        // exactly on the button's top-left corner.
        rt.anchoredPosition = new Vector2(buttonTopLeft.x - parent.rect.xMin + UiSettings.PanelOffsetX.Value,
            buttonTopLeft.y - parent.rect.yMin + UiSettings.PanelOffsetY.Value);
    }

    private static void OnAcceptClicked()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        switch (DvergrTowerQuest.GetStatus(player))
        {
            case QuestStatus.Available:
                // On failure the search gives a reason, which is shown to the player.
                if (!DvergrLocationSearch.TryBegin(player, out string reason))
                {
                    player.Message(MessageHud.MessageType.Center, reason);
                }
                break;

            case QuestStatus.Active:
                if (DvergrTowerQuest.ShowOnMap(player))
                {
                    player.Message(MessageHud.MessageType.Center,
                        "The " + DvergrTowerQuest.SiteName + " is marked on your map.");
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center,
                        "Haldor has lost track of the " + DvergrTowerQuest.SiteName + ". Ask him again.");
                }
                break;
        }

        // Refreshed after either action so the label and status match the new state, including the
        // searching state.
        Refresh();
    }

    /// <summary>
    ///     Re-checks quest state while the panel is open, so it stays right if the
    ///     quest moves on with the panel still on screen.
    /// </summary>
    public static void RefreshIfOpen()
    {
        // Once the quest has moved past Available and hiding is enabled, both the button and the
        // panel close at once.
        if (questButton != null && questPanel != null && ShouldHideForProgress())
        {
            questButton.SetActive(false);
            questPanel.SetActive(false);
            return;
        }

        // The cost label is tied to paying and progress, both of which can move while
        // the window is open, so it's re-checked here whether or not it's showing.
        UpdateButton();

        if (questPanel == null || !questPanel.activeSelf || statusText == null)
        {
            return;
        }
        Refresh();
    }

    private static void Refresh()
    {
        // While the location search runs, the accept button is disabled so it can't start a second
        // search.
        if (DvergrLocationSearch.IsSearching)
        {
            statusText.text = "Haldor is consulting his maps...";
            acceptLabel.text = UiSettings.SearchingLabel.Value;
            acceptButton.interactable = false;
            return;
        }

        Player player = Player.m_localPlayer;
        // With no local player the panel shows the not-started state, with the button disabled.
        switch (player != null ? DvergrTowerQuest.GetStatus(player) : QuestStatus.Available)
        {
            case QuestStatus.Available:
                statusText.text = "Not started";
                acceptLabel.text = UiSettings.AcceptLabel.Value;
                acceptButton.interactable = player != null;
                break;

            case QuestStatus.Active:
                statusText.text = "Active: find the " + DvergrTowerQuest.SiteName + " marked on your map.";
                acceptLabel.text = UiSettings.ShowOnMapLabel.Value;
                acceptButton.interactable = true;
                break;

            case QuestStatus.ReadyToTurnIn:
                // This state leaves the status and button as they were.
                break;

            case QuestStatus.Completed:
                statusText.text = "Completed";
                acceptLabel.text = "Completed";
                acceptButton.interactable = false;
                break;
        }
    }
}
