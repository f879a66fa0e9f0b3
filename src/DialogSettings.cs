/*
 * Declares the BepInEx config entries for the quest dialog: its placement, size, scaling,
 * automatic close distance and button texts. The entries are split over a window section and a
 * buttons section. Bind must run before any entry is read, because every field stays null until it
 * is assigned there. Numeric window values are bound through UiSettings.Range with the bounds
 * defined below.
 */
using BepInEx.Configuration;

namespace DvergrRedux
{
    internal static class DialogSettings
    {
        private const float DefaultOffsetX = 0f;
        /// <summary>
        /// Both offsets are measured in pixels from the chosen anchor and allow up to 2000 in
        /// either direction.
        /// </summary>
        private const float MinOffsetX = -2000f, MaxOffsetX = 2000f;

        private const float DefaultOffsetY = 0f;
        private const float MinOffsetY = -2000f, MaxOffsetY = 2000f;

        /// <summary>
        /// Width and height are in pixels, and each has its own minimum and maximum.
        /// </summary>
        private const float DefaultWidth = 460f, MinWidth = 300f, MaxWidth = 1200f;
        private const float DefaultHeight = 420f, MinHeight = 250f, MaxHeight = 1000f;

        // Extra size on top of the game's own interface scale.
        private const float DefaultScale = 1f, MinScale = 0.5f, MaxScale = 4f;

        /// <summary>
        /// Measured in metres between the player and the Dvergr. The dialog closes by itself beyond
        /// this distance.
        /// </summary>
        private const float DefaultCloseDistance = 10f;
        private const float MinCloseDistance = 2f;
        private const float MaxCloseDistance = 50f;

        /// <summary>
        /// Both section names below begin with this prefix, and it is the only public constant
        /// here.
        /// </summary>
        public const string SectionPrefix = "Dialog - ";
        private const string WindowSection = "Dialog - Window";
        private const string TextSection = "Dialog - Buttons";

        public static ConfigEntry<UiAnchor> Anchor;
        public static ConfigEntry<float> OffsetX, OffsetY;
        public static ConfigEntry<float> Width, Height;
        public static ConfigEntry<bool> Draggable;
        public static ConfigEntry<bool> MatchGameScale;
        public static ConfigEntry<float> Scale;
        public static ConfigEntry<float> CloseDistance;

        public static ConfigEntry<string> AcceptLabel, TurnInLabel, DeclineLabel, CloseLabel;

        public static void Bind(ConfigFile config)
        {
            Anchor = config.Bind(WindowSection, "Anchor", UiAnchor.Center,
                "Which point of the screen the dialog is positioned relative to.");
            OffsetX = config.Bind(WindowSection, "OffsetX", DefaultOffsetX,
                UiSettings.Range(MinOffsetX, MaxOffsetX, "Horizontal offset in pixels from the anchor. Positive moves right."));
            OffsetY = config.Bind(WindowSection, "OffsetY", DefaultOffsetY,
                UiSettings.Range(MinOffsetY, MaxOffsetY, "Vertical offset in pixels from the anchor. Positive moves up."));
            Width = config.Bind(WindowSection, "Width", DefaultWidth,
                UiSettings.Range(MinWidth, MaxWidth, "Dialog width in pixels."));
            Height = config.Bind(WindowSection, "Height", DefaultHeight,
                UiSettings.Range(MinHeight, MaxHeight, "Dialog height in pixels."));
            // MatchGameScale follows the game's interface scale, and Scale multiplies on top of
            // it.
            MatchGameScale = config.Bind(WindowSection, "MatchGameScale", true,
                "Scale the dialog by the same amount as the game's own interface, so it follows the GUI scale setting and your resolution.");
            Scale = config.Bind(WindowSection, "Scale", DefaultScale,
                UiSettings.Range(MinScale, MaxScale, "Extra size multiplier applied on top of the game's scale."));
            // Dragging is off by default, and a dragged position does not carry over to the next
            // opening.
            Draggable = config.Bind(WindowSection, "Draggable", false,
                "Allow dragging the dialog with the mouse. The position resets every time the dialog opens.");
            CloseDistance = config.Bind(WindowSection, "CloseDistance", DefaultCloseDistance,
                UiSettings.Range(MinCloseDistance, MaxCloseDistance, "The dialog closes by itself if you walk this many metres away from the Dvergr."));

            // The labels are shown as written, with no placeholder replacement.
            AcceptLabel = config.Bind(TextSection, "AcceptLabel", "Accept", "Text on the accept button.");
            TurnInLabel = config.Bind(TextSection, "TurnInLabel", "Turn in", "Text on the button that hands in the finished quest.");
            DeclineLabel = config.Bind(TextSection, "DeclineLabel", "Not now", "Text on the button that closes the dialog while a quest is being offered.");
            CloseLabel = config.Bind(TextSection, "CloseLabel", "Close", "Text on the close button when there is nothing to accept.");
        }
    }
}
