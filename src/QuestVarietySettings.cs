/*
 * Declares the config entries for how often each quest type is offered, for the clear-a-place
 * quest and for the supply quest, and creates all of them in Bind. Every public entry stays null
 * until Bind has run, so it must be called before any quest code reads them. Defaults and allowed
 * ranges are private constants handed to UiSettings.Range with each description, and the three
 * section names are public so IsSection and other code can tell which entries belong here.
 */
using BepInEx.Configuration;

namespace DvergrRedux
{
    /// <summary>
    /// The settings for the two quests besides Haldor's: clearing a place out for the Dvergr, and bringing
    /// them materials.
    /// </summary>
    internal static class QuestVarietySettings
    {
        // ---- Which quests a site offers ----

        private const int DefaultKillWeight = 1;
        /// <summary>
        /// The three weights share the range 0 to 100, and 0 is allowed so a quest type can be
        /// switched off entirely, as the descriptions say.
        /// </summary>
        private const int MinKillWeight = 0;
        private const int MaxKillWeight = 100;

        private const int DefaultMineWeight = 1;
        private const int MinMineWeight = 0;
        private const int MaxMineWeight = 100;

        /// <summary>
        /// With all three weights left at their default of 1, no quest type is favoured over
        /// another.
        /// </summary>
        private const int DefaultSupplyWeight = 1;
        private const int MinSupplyWeight = 0;
        private const int MaxSupplyWeight = 100;

        // ---- Clear the place ----

        private const float DefaultMaxDistance = 1500f;
        /// <summary>
        /// Bounds for the MaxDistance setting itself, in metres: it can be set anywhere from 100 to
        /// 10000, with 1500 as the default.
        /// </summary>
        private const float MinMaxDistance = 100f;
        private const float MaxMaxDistance = 10000f;

        /// <summary>
        /// By its description Radius applies to places with a dungeon and is measured from the
        /// entrance; 30 and 300 bound the setting.
        /// </summary>
        private const float DefaultRadius = 120f;
        private const float MinRadius = 30f;
        private const float MaxRadius = 300f;

        /// <summary>
        /// Smaller default than Radius (50 against 120) but the same 300 upper limit; by the
        /// descriptions it only applies to places tagged :outdoor.
        /// </summary>
        private const float DefaultOutdoorRadius = 50f;
        private const float MinOutdoorRadius = 10f;
        private const float MaxOutdoorRadius = 300f;

        // ---- Supplies ----

        private const float DefaultAllItemsChance = 25f;
        private const float MinAllItemsChance = 0f;
        private const float MaxAllItemsChance = 100f;

        /// <summary>
        /// Ranges from 0.1 to 1; by the setting's description the default 0.5 would turn the
        /// default list Eitr:10,Softtissue:20,Sap:20 into 5, 10 and 10, and 0.1 would turn Eitr:10
        /// into 1.
        /// </summary>
        private const float DefaultAllItemsMultiplier = 0.5f;
        private const float MinAllItemsMultiplier = 0.1f;
        private const float MaxAllItemsMultiplier = 1f;

        /// <summary>
        /// These strings are the section headers in the config file; renaming one makes BepInEx
        /// look for the entries under the new header, so values saved under the old one are no
        /// longer read. None of them is in ServerSync's local sections, so ServerSync treats every
        /// entry here as a server setting.
        /// </summary>
        public const string VarietySection = "Quest Variety";
        public const string MineSection = "Clear Quest";
        public const string SupplySection = "Supply Quest";

        /// <summary>
        /// Appended to texts where a line break would read better as written out.
        /// </summary>
        private const string TextHelp = " Use \\n for a new line.";

        // ---- Quest variety ----

        public static ConfigEntry<int> KillWeight;
        public static ConfigEntry<int> MineWeight;
        public static ConfigEntry<int> SupplyWeight;

        // ---- Clear the place ----

        public static ConfigEntry<string> MinePlaces;

        /// <summary>
        /// Used for Dvergr sites in the Ashlands.
        /// </summary>
        public static ConfigEntry<string> AshlandsPlaces;
        /// <summary>
        /// By their descriptions, MaxDistance limits which place can be picked, while Radius and
        /// OutdoorRadius decide which creatures count as inside it.
        /// </summary>
        public static ConfigEntry<float> MineMaxDistance;
        public static ConfigEntry<float> MineRadius;

        /// <summary>
        /// For the places with no dungeon under them: creatures within this distance of the place count
        /// as being in it.
        /// </summary>
        public static ConfigEntry<float> OutdoorRadius;

        /// <summary>
        /// Map pin settings for the place; PinName accepts {place} like the texts below.
        /// </summary>
        public static ConfigEntry<bool> MinePinEnabled;
        public static ConfigEntry<string> MinePinName;
        public static ConfigEntry<Minimap.PinType> MinePinType;

        /// <summary>
        /// Dialog and Compendium templates. In these C# defaults "\n" is already a line break,
        /// while TextHelp's "\\n" is the two characters backslash and n shown to the user in the
        /// description.
        /// </summary>
        public static ConfigEntry<string> MineTitle;
        public static ConfigEntry<string> MineOfferText;
        public static ConfigEntry<string> MineObjectiveText;
        public static ConfigEntry<string> MineReadyObjectiveText;
        public static ConfigEntry<string> MineTurnInText;

        /// <summary>
        /// The previous default of <see cref="MineTurnInText"/> (see <see cref="BossQuestSettings.Migrate"/>).
        /// </summary>
        private const string OldMineTurnInText = "The Dvergr listens to your tale and nods slowly.\n\n"
            + "\"Good riddance to them. The Dvergr of this tower owe you a debt, outlander. Our ward will no longer turn you away.\"";
        public static ConfigEntry<string> MineCompletedText;

        /// <summary>
        /// Of the mine texts, only ObjectiveText and ProgressMessage carry {kills} and {required}
        /// in their defaults.
        /// </summary>
        public static ConfigEntry<string> MineProgressMessage;
        public static ConfigEntry<string> MineLurkingMessage;
        public static ConfigEntry<string> MineReadyMessage;
        public static ConfigEntry<string> MineSearchingMessage;

        // ---- Supplies ----

        public static ConfigEntry<string> SupplyItems;

        /// <summary>
        /// Used for Dvergr sites in the Ashlands.
        /// </summary>
        public static ConfigEntry<string> AshlandsSupplyItems;

        public static ConfigEntry<float> SupplyAllChance;
        public static ConfigEntry<float> SupplyAllMultiplier;

        public static ConfigEntry<string> SupplyTitle;
        public static ConfigEntry<string> SupplyOfferText;
        /// <summary>
        /// Supply texts use {items} for the requested list; by its description SupplyMissingMessage
        /// fills it with only what is still missing.
        /// </summary>
        public static ConfigEntry<string> SupplyObjectiveText;
        public static ConfigEntry<string> SupplyCompletedText;
        public static ConfigEntry<string> SupplyMissingMessage;

        /// <summary>
        /// Lives in the Supply Quest section, so it is bound and synced together with the supply
        /// settings.
        /// </summary>
        public static ConfigEntry<string> HandOverLabel;

        /// <summary>
        /// Each config.Bind call creates the entry, or returns the value already saved in the
        /// config file for that section and key, falling back to the given default. Bind has to run
        /// before ServerSync.Setup, whose loop only covers the entries already in config.Keys;
        /// entries bound later would be neither synced nor marked admin-only.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            KillWeight = config.Bind(VarietySection, "KillWeight", DefaultKillWeight, UiSettings.Range(MinKillWeight, MaxKillWeight, "How likely a Dvergr site offers the quest to slay a creature, compared to the other weights. 0 never offers it."));
            MineWeight = config.Bind(VarietySection, "MineWeight", DefaultMineWeight, UiSettings.Range(MinMineWeight, MaxMineWeight, "How likely a Dvergr site asks you to clear out a nearby place, such as an Infested Mine, a Morgen Cave or a Fortress. 0 never offers it."));
            SupplyWeight = config.Bind(VarietySection, "SupplyWeight", DefaultSupplyWeight, UiSettings.Range(MinSupplyWeight, MaxSupplyWeight, "How likely a Dvergr site asks you to bring them materials. 0 never offers it."));

            // By the description, each comma-separated place reads LocationPrefab:kills:name with
            // an optional :outdoor, so CharredFortress:10:Fortress:outdoor in the Ashlands default
            // means ten kills at the CharredFortress location, shown as Fortress and judged by
            // OutdoorRadius.
            MinePlaces = config.Bind(MineSection, "Places", "Mistlands_DvergrTownEntrance1:10:Infested Mine,Mistlands_DvergrTownEntrance2:10:Infested Mine", "Places the Dvergr in the Mistlands may ask you to clear, as LocationPrefab:kills:name entries separated by commas. kills is how many creatures must be slain there, and name replaces {place} in the texts. Add :outdoor to the end of a place that has no dungeon inside it. The closest place in the list is picked.");
            AshlandsPlaces = config.Bind(MineSection, "AshlandsPlaces", "MorgenHole1:1:Morgen Cave,MorgenHole2:1:Morgen Cave,MorgenHole3:1:Morgen Cave,CharredFortress:10:Fortress:outdoor", "Same as Places, but used by Dvergr sites in the Ashlands.");
            MineMaxDistance = config.Bind(MineSection, "MaxDistance", DefaultMaxDistance, UiSettings.Range(MinMaxDistance, MaxMaxDistance, "The place must be at most this many metres from the Dvergr site. If none is that close, the Dvergr ask for something else."));
            MineRadius = config.Bind(MineSection, "Radius", DefaultRadius, UiSettings.Range(MinRadius, MaxRadius, "Creatures inside a place's dungeon within this many metres of its entrance count as being in it."));
            OutdoorRadius = config.Bind(MineSection, "OutdoorRadius", DefaultOutdoorRadius, UiSettings.Range(MinOutdoorRadius, MaxOutdoorRadius, "For places marked :outdoor, creatures within this many metres of the place count as being in it. Keep it small so wildlife wandering past doesn't stop the place counting as cleared."));
            MinePinEnabled = config.Bind(MineSection, "PinEnabled", true, "Mark the place on the map while the quest is active.");
            MinePinName = config.Bind(MineSection, "PinName", "{place}", "Text shown next to the place's map pin.");
            // The pin type is stored under its enum name in the config file, since BepInEx writes
            // enum entries as their names.
            MinePinType = config.Bind(MineSection, "PinType", Minimap.PinType.Icon4, "Map icon used for the place's pin.");

            MineTitle = config.Bind(MineSection, "Title", "Clear the {place}", "Quest title, shown in the dialog and the Compendium. {place} is the name of the place.");
            MineOfferText = config.Bind(MineSection, "OfferText", "The Dvergr spits and points into the distance.\n\n\"There is a {place} not far from here, and foul things have made it their nest. Go and clear it out, outlander. We will mark it on your map.\"", "Text of the quest offer shown in the dialog." + TextHelp);
            MineObjectiveText = config.Bind(MineSection, "ObjectiveText", "Clear out the {place} marked on your map. Creatures slain: {kills}/{required}.", "Objective shown in the dialog and the Compendium while the quest is active. {kills} is how many have been slain and {required} how many are needed." + TextHelp);
            MineReadyObjectiveText = config.Bind(MineSection, "ReadyObjectiveText", "The {place} is cleared. Return to the Dvergr marked with an exclamation mark.", "Objective shown in the Compendium once the place is cleared." + TextHelp);
            // Migrate runs right after this entry is bound, since it takes the bound entry as its
            // argument.
            MineTurnInText = config.Bind(MineSection, "TurnInText", "The Dvergr listens to your tale and nods slowly.\n\n\"Good riddance to them. The Dvergr here owe you a debt, outlander. Our ward will no longer turn you away.\"", "Text shown in the dialog when you turn the quest in." + TextHelp);

            // Config files still holding the previous default are moved to the current one.
            BossQuestSettings.Migrate(MineTurnInText, OldMineTurnInText);

            MineCompletedText = config.Bind(MineSection, "CompletedText", "You cleared the {place}, and the Dvergr now count you a friend. You may build within their ward.", "Text shown once the quest is turned in." + TextHelp);

            MineProgressMessage = config.Bind(MineSection, "ProgressMessage", "{place}: {kills}/{required} slain", "Message shown each time a creature in the place is slain.");
            MineLurkingMessage = config.Bind(MineSection, "LurkingMessage", "Creatures still lurk in the {place}.", "Message shown once enough creatures are slain but some are still alive there.");
            MineReadyMessage = config.Bind(MineSection, "ReadyMessage", "The {place} is cleared. Return to the Dvergr.", "Message shown when the place is cleared.");
            MineSearchingMessage = config.Bind(MineSection, "SearchingMessage", "The Dvergr is still recalling where it is. Try again.", "Message shown if you accept before the place has been found.");

            // ItemPrefab:amount pairs, so Eitr:10 asks for ten Eitr; the Ashlands list replaces
            // this one at Ashlands sites.
            SupplyItems = config.Bind(SupplySection, "Items", "Eitr:10,Softtissue:20,Sap:20", "Comma separated ItemPrefab:amount pairs the Dvergr in the Mistlands may ask for. Usually one is picked at random.");
            AshlandsSupplyItems = config.Bind(SupplySection, "AshlandsItems", "Blackwood:20,AskHide:5,CharredBone:10", "Same as Items, but asked for by Dvergr sites in the Ashlands.");
            SupplyAllChance = config.Bind(SupplySection, "AllItemsChance", DefaultAllItemsChance, UiSettings.Range(MinAllItemsChance, MaxAllItemsChance, "Chance in percent that the Dvergr want every item in the list at once instead of just one."));
            SupplyAllMultiplier = config.Bind(SupplySection, "AllItemsMultiplier", DefaultAllItemsMultiplier, UiSettings.Range(MinAllItemsMultiplier, MaxAllItemsMultiplier, "When they want everything, each amount is multiplied by this (rounded up), so the request isn't three times as big."));

            SupplyTitle = config.Bind(SupplySection, "Title", "Supplies for the Dvergr", "Quest title, shown in the dialog and the Compendium.");
            SupplyOfferText = config.Bind(SupplySection, "OfferText", "The Dvergr eyes your pack.\n\n\"Our stores run low, outlander. Bring us {items}, and the Dvergr will remember your kindness.\"", "Text of the quest offer shown in the dialog. {items} is the list of what they want." + TextHelp);
            SupplyObjectiveText = config.Bind(SupplySection, "ObjectiveText", "Bring {items} to the Dvergr marked with an exclamation mark.", "Objective shown in the dialog and the Compendium while the quest is active. {items} is the list of what they want." + TextHelp);
            SupplyCompletedText = config.Bind(SupplySection, "CompletedText", "You brought the Dvergr {items}, and they now count you a friend. You may build within their ward.", "Text shown once the quest is turned in." + TextHelp);
            SupplyMissingMessage = config.Bind(SupplySection, "MissingMessage", "You still need {items}.", "Message shown when you try to hand the materials over without carrying all of them. {items} is what is missing.");

            HandOverLabel = config.Bind(SupplySection, "HandOverLabel", "Hand over", "Text on the button that hands the materials over.");
        }

        /// <summary>
        /// Whether a config section is one of the sections bound here.
        /// </summary>
        public static bool IsSection(string section)
        {
            // Plain case-sensitive string equality, so "Quest Variety" matches and "quest variety"
            // does not.
            return section == VarietySection || section == MineSection || section == SupplySection;
        }
    }
}
