using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrRedux
{
    /// <summary>
    /// Dialog shown when talking to a Dvergr: it offers the quest, lets the
    /// player turn in or hand over a finished one, or simply closes. The
    /// dialog closes on Escape, when either side dies, or when the player
    /// walks too far away.
    /// </summary>
    internal static class DvergrDialog
    {
        private const float SideMargin = 35f;
        private const float TopMargin = 30f;
        private const float TitleHeight = 40f;
        private const float GapBelowTitle = 10f;
        private const float AcceptCenterFromBottom = 90f;
        private const float CloseCenterFromBottom = 40f;
        private const float BottomReserved = 120f;
        private const float MinimumBodyHeight = 40f;

        private static GameObject panel;
        private static Character giver;
        private static bool inputBlocked;

        public static bool IsOpen { get { return panel != null; } }

        public static void Open(Character character)
        {
            // A second Open while a panel exists is ignored, so the first giver and input block
            // stay in place.
            if (panel != null || character == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Bail out before touching giver or quest state, so a failed open leaves nothing half
            // set.
            if (player == null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            // Giver is set before Build, because Build reads it for status, body and title.
            giver = character;
            // Opening the dialog counts as talking to the Dvergr.
            DvergrTowerQuest.CompleteTalk(player);
            // Giver is remembered and the offer prepared before Build, so the first build already
            // shows the current quest state.
            DvergrBossQuest.RememberGiver(player, character);
            DvergrBossQuest.PrepareOffer(player, character);
            Build();
            SetInputBlocked(true);
        }

        public static void Close()
        {
            if (panel != null)
            {
                UnityEngine.Object.Destroy(panel);
            }

            panel = null;
            giver = null;
            SetInputBlocked(false);
        }

        /// <summary>
        /// Used when quest state changes while the dialog is open; the giver and input block are
        /// kept, only the panel is rebuilt.
        /// </summary>
        public static void RebuildIfOpen()
        {
            if (panel == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(panel);
            panel = null;
            Build();
        }

        public static void Tick()
        {
            if (panel == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // Checked every frame; a dead giver or player, or Escape, closes the dialog before the
            // distance test needs positions.
            if (player == null || player.IsDead() || giver == null || giver.IsDead()
                || ZInput.GetKeyDown(KeyCode.Escape, true))
            {
                Close();
                return;
            }

            // Distance is full 3D, so climbing far above or below the giver also closes the
            // dialog.
            if (Vector3.Distance(player.transform.position, giver.transform.position)
                > DialogSettings.CloseDistance.Value)
            {
                Close();
            }
        }

        /// <summary>
        /// Block the player's input while the dialog is up, so walking,
        /// attacking and other key handling can't fight with the panel.
        /// Called with false again when the panel closes.
        /// </summary>
        private static void SetInputBlocked(bool blocked)
        {
            // The inputBlocked flag makes unblocking happen only after a real block, so Close can
            // run repeatedly, or without Open, and never releases a block the dialog did not set.
            if (blocked)
            {
                GUIManager.BlockInput(true);
                inputBlocked = true;
            }
            else if (inputBlocked)
            {
                GUIManager.BlockInput(false);
                inputBlocked = false;
            }
        }

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;

            // With no local player the dialog falls back to the plain offer text and an Available
            // status, so it still builds.
            QuestStatus status = Player.m_localPlayer == null
                ? QuestStatus.Available
                : DvergrBossQuest.GetStatus(Player.m_localPlayer, giver);
            string body = Player.m_localPlayer == null
                ? BossQuestSettings.Format(BossQuestSettings.OfferText.Value)
                : DvergrBossQuest.DialogBody(Player.m_localPlayer, giver, status);
            bool offerAvailable = status == QuestStatus.Available;
            bool turnInQuest = Player.m_localPlayer != null
                && DvergrBossQuest.CanHandOver(Player.m_localPlayer, giver);
            // A hand-over quest counts as turn-in even when its status is not ReadyToTurnIn.
            bool turnInAvailable = status == QuestStatus.ReadyToTurnIn || turnInQuest;

            // Label width leaves a 35px margin on each side.
            float label = Mathf.Max(100f, DialogSettings.Width.Value - 70f);

            // Top-centre anchor: text offsets are measured downward from the panel top, hence the
            // negative y.
            Vector2 middle = new Vector2(0.5f, 1f);
            // Bottom-centre anchor: button offsets are measured upward from the panel bottom.
            Vector2 bottom = new Vector2(0.5f, 0f);

            // Anchored by the configured anchor and offsets.
            Vector2 anchorSpot = UiSettings.AnchorVector(DialogSettings.Anchor.Value);
            Color dialogTitle = UiSettings.ResolveColor(UiSettings.TitleColor, gui.ValheimOrange);
            Color dialogText = UiSettings.ResolveColor(UiSettings.BodyColor, gui.ValheimBeige);

            panel = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                anchorSpot, anchorSpot,
                new Vector2(DialogSettings.OffsetX.Value, DialogSettings.OffsetY.Value),
                DialogSettings.Width.Value, DialogSettings.Height.Value,
                DialogSettings.Draggable.Value);
            UiScale.Apply(panel, DialogSettings.Scale.Value, DialogSettings.MatchGameScale.Value);

            string title = Player.m_localPlayer == null
                ? BossQuestSettings.Format(BossQuestSettings.Title.Value)
                : DvergrBossQuest.DialogTitle(Player.m_localPlayer, giver);
            gui.CreateText(
                title, panel.transform,
                middle, middle, new Vector2(0f, -(TopMargin + TitleHeight / 2f)),
                UiSettings.ResolveFont(UiSettings.TitleFont.Value),
                UiSettings.TitleFontSize.Value,
                dialogTitle, true, Color.black,
                label, TitleHeight,
                false);

            // Keep the body text inside the wood panel, above the buttons.
            float bodyTop = TopMargin + TitleHeight + GapBelowTitle;
            // For example a 400px height gives 400 - 80 - 120 = 200px of body; a small panel still
            // gets 40px, which may overlap the buttons.
            float bodyHeight = Mathf.Max(MinimumBodyHeight, DialogSettings.Height.Value - bodyTop - BottomReserved);
            Text textComponent = gui.CreateText(
                body, panel.transform,
                middle, middle, new Vector2(0f, -(bodyTop + bodyHeight / 2f)),
                UiSettings.ResolveFont(UiSettings.BodyFont.Value),
                UiSettings.BodyFontSize.Value,
                dialogText, true, Color.black,
                label, bodyHeight,
                false).GetComponent<Text>();
            textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Overflowing body text is cut off rather than drawn over the buttons.
            textComponent.verticalOverflow = VerticalWrapMode.Truncate;
            textComponent.alignment = TextAnchor.UpperLeft;

            if (offerAvailable || turnInAvailable)
            {
                // Offer wins over turn-in; a hand-over quest uses its own label.
                string primaryLabel = offerAvailable ? DialogSettings.AcceptLabel.Value
                    : turnInQuest ? QuestVarietySettings.HandOverLabel.Value : DialogSettings.TurnInLabel.Value;
                GameObject button = gui.CreateButton(
                    primaryLabel, panel.transform,
                    bottom, bottom, new Vector2(0f, AcceptCenterFromBottom), 220f, 45f);
                if (offerAvailable)
                {
                    button.GetComponent<Button>().onClick.AddListener(OnAcceptClicked);
                }
                else
                {
                    button.GetComponent<Button>().onClick.AddListener(OnTurnInClicked);
                }
                // The decline button reuses SideMargin (35) as its height.
                GameObject decline = gui.CreateButton(
                    DialogSettings.DeclineLabel.Value, panel.transform,
                    bottom, bottom, new Vector2(0f, CloseCenterFromBottom), 160f, SideMargin);
                decline.GetComponent<Button>().onClick.AddListener(Close);
            }
            else
            {
                GameObject close = gui.CreateButton(
                    DialogSettings.CloseLabel.Value, panel.transform,
                    bottom, bottom, new Vector2(0f, 65f), 160f, 40f);
                close.GetComponent<Button>().onClick.AddListener(Close);
            }
        }

        private static void OnTurnInClicked()
        {
            Player player = Player.m_localPlayer;
            if (player != null && giver != null)
            {
                bool turnedIn = DvergrBossQuest.TurnIn(player, giver);
                // When turn-in fails and the cargo can still be handed over, the dialog stays open
                // to show the explanation.
                if (!turnedIn && DvergrBossQuest.CanHandOver(player, giver))
                {
                    // A hand-over quest failed while the cargo was still held:
                    // keep the dialog open so the player sees that explanation.
                    return;
                }
            }
            // Any other outcome, including a missing player or giver, refreshes the marker and
            // closes.
            QuestTracker.InvalidateMarker();
            Close();
        }

        private static void OnAcceptClicked()
        {
            Player player = Player.m_localPlayer;
            if (player == null || giver == null)
            {
                Close();
                return;
            }

            // On failure the reason is shown and the dialog stays open so the player can retry.
            if (!DvergrBossQuest.TryAccept(player, giver, out string message))
            {
                player.Message(MessageHud.MessageType.Center, message);
                return;
            }

            QuestTracker.InvalidateMarker();
            Close();
        }
    }

}
