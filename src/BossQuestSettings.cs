/*
 * Declares the boss quest's settings as BepInEx config entries in four sections (Boss Quest, Quest
 * Giver, Friendship, Rewards) and gives other code the entries and a text formatter. Bind has to
 * run once before any field is read, since the fields stay null until then. After binding, a few
 * stored values are moved off older defaults. Format swaps {title} for the bound Title and then
 * {boss} for DvergrBossQuest.CurrentBossName(). With the default Title "Slay the {boss}", the text
 * "Quest accepted: {title}" first becomes "Quest accepted: Slay the {boss}", and its {boss} is
 * then filled by the second replace.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace DvergrRedux
{
    internal static class BossQuestSettings
    {
        /// <summary>
        /// The section name is public, while the other three section names are private to this
        /// class.
        /// </summary>
        public const string Section = "Boss Quest";

        /// <summary>
        /// Each entry's section comes from the constant passed to Bind, not from where the Bind
        /// call sits in the method.
        /// </summary>
        private const string GiverSection = "Quest Giver";
        private const string FriendshipSection = "Friendship";
        private const string RewardSection = "Rewards";

        private const string TextHelp = " Use \\n for a new line.";
        private const string TitleHelp = " {title} is replaced with the quest title.";

        /// <summary>
        /// Player-facing texts. Most of them can use {boss}, and some use {title}; they are filled
        /// in through Format.
        /// </summary>
        public static ConfigEntry<string> Title;
        public static ConfigEntry<string> OfferText;
        public static ConfigEntry<string> ObjectiveText;
        public static ConfigEntry<string> ReadyObjectiveText;
        public static ConfigEntry<string> TurnInText;
        public static ConfigEntry<string> ReadyMessage;
        public static ConfigEntry<string> CompletedText;
        public static ConfigEntry<string> AcceptedMessage;
        public static ConfigEntry<string> CompletedMessage;
        public static ConfigEntry<string> SpawnFailedMessage;
        public static ConfigEntry<string> EmptySiteMessage;
        public static ConfigEntry<string> EmptySiteLogText;

        /// <summary>
        /// Creature choice and spawn placement. The list entries are plain comma-separated strings
        /// whose parsing happens outside this class.
        /// </summary>
        public static ConfigEntry<string> BossPrefab;
        public static ConfigEntry<int> Stars;
        public static ConfigEntry<bool> RandomFromBiomes;
        public static ConfigEntry<string> RandomBiomes;
        public static ConfigEntry<string> BossPrefabAshlands;
        public static ConfigEntry<string> ExcludedEnemies;
        public static ConfigEntry<float> MinSpawnDistance;
        public static ConfigEntry<float> MaxSpawnDistance;
        public static ConfigEntry<bool> SameBiomeOnly;
        public static ConfigEntry<int> SpawnAttempts;

        /// <summary>
        /// Map pin and HUD switches. SitePinEnabled covers the site pin, while PinEnabled, PinName
        /// and PinType cover the creature's own pin.
        /// </summary>
        public static ConfigEntry<bool> SitePinEnabled;
        public static ConfigEntry<bool> BossHudEnabled;
        public static ConfigEntry<bool> PinEnabled;
        public static ConfigEntry<bool> RemovePinOnKill;
        public static ConfigEntry<string> PinName;
        public static ConfigEntry<Minimap.PinType> PinType;

        public static ConfigEntry<string> TalkPrompt;
        public static ConfigEntry<bool> PacifyQuestGiver;

        /// <summary>
        /// Friendship and reward entries for sites where the quest was turned in.
        /// </summary>
        public static ConfigEntry<bool> FriendshipEnabled;
        public static ConfigEntry<float> FriendlyRadius;
        public static ConfigEntry<bool> GrantBuildPermission;
        public static ConfigEntry<bool> IgnoreWardDamage;
        public static ConfigEntry<bool> SpareBuildings;
        public static ConfigEntry<bool> MistBonusEnabled;
        public static ConfigEntry<float> MistBonusPercent;
        public static ConfigEntry<bool> HealEnabled;
        public static ConfigEntry<bool> HealPlayers;
        public static ConfigEntry<float> HealPercentPerSecond;
        public static ConfigEntry<string> FriendlyMessage;
        public static ConfigEntry<string> FriendlyLogText;
        public static ConfigEntry<string> RegionLogText;
        public static ConfigEntry<float> WardRadius;

        /// <summary>
        /// Stars may range from 0 to 4 and defaults to 1. A ":N" suffix on a list entry uses the
        /// same bounds.
        /// </summary>
        private const int DefaultStars = 1;
        private const int MinStars = 0;
        private const int MaxStars = 4;

        // The range of values a per-entry ":N" suffix can use: same as valid Stars values.
        internal const int FewestStars = MinStars;
        internal const int MostStars = MaxStars;

        /// <summary>
        /// Minimum and maximum spawn distance have separate bounds, and both span 10 to 500 metres.
        /// The defaults are 100 and 200.
        /// </summary>
        private const float DefaultMinSpawnDistance = 100f;
        private const float MinMinSpawnDistance = 10f;
        private const float MaxMinSpawnDistance = 500f;
        private const float DefaultMaxSpawnDistance = 200f;
        private const float MinMaxSpawnDistance = 10f;
        private const float MaxMaxSpawnDistance = 500f;

        /// <summary>
        /// Spawn attempts default to 40 random spots and are bounded between 1 and 200.
        /// </summary>
        private const int DefaultSpawnAttempts = 40;
        private const int MinSpawnAttempts = 1;
        private const int MaxSpawnAttempts = 200;

        /// <summary>
        /// Range bounds are handed to UiSettings.Range together with each entry's help text.
        /// Fallback value here is 30 percent for the mist bonus, with 20 kept only to recognise
        /// older configs.
        /// </summary>
        private const float DefaultFriendlyRadius = 100f;
        private const float MinFriendlyRadius = 20f;
        private const float MaxFriendlyRadius = 500f;
        private const float DefaultMistBonusPercent = 30f;
        // Older default, kept only to migrate existing configs still holding it.
        private const float OldDefaultMistBonusPercent = 20f;
        private const float MinMistBonusPercent = 0f;
        private const float MaxMistBonusPercent = 200f;
        private const float DefaultHealPercentPerSecond = 1f;
        private const float MinHealPercentPerSecond = 0.1f;
        private const float MaxHealPercentPerSecond = 20f;
        private const float DefaultWardRadius = 60f;
        private const float MinWardRadius = 10f;
        private const float MaxWardRadius = 300f;

        /// <summary>
        /// The order of the calls matters. Each Migrate call comes after the Bind of its entry,
        /// because Bind loads the stored value that Migrate compares. Before that Bind the field is
        /// null, and Migrate would do nothing.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // The default title holds {boss}, so any text built from {title} also ends up with the
            // creature name.
            Title = config.Bind(Section, "Title", "Slay the {boss}",
                "Quest title, shown in the dialog and the Compendium.");
            // These defaults hold real newline characters. A player typing the text in the file
            // uses the two characters backslash and n instead, as the help text says.
            OfferText = config.Bind(Section, "OfferText",
                "The Dvergr studies you for a long moment, then speaks low.\n\n" +
                "\"A hulking {boss} has crawled out of the mist and stalks the land near our home. Hunt it down and kill it, outlander, and the Dvergr will remember your deed.\"",
                "Text of the quest offer shown in the dialog. Use \\n for a new line.");
            ObjectiveText = config.Bind(Section, "ObjectiveText", "A {boss} stalks the land near the Dvergr site. Hunt it down and slay it.",
                "Objective shown in the Compendium while the quest is active. Use \\n for a new line.");
            ReadyObjectiveText = config.Bind(Section, "ReadyObjectiveText",
                "The {boss} is dead. Return to the Dvergr marked with an exclamation mark.",
                "Objective shown in the Compendium once the creature is slain and the quest can be turned in. Use \\n for a new line.");
            TurnInText = config.Bind(Section, "TurnInText",
                "The Dvergr looks past you, then back, and something in his shoulders loosens.\n\n" +
                "\"The beast is dead. The Dvergr here owe you a debt, outlander. Our ward will no longer turn you away.\"",
                "Text shown in the dialog when you turn the quest in. Use \\n for a new line.");
            ReadyMessage = config.Bind(Section, "ReadyMessage", "The {boss} is dead. Return to the Dvergr.",
                "Message shown when the creature is slain.");
            CompletedText = config.Bind(Section, "CompletedText",
                "You slew the {boss}, and the Dvergr now count you a friend. You may build within their ward.",
                "Text shown in the Compendium once the quest is turned in. Use \\n for a new line.");
            AcceptedMessage = config.Bind(Section, "AcceptedMessage", "Quest accepted: {title}",
                "Message shown when the quest is accepted. {title} is replaced with the quest title.");
            CompletedMessage = config.Bind(Section, "CompletedMessage", "Quest complete: {title}",
                "Message shown when you turn the quest in. {title} is replaced with the quest title.");

            // Replace the tower-centric defaults from older builds with
            // site-neutral ones, but only when they are still the default.
            Migrate(OfferText,
                "The Dvergr studies you for a long moment, then speaks low.\n\n" +
                "\"A hulking {boss} has crawled out of the mist and stalks the land near our tower. Hunt it down and kill it, outlander, and the Dvergr will remember your deed.\"");
            // The old default differs from the new one only in "Dvergr tower" versus "Dvergr
            // site". A stored value matching the old one exactly is replaced.
            Migrate(ObjectiveText, "A {boss} stalks the land near the Dvergr tower. Hunt it down and slay it.");
            Migrate(TurnInText,
                "The Dvergr looks past you, then back, and something in his shoulders loosens.\n\n" +
                "\"The beast is dead. The Dvergr of this tower owe you a debt, outlander. Our ward will no longer turn you away.\"");
            // Shown when no spot passes the checks within SpawnAttempts tries.
            SpawnFailedMessage = config.Bind(Section, "SpawnFailedMessage",
                "The Dvergr cannot say where the beast lurks. Try again.",
                "Message shown when no place to spawn the creature could be found.");
            EmptySiteMessage = config.Bind(Section, "EmptySiteMessage",
                "When you returned, no one was left.",
                "Message shown when you come back to a quest site and every Dvergr there is dead. The quest ends.");
            EmptySiteLogText = config.Bind(Section, "EmptySiteLogText",
                "When you returned, no one was left. Whatever the Dvergr wanted done here no longer matters.",
                "Text shown in the Compendium for a quest that ended because every Dvergr at its site was dead. Use \\n for a new line.");

            // Example: "SeekerBrute,Gjall:2" gives Gjall two stars, while SeekerBrute uses the
            // Stars value.
            BossPrefab = config.Bind(Section, "BossPrefab", "SeekerBrute,Seeker",
                "Prefab names of the creatures that can spawn, separated by commas. One is picked at random each time the quest is offered. " +
                "Add :stars after a name to give it its own star level, for example SeekerBrute,Gjall:2. Names that can't be found are skipped and the log says so. " +
                "The creature's name replaces {boss} in all the texts here.");
            // Ashlands sites draw from this list. An empty result falls back to BossPrefab,
            // according to the description.
            BossPrefabAshlands = config.Bind(Section, "BossPrefabAshlands", "Morgen,FallenValkyrie",
                "Same as BossPrefab, but used at Dvergr sites in the Ashlands. If none of these can be found, BossPrefab is used instead. " +
                "With RandomFromBiomes on, Ashlands sites always draw from the Ashlands, whatever RandomBiomes says.");
            // Also the star level for list entries that have no ":N" of their own.
            Stars = config.Bind(Section, "Stars", DefaultStars,
                UiSettings.Range(MinStars, MaxStars, "Star level for random creatures and for creatures in the list that have no :stars of their own. 0 is a normal creature, 1 is one star, and so on."));
            RandomFromBiomes = config.Bind(Section, "RandomFromBiomes", false,
                "Pick a random creature that spawns in the biomes listed in RandomBiomes instead of using BossPrefab.");
            RandomBiomes = config.Bind(Section, "RandomBiomes", "Mistlands",
                "Comma separated biomes to draw a random creature from: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth. Only hostile creatures that the game spawns in those biomes are used, and bosses are never picked.");
            ExcludedEnemies = config.Bind(Section, "ExcludedEnemies",
                "Dverger,DvergerMage,DvergerMageFire,DvergerMageIce,DvergerMageSupport,DvergerAshlands",
                "Comma separated prefab names that are never picked, whether from BossPrefab or from RandomBiomes.");
            // Distances are measured from the Dvergr who was talked to. Neither bound is adjusted
            // against the other here.
            MinSpawnDistance = config.Bind(Section, "MinSpawnDistance", DefaultMinSpawnDistance,
                UiSettings.Range(MinMinSpawnDistance, MaxMinSpawnDistance, "The creature spawns at least this many metres from the Dvergr you talked to."));
            MaxSpawnDistance = config.Bind(Section, "MaxSpawnDistance", DefaultMaxSpawnDistance,
                UiSettings.Range(MinMaxSpawnDistance, MaxMaxSpawnDistance, "The creature spawns at most this many metres from the Dvergr you talked to."));
            SameBiomeOnly = config.Bind(Section, "SameBiomeOnly", true, "Only spawn the creature in the same biome as the Dvergr.");
            // Spots in water or in the wrong biome count as used attempts and are skipped.
            SpawnAttempts = config.Bind(Section, "SpawnAttempts", DefaultSpawnAttempts,
                UiSettings.Range(MinSpawnAttempts, MaxSpawnAttempts, "How many random spots to try before giving up. Spots in water or in the wrong biome are skipped."));

            // The site pin takes its name and style from Quest.PinName and Quest.PinType, which
            // belong to a different settings class, not from PinName and PinType below.
            SitePinEnabled = config.Bind(Section, "SitePinEnabled", true,
                "Put the Dvergr site pin (named and styled by Quest.PinName and Quest.PinType) on the map when you accept or receive a boss quest.");
            BossHudEnabled = config.Bind(Section, "BossHudEnabled", true,
                "Show the boss health bar at the top of the screen while you fight the quest creature.");
            PinEnabled = config.Bind(Section, "PinEnabled", true,
                "Drop a map pin where the creature was spawned. It is removed when the creature is killed (see RemovePinOnKill) or the quest is turned in.");
            // Only matters when PinEnabled is on. When it is off, no creature pin is dropped.
            RemovePinOnKill = config.Bind(Section, "RemovePinOnKill", true,
                "Remove the creature's map pin for every player with the quest as soon as it is killed. When off, the pin stays until the quest is turned in.");
            // The default "{boss}" lets the pin show the creature's name.
            PinName = config.Bind(Section, "PinName", "{boss}", "Text shown next to the creature's map pin.");
            // Stored by Minimap.PinType enum name, with Boss as the default.
            PinType = config.Bind(Section, "PinType", Minimap.PinType.Boss, "Map icon used for the creature's pin.");

            TalkPrompt = config.Bind(GiverSection, "TalkPrompt", "Talk",
                "Prompt shown when you look at the marked Dvergr.");
            // Only the quest giver's stance toward players changes. It can still take damage.
            PacifyQuestGiver = config.Bind(GiverSection, "PacifyQuestGiver", true,
                "Stop the marked Dvergr from treating players as enemies, so you can talk to it. It can still be attacked.");

            // The key is "Enabled" under the Friendship section, not "FriendshipEnabled".
            FriendshipEnabled = config.Bind(FriendshipSection, "Enabled", true,
                "Once the quest is turned in, the Dvergr near that site stop treating every player on the world as an enemy.");
            FriendlyRadius = config.Bind(FriendshipSection, "FriendlyRadius", DefaultFriendlyRadius,
                UiSettings.Range(MinFriendlyRadius, MaxFriendlyRadius, "Dvergr within this many metres of a site you turned the quest in at are friendly."));
            FriendlyMessage = config.Bind(FriendshipSection, "FriendlyMessage", "The Dvergr here are now friendly.",
                "Message shown when you turn the quest in and the Dvergr become friendly.");
            // Runs right after the FriendlyMessage Bind, so an unedited tower-worded value becomes
            // "The Dvergr here are now friendly."
            Migrate(FriendlyMessage, "The Dvergr of this tower are now friendly.");
            // The key stored in the file is "FriendlyLogSummary", although the field is named
            // FriendlyLogText. Renaming the key would leave existing configs on the default.
            FriendlyLogText = config.Bind(FriendshipSection, "FriendlyLogSummary", "Dvergr sites helped: {count}",
                "First line of the Dvergr entry in the Compendium, shown once you have helped or found a site. {count} is the number of sites you have helped.");
            // Uses {region} and {helped}, not the {title}/{boss} placeholders that Format fills.
            RegionLogText = config.Bind(FriendshipSection, "RegionLogText", "{region} Dvergr: {helped} site(s) helped",
                "Line for each region (Mistlands, Ashlands) where you have found a Dvergr site. {region} is the region and {helped} the number of sites you have helped there.");
            IgnoreWardDamage = config.Bind(FriendshipSection, "IgnoreWardDamage", true,
                "The Dvergr do not turn hostile when something is broken inside the ward of a friendly site.");
            // Only world-generated wards near a helped site are affected, as WardRadius measures
            // below.
            GrantBuildPermission = config.Bind(FriendshipSection, "GrantBuildPermission", true,
                "Grant every player access to the world-generated ward at sites you turned the quest in at. Wards built by players are never affected.");
            MistBonusEnabled = config.Bind(RewardSection, "MistBonusEnabled", true,
                "At Dvergr sites you have made friendly, the blue light that clears mist reaches further.");
            // A value of 30 means the cleared area is 1.3 times its normal size.
            MistBonusPercent = config.Bind(RewardSection, "MistBonusPercent", DefaultMistBonusPercent,
                UiSettings.Range(MinMistBonusPercent, MaxMistBonusPercent, "How much larger, in percent, the area those lights clear becomes."));
            // Mathf.Approximately allows for float rounding, so a stored 20 is caught. Any stored
            // 20 is read as the old default and raised to 30, including one a player entered by
            // hand.
            if (Mathf.Approximately(MistBonusPercent.Value, OldDefaultMistBonusPercent))
            {
                // Configs still holding the previous default are upgraded to the new one.
                MistBonusPercent.Value = DefaultMistBonusPercent;
            }
            // Heal entries share HealPercentPerSecond. At 1 percent, a creature with 500 max
            // health regains 5 health each second.
            HealEnabled = config.Bind(RewardSection, "HealEnabled", true,
                "Dvergr standing inside the ward at a friendly Dvergr site, in the Mistlands or the Ashlands, slowly recover health.");
            HealPlayers = config.Bind(RewardSection, "HealPlayers", true,
                "Players standing inside the ward at a friendly Dvergr site also slowly recover health.");
            HealPercentPerSecond = config.Bind(RewardSection, "HealPercentPerSecond", DefaultHealPercentPerSecond,
                UiSettings.Range(MinHealPercentPerSecond, MaxHealPercentPerSecond, "Percent of maximum health restored each second while inside the ward, for both Dvergr and players."));
            // Bound under the Friendship section, even though it follows the reward entries.
            SpareBuildings = config.Bind(FriendshipSection, "SpareBuildings", true,
                "Dvergr never pick your buildings (workbenches, walls and the like) as targets. Some Dvergr, such as the ones in the Ashlands, attack them otherwise.");
            // A world-generated ward counts as the site's ward only within this distance, 60
            // metres by default and from 10 to 300.
            WardRadius = config.Bind(FriendshipSection, "WardRadius", DefaultWardRadius,
                UiSettings.Range(MinWardRadius, MaxWardRadius, "A world-generated ward within this many metres of the site you turned the quest in at counts as the site's ward."));
        }

        // Replace an entry's value with the site-neutral default when the entry is
        // still holding the older tower-centric default. An entry the player
        // already edited is left untouched.
        internal static void Migrate(ConfigEntry<string> entry, string oldDefault)
        {
            // The null check keeps a call made before Bind from throwing. Only an exact string
            // match counts, so any edit, even one changed character, keeps the player's text.
            if (entry != null && entry.Value == oldDefault)
            {
                // DefaultValue is typed as object on the entry, so it is cast back to string. This
                // is the default passed to Bind, for example the site-worded OfferText.
                entry.Value = (string)entry.DefaultValue;
            }
        }

        // The configured texts can use {title} for the quest title and {boss}
        // for the creature name.
        public static string Format(string template) =>
            (template ?? string.Empty)
                .Replace("{title}", Title.Value)
                .Replace("{boss}", DvergrBossQuest.CurrentBossName());
    }
}
