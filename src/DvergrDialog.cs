using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DvergrRedux
{
    /// <summary>
    /// Custom modal dialog built on a Jotunn wood panel, with a title, a body text
    /// and accept/turn-in, decline or close buttons, styled by <see cref="JatifyStyle.Skin"/>
    /// and kept on top by <see cref="JatifyCompat.DrawOnTop"/>.
    /// Dialog shown when talking to a Dvergr: it offers the quest, lets the
    /// player turn in or hand over a finished one, or simply closes. The
    /// dialog closes on Escape, when either side dies, or when the player
    /// walks too far away.
    /// </summary>
    internal static class DvergrDialog
    {
        // Panel layout
        private const float SideMargin = 35f;
        /// <summary>
        /// Layout rule: body top = TopMargin + TitleHeight + GapBelowTitle, and body bottom = panel
        /// bottom + BottomReserved.
        /// </summary>
        private const float TopMargin = 30f;
        private const float TitleHeight = 40f;
        private const float GapBelowTitle = 10f;
        /// <summary>Distance from the panel's bottom edge to the accept-button centre.</summary>
        private const float AcceptCenterFromBottom = 90f;
        /// <summary>Distance from the panel's bottom edge to the close/decline-button centre.</summary>
        private const float CloseCenterFromBottom = 40f;
        /// <summary>Height reserved at the bottom of the panel for the buttons + spacing.</summary>
        private const float BottomReserved = 120f;
        /// <summary>
        /// Keeps a very short configured panel from producing a zero or negative body height.
        /// </summary>
        private const float MinimumBodyHeight = 40f;

        private static GameObject panel;
        private static Character giver;
        private static bool inputBlocked;
        /// <summary>
        /// Chooses the plea variant over the quest variant. Build and both click handlers branch on
        /// it.
        /// </summary>
        private static bool captive;
        /// <summary>Who the captor turned out to be, picked once when the dialog is offered.</summary>
        private static string offeredCaptor;

        public static bool IsOpen => panel != null;

        public static void Open(Character character)
        {
            // Only one dialog exists at a time; a second Open while one is showing is ignored.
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

            // These quest calls run before Build, so the status, text and buttons Build picks
            // reflect whatever they change.
            giver = character;
            captive = false;
            // Opening the dialog counts as talking to the Dvergr.
            DvergrTowerQuest.CompleteTalk(player);
            DvergrBossQuest.RememberGiver(player, character);
            DvergrBossQuest.PrepareOffer(player, character);

            Build();
            SetInputBlocked(true);
        }

        /// <summary>Opens the captive variant: a plea, and one chance to lie to their captor.</summary>
        public static void OpenCaptive(Character character)
        {
            if (panel != null || character == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }

            giver = character;
            captive = true;
            // Cleared first so a captor rolled for an earlier plea can never carry over.
            offeredCaptor = null;

            // Roll the captor ONCE, when the plea is first offered. Building the dialog later - a tick,
            // a repaint - must not re-roll, because the player would see a lie quietly become the truth.
            if (CaptiveQuest.StatusOf(player, character) == QuestStatus.Available
                && !CaptiveQuest.TryPickCaptor(character, out offeredCaptor))
            {
                player.Message(MessageHud.MessageType.Center, CaptiveQuest.Format(CaptiveSettings.NoCaptorMessage.Value, null, null));
                // Nothing was built and input is not blocked yet, so dropping the giver is all the
                // undo needed.
                giver = null;
                return;
            }

            Build();
            SetInputBlocked(true);
        }

        public static void Close()
        {
            if (panel != null)
            {
                Object.Destroy(panel);
            }

            // State is reset even when the panel object is already gone, so Close is safe to call
            // repeatedly.
            panel = null;
            giver = null;
            captive = false;
            offeredCaptor = null;

            // Only releases input if this dialog blocked it.
            SetInputBlocked(false);
        }

        /// <summary>
        /// Tears the open panel down and rebuilds it in place. Used when a setting that can change
        /// the panel's text is altered at run time, so an open dialog always matches the options.
        /// </summary>
        public static void RebuildIfOpen()
        {
            if (panel == null)
            {
                return;
            }

            // giver, captive and offeredCaptor are kept, so a rebuilt captive plea shows the same
            // captor and input stays blocked.
            Object.Destroy(panel);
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
            // Any of these leaves nothing valid to talk to, or asks to leave. Escape is read here
            // because input is blocked for the game.
            bool closeForSafety = player == null || player.IsDead() || giver == null || giver.IsDead() ||
                                  ZInput.GetKeyDown(KeyCode.Escape);

            if (closeForSafety)
            {
                Close();
                return;
            }

            // Runs after the null checks above, since it dereferences both player and giver.
            float maxDistance = DialogSettings.CloseDistance.Value;
            // Distance is full 3D, so climbing far above or below the giver also closes the
            // dialog.
            if (Vector3.Distance(player.transform.position, giver.transform.position) > maxDistance)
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
            if (blocked)
            {
                GUIManager.BlockInput(true);
                inputBlocked = true;
                return;
            }

            // Prevents a Close with no open dialog from calling BlockInput(false) and releasing a
            // block this class never took.
            if (!inputBlocked)
            {
                return;
            }

            GUIManager.BlockInput(false);
            inputBlocked = false;
        }

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            Player player = Player.m_localPlayer;

            // Everything below depends on whether this is the captive plea or the quest dialog, so decide
            // up front and let the shared layout code only ever look at these values.
            QuestStatus status;
            string titleText;
            string bodyText;
            bool handsOver = false;

            if (captive && player != null)
            {
                status = CaptiveQuest.StatusOf(player, giver);
                titleText = CaptiveQuest.DialogTitle();
                bodyText = CaptiveQuest.DialogBody(player, giver, CaptiveQuest.OfferedCaptorName(offeredCaptor));
            }
            else
            {
                // Without a local player the quest branch falls back to the plain offer text and
                // an Available status.
                status = player != null ? DvergrBossQuest.GetStatus(player, giver) : QuestStatus.Available;
                titleText = player != null ? DvergrBossQuest.DialogTitle(player, giver) : BossQuestSettings.Format(BossQuestSettings.Title.Value);
                bodyText = player != null ? DvergrBossQuest.DialogBody(player, giver, status) : BossQuestSettings.Format(BossQuestSettings.OfferText.Value);
                handsOver = player != null && DvergrBossQuest.CanHandOver(player, giver);
            }

            bool showAccept = status == QuestStatus.Available;
            // A hand-over shows the primary button even when the status is not ReadyToTurnIn.
            bool showTurnIn = status == QuestStatus.ReadyToTurnIn || handsOver;

            float panelWidth = DialogSettings.Width.Value;
            float panelHeight = DialogSettings.Height.Value;
            // For example, a 500-wide panel gives a 430-wide body; anything under 170 wide is
            // clamped to 100.
            float innerWidth = Mathf.Max(100f, panelWidth - (SideMargin * 2f));

            // Top-centre anchor: text offsets are measured downward from the panel top, hence the
            // negative y.
            Vector2 anchorTop = Anchor.TopCentre;
            // Bottom-centre anchor: button offsets are measured upward from the panel bottom.
            Vector2 anchorBottom = Anchor.BottomCentre;

            // The panel is anchored at the configured position and moved by OffsetX/OffsetY from there.
            // Title and body both anchor relative to this panel, so they move together.
            Vector2 panelAnchor = UiSettings.AnchorVector(DialogSettings.Anchor.Value);

            Color titleColour = UiSettings.ResolveColor(UiSettings.TitleColor, gui.ValheimOrange);
            Color bodyColour = UiSettings.ResolveColor(UiSettings.BodyColor, gui.ValheimBeige);

            panel = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                panelAnchor,
                panelAnchor,
                new Vector2(DialogSettings.OffsetX.Value, DialogSettings.OffsetY.Value),
                panelWidth,
                panelHeight,
                DialogSettings.Draggable.Value);

            // Scaled AFTER CreateWoodpanel has finished sizing and anchoring it. Its width and height above
            // are still the logical size the layout below was built around; the scale multiplies that whole
            // unit, so the title, body and buttons all grow together instead of being re-laid-out.
            UiScale.Apply(panel, DialogSettings.Scale.Value, DialogSettings.MatchGameScale.Value);

            // Title (anchor + pivot both centre, small offset from top).
            gui.CreateText(
                titleText,
                panel.transform,
                anchorTop,
                anchorTop,
                new Vector2(0f, -50f),
                UiSettings.ResolveFont(UiSettings.TitleFont.Value),
                UiSettings.TitleFontSize.Value,
                titleColour,
                true,
                Color.black,
                // Label width leaves a 35px margin on each side.
                innerWidth,
                TitleHeight,
                false);

            // Body text, filling the space between the title and the reserved button area:
            //
            //     offsetY = -(bodyCenterFromTop)
            //     bodyCenterFromTop = TopMargin + TitleHeight + GapBelowTitle + (bodyHeight/2)
            float bodyHeight = Mathf.Max(MinimumBodyHeight, panelHeight - TopMargin - TitleHeight - GapBelowTitle - BottomReserved);
            // Example with a 400-high panel: bodyHeight = 400 - 30 - 40 - 10 - 120 = 200, so the
            // centre sits 80 + 100 = 180 below the top.
            float bodyCenterFromTop = TopMargin + TitleHeight + GapBelowTitle + (bodyHeight / 2f);
            GameObject body = gui.CreateText(
                bodyText,
                panel.transform,
                anchorTop,
                anchorTop,
                new Vector2(0f, -bodyCenterFromTop),
                UiSettings.ResolveFont(UiSettings.BodyFont.Value),
                UiSettings.BodyFontSize.Value,
                bodyColour,
                true,
                Color.black,
                innerWidth,
                bodyHeight,
                false);

            Text bodyLabel = body.GetComponent<Text>();
            // Wrap plus Truncate cut long text off at the bottom of its box instead of letting it
            // run over the buttons.
            bodyLabel.horizontalOverflow = HorizontalWrapMode.Wrap;
            bodyLabel.verticalOverflow = VerticalWrapMode.Truncate;
            bodyLabel.alignment = TextAnchor.UpperLeft;

            if (showAccept || showTurnIn)
            {
                // Label priority: accept first, then hand-over, then the ordinary turn-in.
                string primaryLabel = showAccept ? DialogSettings.AcceptLabel.Value
                                     : handsOver ? QuestVarietySettings.HandOverLabel.Value
                                     : DialogSettings.TurnInLabel.Value;
                GameObject primary = gui.CreateButton(primaryLabel, panel.transform, anchorBottom, anchorBottom, new Vector2(0f, AcceptCenterFromBottom), 220f, 45f);
                if (showAccept)
                {
                    primary.GetComponent<Button>().onClick.AddListener(OnAcceptClicked);
                }
                else
                {
                    primary.GetComponent<Button>().onClick.AddListener(OnTurnInClicked);
                }

                GameObject decline = gui.CreateButton(DialogSettings.DeclineLabel.Value, panel.transform, anchorBottom, anchorBottom, new Vector2(0f, CloseCenterFromBottom), 160f, 35f);
                decline.GetComponent<Button>().onClick.AddListener(Close);
            }
            else
            {
                // With no quest action, the single close button sits at 65, between the two-button
                // positions.
                GameObject close = gui.CreateButton(DialogSettings.CloseLabel.Value, panel.transform, anchorBottom, anchorBottom, new Vector2(0f, 65f), 160f, 40f);
                close.GetComponent<Button>().onClick.AddListener(Close);
            }

            // Apply the custom styling and keep the panel drawn on top.
            JatifyStyle.Skin(panel, null);
            // Applied last, once every child element exists.
            JatifyCompat.DrawOnTop(panel);
        }

        private static void OnTurnInClicked()
        {
            Player player = Player.m_localPlayer;

            if (captive)
            {
                // Leaves the dialog either way: a failed attempt has spent its chance, and a successful
                // one means there is nothing left to plead for.
                if (player != null && giver != null)
                {
                    CaptiveQuest.TurnIn(player, giver);
                }

                Close();
                return;
            }

            // If handing in fails, stay open so the message is on screen next to the button.
            if (player != null && giver != null && !DvergrBossQuest.TurnIn(player, giver) && DvergrBossQuest.CanHandOver(player, giver))
            {
                return;
            }

            // The marker is refreshed because the quest state may have just changed.
            QuestTracker.InvalidateMarker();
            Close();
        }

        private static void OnAcceptClicked()
        {
            Player player = Player.m_localPlayer;
            if (player == null || giver == null)
            {
                // With no player or giver there is nothing to accept for, so the dialog just
                // closes.
                Close();
                return;
            }

            if (captive)
            {
                // Leaves the dialog whether or not there was a captor - with none left to lie to, accepting
                // is dead weight and the Dvergr is simply not held after all.
                if (offeredCaptor != null)
                {
                    CaptiveQuest.Accept(player, giver, offeredCaptor);
                }

                Close();
                return;
            }

            if (!DvergrBossQuest.TryAccept(player, giver, out string refusal))
            {
                // Keep the dialog open so the refusal reads exactly where the player clicked.
                player.Message(MessageHud.MessageType.Center, refusal);
                // The refusal text comes from TryAccept and is shown as is.
                return;
            }

            QuestTracker.InvalidateMarker();
            Close();
        }
    }
}
