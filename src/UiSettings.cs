using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrRedux {
    /// <summary>
    /// Where the Quests button sits on Haldor's window. `BottomRight` is the
    /// southeast corner, `MiddleRight` the east edge halfway up.
    /// </summary>
    internal enum UiAnchor {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        Center,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }

    /// <summary>
    /// Which font to use for the quest text. Valheim's own set, so nothing has to
    /// be loaded from disk.
    /// </summary>
    internal enum UiFont {
        AveriaSerif,
        AveriaSerifBold,
        Norse,
        NorseBold,
    }

    /// <summary>
    /// Everything about the quest UI you can tune from the config file: where the
    /// Quests button sits, how the quest panel appears, and what the buttons say.
    /// </summary>
    internal static class UiSettings {
        /// <summary>
        /// The three section names below all begin with this prefix. A new UI section should keep
        /// it.
        /// </summary>
        public const string SectionPrefix = "UI - ";
        private const string ButtonSection = "UI - Quests Button";
        private const string PanelSection = "UI - Quest Panel";
        private const string TextSection = "UI - Text";
        /// <summary>
        /// Appended to all three colour descriptions. An empty value makes ResolveColor return the
        /// caller's fallback.
        /// </summary>
        private const string ColorHelp = "Hex colour such as #FFA03C or #FFA03CCC (with alpha). Leave empty to use Valheim's default.";

        /// <summary>
        /// All entries stay null until Bind has run, so Bind must come before any read.
        /// </summary>
        public static ConfigEntry<bool> ButtonVisible;
        public static ConfigEntry<bool> HideAfterAccept;
        public static ConfigEntry<string> RequiredKey;
        public static ConfigEntry<UiAnchor> ButtonAnchor;
        /// <summary>
        /// Horizontal offset from the anchor, in pixels. Positive moves right.
        /// </summary>
        public static ConfigEntry<float> ButtonOffsetX;
        /// <summary>
        /// Vertical offset from the anchor, in pixels. Positive moves up.
        /// </summary>
        public static ConfigEntry<float> ButtonOffsetY;
        /// <summary>
        /// Width and Height apply only when PlaceAboveRepair is off or no Repair button is showing.
        /// </summary>
        public static ConfigEntry<float> ButtonWidth;
        /// <summary>
        /// Put the Quests button directly above the shop's Repair button whenever
        /// that button is showing, with the same size. Traders Extended adds a
        /// Repair button to traders that repair items.
        /// </summary>
        public static ConfigEntry<bool> PlaceAboveRepair;
        /// <summary>
        /// Space between the Quests button and the Repair button, in pixels.
        /// </summary>
        public static ConfigEntry<float> RepairGap;

        /// <summary>
        /// Size multiplier for the Quests button.
        /// </summary>
        public static ConfigEntry<float> ButtonScale;
        /// <summary>
        /// Size multiplier for the quest panel.
        /// </summary>
        public static ConfigEntry<float> PanelScale;

        public static ConfigEntry<float> ButtonHeight;

        /// <summary>
        /// Ignored while PanelAboveButton is on, which is the default.
        /// </summary>
        public static ConfigEntry<UiAnchor> PanelAnchor;
        /// <summary>
        /// Horizontal offset from the anchor, in pixels. Positive moves right.
        /// </summary>
        public static ConfigEntry<float> PanelOffsetX;
        /// <summary>
        /// Vertical offset from the anchor, in pixels. Positive moves up.
        /// </summary>
        public static ConfigEntry<float> PanelOffsetY;
        public static ConfigEntry<float> PanelWidth;
        public static ConfigEntry<float> PanelHeight;
        public static ConfigEntry<bool> PanelDraggable;
        /// <summary>
        /// Lift the quest panel so its bottom left corner sits above the Quests
        /// button. The offsets then move it from there, and Anchor is ignored.
        /// </summary>
        public static ConfigEntry<bool> PanelAboveButton;

        public static ConfigEntry<string> ButtonLabel;
        public static ConfigEntry<string> AcceptLabel;
        public static ConfigEntry<string> ShowOnMapLabel;
        public static ConfigEntry<string> SearchingLabel;

        /// <summary>
        /// What Haldor charges to hear about the quest, in coins. 0 is free.
        /// </summary>
        public static ConfigEntry<int> QuestCost;
        /// <summary>
        /// Shared name of the item the price above is paid in. Defaults to
        /// `$item_coins`.
        /// </summary>
        public static ConfigEntry<string> CostItem;
        /// <summary>
        /// Line shown under the button label while the quest still has to be
        /// paid for, so the price is visible before the press. `{cost}` is
        /// the price.
        /// </summary>
        public static ConfigEntry<string> CostLine;
        /// <summary>
        /// Message shown when the price is taken. `{cost}` is the price.
        /// </summary>
        public static ConfigEntry<string> PaidMessage;

        public static ConfigEntry<UiFont> TitleFont;
        public static ConfigEntry<UiFont> BodyFont;
        public static ConfigEntry<int> TitleFontSize;
        public static ConfigEntry<int> BodyFontSize;
        public static ConfigEntry<int> StatusFontSize;
        public static ConfigEntry<string> TitleColor;
        public static ConfigEntry<string> BodyColor;
        public static ConfigEntry<string> StatusColor;

        public static void Bind(ConfigFile config) {
            ButtonVisible = config.Bind(ButtonSection, "Visible", true,
                "Show the Quests button on Haldor's shop window.");
            HideAfterAccept = config.Bind(ButtonSection, "HideAfterAccept", true,
                "Remove the Quests button from Haldor's shop once you have accepted his quest.");
            RequiredKey = config.Bind(ButtonSection, "RequiredKey", "",
                "World global key or player unique key needed before the Quests button shows. Leave empty for no requirement.");
            // BepInEx clamps a value read from the file into 0 to 100000, so the price is never
            // negative.
            QuestCost = config.Bind(ButtonSection, "Cost", 100,
                new ConfigDescription(
                    "How many coins Haldor charges to hear about the quest. 0 makes it free.",
                    new AcceptableValueRange<int>(0, 100000)));
            // The leading `$` is part of the shared name and has to stay.
            CostItem = config.Bind(ButtonSection, "CostItem", "$item_coins",
                "Shared name of the item the price is paid in.");
            PlaceAboveRepair = config.Bind(ButtonSection, "PlaceAboveRepairButton", true,
                "Put the Quests button directly above the shop's Repair button, with the same size, whenever one is showing. "
              + "Traders Extended adds that button to traders that repair items. Anchor, Offset, Width and Height below are used when this is off or no Repair button is showing.");
            RepairGap = config.Bind(ButtonSection, "RepairGap", 6f,
                Range(0f, 100f, "Space in pixels between the Quests button and the Repair button."));
            // With the defaults, the button sits 320 px right of and 110 px above the window's
            // bottom left corner.
            ButtonAnchor = config.Bind(ButtonSection, "Anchor", UiAnchor.BottomLeft,
                "Which point of the shop window the button is positioned relative to.");
            ButtonOffsetX = config.Bind(ButtonSection, "OffsetX", 320f,
                Range(-2000f, 2000f, "Horizontal offset in pixels from the anchor. Positive moves right."));
            ButtonOffsetY = config.Bind(ButtonSection, "OffsetY", 110f,
                Range(-2000f, 2000f, "Vertical offset in pixels from the anchor. Positive moves up."));
            ButtonScale = config.Bind(ButtonSection, "Scale", 1f,
                Range(0.5f, 4f, "Size multiplier for the Quests button."));
            ButtonWidth = config.Bind(ButtonSection, "Width", 96f,
                Range(40f, 600f, "Button width in pixels."));
            ButtonHeight = config.Bind(ButtonSection, "Height", 80f,
                Range(20f, 200f, "Button height in pixels."));

            // Defaults to on, so the Center anchor below only matters once this is turned off.
            PanelAboveButton = config.Bind(PanelSection, "AboveButton", true,
                "Put the quest panel's bottom left corner right above the Quests button. "
              + "OffsetX and OffsetY then move it from there, and Anchor is ignored.");
            PanelAnchor = config.Bind(PanelSection, "Anchor", UiAnchor.Center,
                "Which point of the shop window the quest panel is positioned relative to. Only used when AboveButton is off.");
            PanelOffsetX = config.Bind(PanelSection, "OffsetX", 0f,
                Range(-2000f, 2000f, "Horizontal offset in pixels from the anchor. Positive moves right."));
            PanelOffsetY = config.Bind(PanelSection, "OffsetY", 0f,
                Range(-2000f, 2000f, "Vertical offset in pixels from the anchor. Positive moves up."));
            PanelScale = config.Bind(PanelSection, "Scale", 1f,
                Range(0.5f, 4f, "Size multiplier for the quest panel."));
            PanelWidth = config.Bind(PanelSection, "Width", 420f,
                Range(300f, 1200f, "Panel width in pixels."));
            PanelHeight = config.Bind(PanelSection, "Height", 400f,
                Range(300f, 1000f, "Panel height in pixels."));
            PanelDraggable = config.Bind(PanelSection, "Draggable", false,
                "Allow dragging the panel with the mouse. The position resets whenever the UI is rebuilt.");

            ButtonLabel = config.Bind(TextSection, "ButtonLabel", "Quests",
                "Text on the Quests button.");
            AcceptLabel = config.Bind(TextSection, "AcceptLabel", "Accept Quest",
                "Text on the accept button.");
            ShowOnMapLabel = config.Bind(TextSection, "ShowOnMapLabel", "Show on Map",
                "Text on the accept button once the quest is active.");
            SearchingLabel = config.Bind(TextSection, "SearchingLabel", "Searching...",
                "Text on the accept button while the server is being asked for a tower.");
            // With Cost at 250, the default text reads "250 coins".
            CostLine = config.Bind(TextSection, "CostLine", "{cost} coins",
                "Shown on a second line under the button label while the quest still has to be paid for. "
              + "{cost} is the price.");
            PaidMessage = config.Bind(TextSection, "PaidMessage", "Haldor takes {cost} coins.",
                "Message shown when the price is taken from your inventory. {cost} is the price.");

            TitleFont = config.Bind(TextSection, "TitleFont", UiFont.AveriaSerifBold,
                "Font of the quest title in the Haldor panel and the Dvergr dialog.");
            BodyFont = config.Bind(TextSection, "BodyFont", UiFont.AveriaSerif,
                "Font of the quest text in the Haldor panel and the Dvergr dialog.");
            // Integer literals pick the int Range overload. A float range on an int entry makes
            // BepInEx throw when the entry is bound.
            TitleFontSize = config.Bind(TextSection, "TitleFontSize", 28,
                Range(10, 80, "Quest title size in the Haldor panel and the Dvergr dialog."));
            BodyFontSize = config.Bind(TextSection, "BodyFontSize", 18,
                Range(8, 60, "Quest text size in the Haldor panel and the Dvergr dialog."));
            StatusFontSize = config.Bind(TextSection, "StatusFontSize", 18,
                Range(8, 60, "Quest status line size."));
            // The empty default keeps Valheim's own colour through ResolveColor's fallback.
            TitleColor = config.Bind(TextSection, "TitleColor", "",
                "Quest title colour in the Haldor panel and the Dvergr dialog. " + ColorHelp);
            BodyColor = config.Bind(TextSection, "BodyColor", "",
                "Quest text colour in the Haldor panel and the Dvergr dialog. " + ColorHelp);
            StatusColor = config.Bind(TextSection, "StatusColor", "",
                "Quest status colour. " + ColorHelp);
        }

        /// <summary>
        /// UI anchors run bottom left (0, 0) to top right (1, 1), which is what
        /// every RectTransform in Valheim's own UI uses.
        /// </summary>
        public static Vector2 AnchorVector(UiAnchor anchor) {
            // Each case pairs an x from 0, 0.5 or 1 (left, centre, right) with a y from 0, 0.5 or
            // 1 (bottom, middle, top).
            switch (anchor) {
                case UiAnchor.TopLeft:      return new Vector2(0f, 1f);
                case UiAnchor.TopCenter:    return new Vector2(0.5f, 1f);
                case UiAnchor.TopRight:     return new Vector2(1f, 1f);
                case UiAnchor.MiddleLeft:   return new Vector2(0f, 0.5f);
                case UiAnchor.MiddleRight:  return new Vector2(1f, 0.5f);
                case UiAnchor.BottomLeft:   return new Vector2(0f, 0f);
                case UiAnchor.BottomCenter: return new Vector2(0.5f, 0f);
                case UiAnchor.BottomRight:  return new Vector2(1f, 0f);
                // Center and any value outside the enum land here, at the middle of the window.
                default:                    return new Vector2(0.5f, 0.5f);
            }
        }

        public static Font ResolveFont(UiFont font) {
            GUIManager gui = GUIManager.Instance;
            // AveriaSerifBold has no case of its own. It and any unknown value fall to the
            // default.
            switch (font) {
                case UiFont.AveriaSerif:     return gui.AveriaSerif;
                case UiFont.Norse:           return gui.Norse;
                case UiFont.NorseBold:       return gui.NorseBold;
                default:                     return gui.AveriaSerifBold;
            }
        }

        /// <summary>
        /// The configured colour, or the given fallback when the entry is empty
        /// or not a valid hex value.
        /// </summary>
        public static Color ResolveColor(ConfigEntry<string> entry, Color fallback) {
            // A null value counts as empty, and trimming lets " #FFA03C " parse.
            string text = entry.Value != null ? entry.Value.Trim() : string.Empty;
            if (text.Length == 0) {
                return fallback;
            }
            // Besides #RRGGBB and #RRGGBBAA, Unity also accepts shorter hex forms and colour names
            // such as "red".
            if (ColorUtility.TryParseHtmlString(text, out Color color)) {
                return color;
            }
            // Section and key are named so the user can find the bad line. The warning repeats on
            // every call with the same invalid value.
            DvergrRedux.Log.LogWarning($"Invalid colour '{text}' for [{entry.Definition.Section}] {entry.Definition.Key}. Use a hex value like #FFA03C. Falling back to the Valheim default.");
            return fallback;
        }

        /// <summary>
        /// Used for float entries. The range type has to match the entry's type.
        /// </summary>
        internal static ConfigDescription Range(float min, float max, string description) {
            return new ConfigDescription(description, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Used for int entries such as the font sizes.
        /// </summary>
        internal static ConfigDescription Range(int min, int max, string description) {
            return new ConfigDescription(description, new AcceptableValueRange<int>(min, max));
        }
    }
}
