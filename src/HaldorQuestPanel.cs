using System;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DvergrRedux
{
	// A "Quest" button in Haldor's store and a panel for the single tower quest. The button only
	// shows while Haldor's shop is open.
	/// <summary>
	///     A button on Haldor's shop window that opens our own panel describing the quest.
	///     Nothing here touches the shop's item lists or the trade screen.
	/// </summary>
	internal static class HaldorQuestPanel
	{
		// Panel geometry. A fixed interior layout keeps the title on top and the Accept button
		// at the bottom while only the description in the middle stretches.
		const float SideMargin            = 35f;   // left/right indent for every row
		/// <summary>
		/// The title row's centre is TopMargin plus half of TitleHeight below the panel top: 30 +
		/// 20 = 50.
		/// </summary>
		const float TopMargin             = 30f;   // gap above the title text
		const float TitleHeight           = 40f;
		const float GapBelowTitle         = 10f;   // clear air between title and description
		const float StatusHeight          = 40f;
		const float StatusCenterFromBottom = 100f;
		const float AcceptCenterFromBottom = 50f;  // Accept row
		/// <summary>
		/// Used only to size the description; the status and Accept rows themselves are placed from
		/// the bottom by their own constants.
		/// </summary>
		const float BottomReserved        = 130f;  // status line + Accept row + a bit of air
		const float MinimumDescriptionHeight = 40f;

		const float CoinCheckInterval     = 0.5f;  // how often the payment line re-tallies coins
		const int   SmallestLabelSize     = 8;
		const float PanelGapBelowButton   = 8f;

		static GameObject questButton;
		static Text questButtonLabel;
		static Color labelColor = Color.white;
		static readonly Color UnaffordableColor = new Color(0.55f, 0.55f, 0.55f, 1f);
		static float nextCoinCheck;

		static GameObject questPanel;
		static Text statusText;
		static Button acceptButton;
		static Text acceptLabel;

		static Trader currentTrader;

		static bool repairMissingLogged;
		static string loggedRepairName;

		// Under Jatify the button sits left of the coin tally at the tally's height. Width and
		// gap are given in the tally's own units and scaled along with it.
		const float QuestButtonWidth = 110f;
		const float QuestButtonGap = 10f;

		public static void OnStoreShown(StoreGui gui, Trader trader)
		{
			DvergrRedux.Log.LogDebug($"Store opened for trader token '{(trader != null ? trader.m_name : "null")}'");
			// Stored first, because ApplyVisibility and Rebuild both decide from this trader.
			currentTrader = trader;
			EnsureCreated(gui);
			// The button is placed before ApplyVisibility shows it, so it never appears at a stale
			// spot.
			TryPlaceAboveRepair(gui);
			ApplyVisibility();
		}

		public static void OnStoreHidden()
		{
			// A null trader makes IsHaldor false, so a later ApplyVisibility hides the button.
			currentTrader = null;
			if (questPanel != null)
			{
				questPanel.SetActive(false);
			}
			// Without Jatify the button lives under the store's root panel and hides with it.
			// Under Jatify it sits on another root and must be hidden here.
			if (questButton != null && JatifyCompat.Loaded)
			{
				questButton.SetActive(false);
			}
		}

		// Drop the quest UI and build it again on the current store gui, so a panel open at the
		// moment cannot cling to the old quest state.
		public static void Rebuild()
		{
			// Reopen the panel afterwards only if it was already open.
			bool panelWasOpen = questPanel != null && questPanel.activeSelf;
			// Object.Destroy only takes effect at the end of the frame. DestroyUi therefore also
			// nulls the fields, so EnsureCreated below sees nothing left and builds anew.
			DestroyUi();

			StoreGui gui = StoreGui.instance;
			if (currentTrader == null || gui == null)
			{
				// With no trader or store the UI stays torn down until the next OnStoreShown
				// builds it.
				return;
			}
			EnsureCreated(gui);
			ApplyVisibility();
			// The panel is only reopened while the rebuilt button is visible, so a quest that has
			// since become hidden does not pop open.
			if (panelWasOpen && questButton != null && questButton.activeSelf)
			{
				OpenQuestPanel();
			}
		}

		// Tear the UI down so the next EnsureCreated() builds it fresh.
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
			// These fields are nulled at once, not left to the deferred Destroy, because
			// EnsureCreated and every other method test them for null.
			questButton = null;
			questButtonLabel = null;
			questPanel = null;
			statusText = null;
			acceptButton = null;
			acceptLabel = null;
		}

		static bool IsHaldor(Trader trader)
		{
			// The name must match the configured trader name exactly, case included.
			return trader != null && string.Equals(trader.m_name, DvergrRedux.HaldorTraderName.Value, StringComparison.Ordinal);
		}

		static void ApplyVisibility()
		{
			if (questButton == null || questPanel == null)
			{
				return;
			}
			// The button is activated before DrawOnTop, which skips inactive targets. A hidden
			// button therefore gets no overriding canvas.
			questButton.SetActive(UiSettings.ButtonVisible.Value && IsHaldor(currentTrader) && Unlocked() && !ShouldHideForProgress());

			// Keep the button in front of the store window.
			JatifyCompat.DrawOnTop(questButton);

			// The panel only opens from the button, so it always starts closed.
			questPanel.SetActive(false);
			UpdateButton();
		}

		// Keep the button docked and its colour right while the store is open. Called every frame
		// because the price and the player's coins may change while the store is already shown.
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

			// Under Jatify the store window can move at any time, so keep the button docked to it
			// every frame.
			if (JatifyCompat.Loaded && StoreGui.instance != null)
			{
				TryPlaceAboveRepair(StoreGui.instance);
			}

			// Coins and placement are re-checked every CoinCheckInterval, so 0.5 gives two checks
			// a second. Unscaled time keeps this running while the game's time scale is zero.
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

		// True when the price should be shown and gate opening the panel. It applies until the
		// quest is accepted, and to nobody once the payment has been taken.
		static bool PriceApplies(Player player)
		{
			// A cost of zero or less means the quest is free, and the price line never shows.
			return UiSettings.QuestCost.Value > 0 && DvergrTowerQuest.GetStatus(player) == QuestStatus.Available && !DvergrTowerQuest.IsPaid(player);
		}

		// Counts the configured cost item across the whole inventory.
		static int CountCoins(Player player)
		{
			return player.GetInventory().CountItems(UiSettings.CostItem.Value);
		}

		/// <summary>
		///     The price stays on the button while it applies and is greyed out when you
		///     can't afford it. After you pay (or accept) it goes for good.
		/// </summary>
		static void UpdateButton()
		{
			Player player = Player.m_localPlayer;
			if (questButton == null || questButtonLabel == null || player == null)
			{
				return;
			}

			bool chargeable = PriceApplies(player);
			int cost = UiSettings.QuestCost.Value;

			string line = UiSettings.ButtonLabel.Value;
			if (chargeable)
			{
				// Every "{cost}" in the configured line is replaced by the cost, formatted for the
				// current culture.
				line += "\n" + UiSettings.CostLine.Value.Replace("{cost}", cost.ToString(CultureInfo.CurrentCulture));
			}
			// Assignments are skipped when nothing changed, since this runs twice a second.
			if (questButtonLabel.text != line)
			{
				questButtonLabel.text = line;
			}

			// The label turns grey only while a price applies and the player is short. With a cost
			// of 50, holding 30 greys it and holding 50 does not.
			Color wanted = !chargeable || CountCoins(player) >= cost ? labelColor : UnaffordableColor;
			if (questButtonLabel.color != wanted)
			{
				questButtonLabel.color = wanted;
			}
		}

		/// <summary>
		///     Pays if there's a price to pay and you can afford it, then opens the
		///     window, which says what to do next.
		/// </summary>
		static void OnQuestButtonClicked()
		{
			Player player = Player.m_localPlayer;
			if (player == null)
			{
				return;
			}

			// The gold leaves the player the first time the quest is opened, and never comes off
			// again. The recorded payment is what stops a second opening from charging twice.
			if (PriceApplies(player))
			{
				int cost = UiSettings.QuestCost.Value;
				// When the player is short, the label is refreshed so it shows grey, and the panel
				// stays closed. Nothing is taken.
				if (CountCoins(player) < cost)
				{
					UpdateButton();
					return;
				}

				// The item is removed before the payment is recorded. Once SetPaid runs,
				// PriceApplies is false, and later clicks open the panel for free.
				player.GetInventory().RemoveItem(UiSettings.CostItem.Value, cost);
				DvergrTowerQuest.SetPaid(player);
				player.Message(MessageHud.MessageType.TopLeft, UiSettings.PaidMessage.Value.Replace("{cost}", cost.ToString(CultureInfo.CurrentCulture)));
			}

			UpdateButton();
			OpenQuestPanel();
		}

		// True when no progress gate stands in the way, or the player already has it. The key may
		// be a global key of the world or a unique key on the player.
		static bool Unlocked()
		{
			// A null or whitespace-only setting counts as no gate.
			string key = UiSettings.RequiredKey.Value != null ? UiSettings.RequiredKey.Value.Trim() : "";
			if (key.Length == 0)
			{
				return true;
			}
			// The world's global key is checked first. The local player's unique key is the
			// fallback, and with no local player the gate stays locked.
			if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key))
			{
				return true;
			}
			Player player = Player.m_localPlayer;
			return player != null && player.HaveUniqueKey(key);
		}

		// Only hides when HideAfterAccept is on and the quest is already underway, so it cannot
		// strand a player who has not started yet.
		static bool ShouldHideForProgress()
		{
			Player player = Player.m_localPlayer;
			return UiSettings.HideAfterAccept.Value
				&& player != null
				&& DvergrTowerQuest.GetStatus(player) != QuestStatus.Available;
		}

		static void EnsureCreated(StoreGui gui)
		{
			if (questButton != null && questPanel != null)
			{
				return;
			}
			// Without Jotunn's GUIManager or the store's root panel nothing is built. The other
			// methods then return early on the null fields.
			if (GUIManager.Instance == null || gui.m_rootPanel == null)
			{
				return;
			}

			// Only one of the two may be left over, so start clean.
			DestroyUi();

			Transform root = gui.m_rootPanel.transform;

			// Jatify replaces the store window on screen, so our UI goes on the JatifyUI overlay
			// root, or beside the vanilla store panel when that root cannot be found.
			Transform jatifyRoot = JatifyCompat.Host();
			if (jatifyRoot != null)
			{
				root = jatifyRoot;
			}
			else if (JatifyCompat.Loaded && root.parent != null)
			{
				root = root.parent;
			}

			questButton = CreateQuestButton(gui, root);
			UiScale.Apply(questButton, UiSettings.ButtonScale.Value, false);

			// Match JatifyUI's look before the label colour is read.
			JatifyStyle.Skin(questButton, null);

			questButtonLabel = questButton.GetComponentInChildren<Text>();
			// The original label colour is kept so it can be restored after the grey unaffordable
			// colour.
			// Read after skinning, so the colour restored when the player can afford the price is
			// the skinned one.
			labelColor = questButtonLabel != null ? questButtonLabel.color : Color.white;
			if (questButtonLabel != null)
			{
				// The label takes the shop's buy button text settings.
				MatchBuyButtonText(gui);
				// A long label shrinks into the fixed cell rather than growing it or
				// leaving the window to paint outside it.
				questButtonLabel.resizeTextForBestFit = true;
				questButtonLabel.resizeTextMinSize = SmallestLabelSize;
				// The label may only shrink from its current size, down to SmallestLabelSize. This
				// runs after MatchBuyButtonText because that call sets fontSize.
				questButtonLabel.resizeTextMaxSize = questButtonLabel.fontSize;
				questButtonLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
			}

			Button button = questButton.GetComponent<Button>();
			button.onClick.AddListener(OnQuestButtonClicked);

			TryPlaceAboveRepair(gui);
			BuildQuestPanel(root);
			JatifyStyle.Skin(questPanel, null);
		}

		/// <summary>
		///     Copies the font, style and size of the shop's buy button text onto our label.
		/// </summary>
		static void MatchBuyButtonText(StoreGui gui)
		{
			if (gui.m_buyButton == null)
			{
				return;
			}
			// Legacy Text is looked for first, TMP only as a fallback.
			Text template = gui.m_buyButton.GetComponentInChildren<Text>(true);
			if (template != null)
			{
				// Copy the buy button's font so both labels look alike.
				if (template.font != null)
				{
					questButtonLabel.font = template.font;
				}
				questButtonLabel.fontStyle = template.fontStyle;
				questButtonLabel.fontSize = template.fontSize;
				return;
			}
			// Where the buy button uses TextMeshPro, only its size is taken.
			TMP_Text tmp = gui.m_buyButton.GetComponentInChildren<TMP_Text>(true);
			if (tmp != null)
			{
				// TextMeshPro sizes are floats and are rounded to the nearest whole size, so 18.6
				// becomes 19.
				questButtonLabel.fontSize = Mathf.RoundToInt(tmp.fontSize);
			}
		}

		// Place the button at its own configured anchor and position, clear of the store gui.
		static GameObject CreateQuestButton(StoreGui gui, Transform root)
		{
			// Single-anchor layout, same as the panel.
			Vector2 anchor = UiSettings.AnchorVector(UiSettings.ButtonAnchor.Value);
			return GUIManager.Instance.CreateButton(
				UiSettings.ButtonLabel.Value,
				root,
				anchor,
				anchor,
				new Vector2(UiSettings.ButtonOffsetX.Value, UiSettings.ButtonOffsetY.Value),
				UiSettings.ButtonWidth.Value,
				UiSettings.ButtonHeight.Value);
		}

		// Keep the button size, scale, and anchor in sync. Whether it goes above the repair
		// button or floats on its own is a live setting too, so flipping it needs no reload.
		/// <summary>
		///     Places our button a gap above the store's Repair button, at the Repair
		///     button's size. Without one, the configured anchor and offset are used.
		/// </summary>
		static void TryPlaceAboveRepair(StoreGui gui)
		{
			if (questButton == null)
			{
				return;
			}

			RectTransform buttonRect = questButton.GetComponent<RectTransform>();
			RectTransform buttonParent = buttonRect.parent as RectTransform;
			if (buttonParent == null)
			{
				return;
			}

			// Under Jatify the vanilla store panel is not shown, so the repair button is not
			// looked for; the button docks to Jatify's store window instead.
			RectTransform storeWindow = JatifyCompat.StoreWindow();
			// The repair button is searched for only when no Jatify store window is showing and
			// PlaceAboveRepair is on.
			RectTransform repairRect = storeWindow == null && UiSettings.PlaceAboveRepair.Value ? FindRepairButton(gui) : null;

			// Jatify's coin tally, when its window has one.
			RectTransform coins = storeWindow != null
				? storeWindow.Find("Coins") as RectTransform
				: null;

			if (coins != null)
			{
				// Measure the tally in the parent's space: its height there gives the button's
				// height, and its ratio to the tally's own height scales the width and the gap.
				Vector3[] coinsCorners = new Vector3[4];
				coins.GetWorldCorners(coinsCorners);
				// Corner 0 is the tally's bottom-left and corner 1 its top-left, both taken into
				// the button parent's space.
				Vector3 tally = buttonParent.InverseTransformPoint(coinsCorners[0]);
				float tallyHeight = buttonParent.InverseTransformPoint(coinsCorners[1]).y - tally.y;
				// Scale is the tally's height in the parent divided by its own height, so 45 over
				// 30 gives 1.5: width 165 and gap 15. A zero-height tally uses 1.
				float scale = coins.rect.height > 0f ? tallyHeight / coins.rect.height : 1f;

				buttonRect.anchorMin = Vector2.zero;
				buttonRect.anchorMax = Vector2.zero;
				buttonRect.pivot = Anchor.BottomRightPivot;
				// The size is already measured in the parent's space, so no extra scale on top.
				buttonRect.localScale = Vector3.one;
				buttonRect.sizeDelta = new Vector2(QuestButtonWidth * scale, tallyHeight);
				// With both anchors at the parent's bottom-left, positions are offsets from
				// rect.xMin and rect.yMin. The bottom-right pivot puts the button's right edge one
				// gap left of the tally, with the bottoms level.
				buttonRect.anchoredPosition = new Vector2(
					(tally.x - buttonParent.rect.xMin) - (QuestButtonGap * scale),
					tally.y - buttonParent.rect.yMin);
			}
			else if (storeWindow != null)
			{
				// No coin tally to line up with: centre the button under the store window's
				// bottom edge.
				Vector3[] bodyCorners = new Vector3[4];
				storeWindow.GetWorldCorners(bodyCorners);
				Vector3 bodyBottomLeft = buttonParent.InverseTransformPoint(bodyCorners[0]);
				// Corner 3 is the bottom-right. With the top-centre pivot, the button hangs
				// RepairGap below the window's bottom edge, centred between these two x values.
				Vector3 bodyBottomRight = buttonParent.InverseTransformPoint(bodyCorners[3]);

				buttonRect.anchorMin = Vector2.zero;
				buttonRect.anchorMax = Vector2.zero;
				buttonRect.pivot = Anchor.TopCentre;
				buttonRect.sizeDelta = new Vector2(
					UiSettings.ButtonWidth.Value,
					UiSettings.ButtonHeight.Value);
				buttonRect.anchoredPosition = new Vector2(
					((bodyBottomLeft.x + bodyBottomRight.x) / 2f) - buttonParent.rect.xMin,
					bodyBottomLeft.y - buttonParent.rect.yMin - UiSettings.RepairGap.Value);
				buttonRect.localScale = Vector3.one * UiSettings.ButtonScale.Value;
			}
			else if (repairRect != null)
			{
				Vector3[] repairCorners = new Vector3[4];
				// The repair corners are converted into the parent's local space so size and position
				// work with any canvas scale.
				repairRect.GetWorldCorners(repairCorners);
				Vector3 bottomLeft = buttonParent.InverseTransformPoint(repairCorners[0]);
				Vector3 topRight = buttonParent.InverseTransformPoint(repairCorners[2]);

				buttonRect.anchorMin = Vector2.zero;
				buttonRect.anchorMax = Vector2.zero;
				buttonRect.pivot = Vector2.zero;
				// The size copies the repair button's extent in the parent's space. ButtonScale is
				// then applied on top of it.
				buttonRect.sizeDelta = new Vector2(
					topRight.x - bottomLeft.x,
					topRight.y - bottomLeft.y);
				// Anchor and pivot are both the parent's bottom-left, so the position is measured from
				// parent.rect's min corner. The gap puts the button that far above the repair button's
				// top edge.
				buttonRect.anchoredPosition = new Vector2(
					bottomLeft.x - buttonParent.rect.xMin,
					topRight.y - buttonParent.rect.yMin + UiSettings.RepairGap.Value);
				buttonRect.localScale = Vector3.one * UiSettings.ButtonScale.Value;
			}
			else
			{
				// No repair button to match, so there is no size to inherit: fall back on the
				// configured one, at the configured anchor.
				Vector2 anchor = UiSettings.AnchorVector(UiSettings.ButtonAnchor.Value);
				buttonRect.anchorMin = anchor;
				buttonRect.anchorMax = anchor;
				buttonRect.pivot = Anchor.Centre;
				buttonRect.sizeDelta = new Vector2(
					UiSettings.ButtonWidth.Value,
					UiSettings.ButtonHeight.Value);
				buttonRect.anchoredPosition = new Vector2(
					UiSettings.ButtonOffsetX.Value,
					UiSettings.ButtonOffsetY.Value);
				buttonRect.localScale = Vector3.one * UiSettings.ButtonScale.Value;
			}

			// The panel lines up off the button, so it has to be relaid out whenever the button
			// moves.
			if (questPanel != null && questPanel.activeSelf)
			{
				PositionPanel();
			}
		}

		// Find the vanilla repair button; skips our own button and anything inactive.
		static RectTransform FindRepairButton(StoreGui gui)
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

		// ---- Quest panel ------------------------------------------------------

		static void BuildQuestPanel(Transform root)
		{
			GUIManager gui = GUIManager.Instance;
			float width = UiSettings.PanelWidth.Value;
			float height = UiSettings.PanelHeight.Value;

			// Text rows span the panel less the side margins, but never narrower than 100.
			float innerWidth = Mathf.Max(100f, width - (SideMargin * 2f));

			Vector2 top = Anchor.TopCentre;
			Vector2 bottom = Anchor.BottomCentre;

			Color titleColor = UiSettings.ResolveColor(UiSettings.TitleColor, gui.ValheimOrange);
			Color bodyColor = UiSettings.ResolveColor(UiSettings.BodyColor, gui.ValheimBeige);
			Color statusColor = UiSettings.ResolveColor(UiSettings.StatusColor, gui.ValheimYellow);

			// One anchor for both corners, at the configured spot.
			Vector2 panelAnchor = UiSettings.AnchorVector(UiSettings.PanelAnchor.Value);
			questPanel = gui.CreateWoodpanel(
				root,
				panelAnchor,
				panelAnchor,
				new Vector2(UiSettings.PanelOffsetX.Value, UiSettings.PanelOffsetY.Value),
				width,
				height,
				UiSettings.PanelDraggable.Value);
			UiScale.Apply(questPanel, UiSettings.PanelScale.Value, false);

			// Title: the whole row sits in the title-height strip under the top margin.
			gui.CreateText(
				DvergrTowerQuest.Title,
				questPanel.transform,
				top,
				top,
				new Vector2(0f, -(TopMargin + TitleHeight / 2f)),
				UiSettings.ResolveFont(UiSettings.TitleFont.Value),
				UiSettings.TitleFontSize.Value,
				titleColor,
				true,
				Color.black,
				innerWidth,
				TitleHeight,
				false);

			// Description: fills the space between the title and the reserved bottom rows.
			float descriptionTop = TopMargin + TitleHeight + GapBelowTitle;
			// With a panel height of 400, the description starts 80 down and gets 400 - 80 - 130 =
			// 190. A height of 200 would give -10 and is held at 40.
			float descriptionHeight = Mathf.Max(MinimumDescriptionHeight, height - descriptionTop - BottomReserved);
			GameObject descriptionRow = gui.CreateText(
				DvergrTowerQuest.Description,
				questPanel.transform,
				top,
				top,
				new Vector2(0f, -(descriptionTop + descriptionHeight / 2f)),
				UiSettings.ResolveFont(UiSettings.BodyFont.Value),
				UiSettings.BodyFontSize.Value,
				bodyColor,
				true,
				Color.black,
				innerWidth,
				descriptionHeight,
				false);

			// Wrap on the row width, cut off what does not fit, and start at the top left.
			Text descriptionText = descriptionRow.GetComponent<Text>();
			descriptionText.horizontalOverflow = HorizontalWrapMode.Wrap;
			// Text beyond the row height is cut off rather than spilling over the status line.
			descriptionText.verticalOverflow = VerticalWrapMode.Truncate;
			descriptionText.alignment = TextAnchor.UpperLeft;

			// Status line: fixed row above the buttons, centred on the panel.
			GameObject statusRow = gui.CreateText(
				string.Empty,
				questPanel.transform,
				bottom,
				bottom,
				new Vector2(0f, StatusCenterFromBottom),
				UiSettings.ResolveFont(UiSettings.TitleFont.Value),
				UiSettings.StatusFontSize.Value,
				statusColor,
				true,
				Color.black,
				innerWidth,
				StatusHeight,
				false);
			statusText = statusRow.GetComponent<Text>();
			statusText.horizontalOverflow = HorizontalWrapMode.Wrap;

			GameObject acceptRow = gui.CreateButton(
				UiSettings.AcceptLabel.Value,
				questPanel.transform,
				bottom,
				bottom,
				new Vector2(0f, AcceptCenterFromBottom),
				220f,
				45f);
			acceptButton = acceptRow.GetComponent<Button>();
			acceptLabel = acceptRow.GetComponentInChildren<Text>();

			acceptButton.onClick.AddListener(OnAcceptClicked);

			// The panel starts hidden; OpenQuestPanel shows it.
			questPanel.SetActive(false);
		}

		/// <summary>
		///     Refreshes the panel's state, places it next to the button when that's
		///     configured, and shows it.
		/// </summary>
		static void OpenQuestPanel()
		{
			// Texts and position are set before the panel is shown, so it never appears with stale
			// content. It must be active before DrawOnTop, which skips inactive targets.
			Refresh();
			PositionPanel();
			questPanel.SetActive(true);

			// Keep the panel in front of the store window once it is visible.
			JatifyCompat.DrawOnTop(questPanel);
		}

		// Docks the panel to the quest button by corner rather than by centre, so the measured
		// edge is exact at every panel size.
		static void PositionPanel()
		{
			// With PanelAboveButton off, the panel keeps the anchor and offset it was created
			// with.
			if (!UiSettings.PanelAboveButton.Value || questButton == null || questPanel == null)
			{
				return;
			}

			RectTransform panelRect = questPanel.GetComponent<RectTransform>();
			RectTransform panelParent = panelRect.parent as RectTransform;
			if (panelParent == null)
			{
				return;
			}

			// The button's corners, brought into the panel parent's space.
			Vector3[] corners = new Vector3[4];
			RectTransform buttonRect = questButton.GetComponent<RectTransform>();
			buttonRect.GetWorldCorners(corners);
			// Corner 1 is the button's top-left, in the panel parent's space.
			Vector3 topLeft = panelParent.InverseTransformPoint(corners[1]);

			if (JatifyCompat.StoreWindow() != null)
			{
				// Under Jatify the panel hangs below the button, its top-right corner just under
				// the button's bottom-right corner.
				Vector3 bottomRight = panelParent.InverseTransformPoint(corners[3]);
				panelRect.anchorMin = Vector2.zero;
				panelRect.anchorMax = Vector2.zero;
				panelRect.pivot = Anchor.TopRightPivot;
				panelRect.anchoredPosition = new Vector2(
					bottomRight.x - panelParent.rect.xMin,
					bottomRight.y - panelParent.rect.yMin - PanelGapBelowButton);
			}
			else
			{
				// Otherwise the panel's bottom-left corner sits on the button's top-left corner,
				// shifted by the configured offset.
				panelRect.anchorMin = Vector2.zero;
				panelRect.anchorMax = Vector2.zero;
				panelRect.pivot = Vector2.zero;
				// The same PanelOffset settings count from the button's corner here, but from the
				// panel anchor when the panel is created.
				panelRect.anchoredPosition = new Vector2(
					topLeft.x - panelParent.rect.xMin + UiSettings.PanelOffsetX.Value,
					topLeft.y - panelParent.rect.yMin + UiSettings.PanelOffsetY.Value);
			}
		}

		static void OnAcceptClicked()
		{
			Player player = Player.m_localPlayer;
			if (player == null)
			{
				return;
			}

			switch (DvergrTowerQuest.GetStatus(player))
			{
				case QuestStatus.Available:
				{
					// Start the search for the quest site. The unlock gate is checked again, since
					// the panel can stay open while it changes.
					// On failure the search gives a reason, which is shown to the player.
					string blocked;
					// While the gate is locked, Accept does nothing and shows no message. Refresh
					// below still runs.
					if (Unlocked() && !DvergrLocationSearch.TryBegin(player, out blocked))
					{
						player.Message(MessageHud.MessageType.Center, blocked);
					}
					break;
				}
				case QuestStatus.Active:
					if (DvergrTowerQuest.ShowOnMap(player))
					{
						player.Message(MessageHud.MessageType.Center, "The " + DvergrTowerQuest.SiteName + " is marked on your map.");
					}
					else
					{
						// The target is gone, so there is nothing to point the map at.
						player.Message(MessageHud.MessageType.Center, "Haldor has lost track of the " + DvergrTowerQuest.SiteName + ". Ask him again.");
					}
					break;
			}
			// If a search has just begun, this disables Accept and shows the searching text.
			Refresh();
		}

		/// <summary>
		///     Re-checks quest state while the panel is open, so it stays right if the
		///     quest moves on with the panel still on screen.
		/// </summary>
		public static void RefreshIfOpen()
		{
			// Once the quest is underway and HideAfterAccept is on, the button and panel are both
			// closed instead of refreshed.
			if (questButton != null && questPanel != null && ShouldHideForProgress())
			{
				questButton.SetActive(false);
				questPanel.SetActive(false);
				return;
			}

			// The cost label is tied to paying and progress, both of which can move while
			// the window is open, so it's re-checked here whether or not it's showing.
			UpdateButton();
			if (questPanel != null && questPanel.activeSelf && statusText != null)
			{
				Refresh();
			}
		}

		static void Refresh()
		{
			// A running search takes precedence over whatever status the quest reports.
			if (DvergrLocationSearch.IsSearching)
			{
				// Accept stays disabled while the search runs.
				statusText.text = "Haldor is consulting his maps...";
				acceptLabel.text = UiSettings.SearchingLabel.Value;
				acceptButton.interactable = false;
				return;
			}

			Player player = Player.m_localPlayer;
			// Without a local player the panel shows "Not started", but Accept stays disabled.
			QuestStatus status = player == null ? QuestStatus.Available : DvergrTowerQuest.GetStatus(player);

			switch (status)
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
}
