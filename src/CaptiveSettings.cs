/*
 * Binds the settings for a captive-Dvergr quest in the Deep North under one config section,
 * "Morkhalla Captive". The fields cover the quest switch, which prefabs act as captives, the
 * dungeon radius, fallback captors, the reward table, and the dialog and message texts. Bind has
 * to run before any field is read, since every field is null until then.
 */
using BepInEx.Configuration;

namespace DvergrRedux
{
    internal static class CaptiveSettings
    {
        /// <summary>
        /// All entries share this single section, so each key name must be unique within it.
        /// </summary>
        public const string Section = "Morkhalla Captive";

        /// <summary>
        /// Each help text repeats this sentence inline rather than appending this constant.
        /// </summary>
        private const string TextHelp = " Use \\n for a new line, {monster} for the captor and {reward} for the reward.";

        /// <summary>
        /// The dungeon radius is 80 metres by default and bounded from 20 to 300.
        /// </summary>
        private const float DefaultDungeonRadius = 80f;
        private const float MinDungeonRadius = 20f;
        private const float MaxDungeonRadius = 300f;

        /// <summary>
        /// The quest setup comes first, followed by the texts, which can use {monster} and
        /// {reward}.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> CaptivePrefabs;
        public static ConfigEntry<float> DungeonRadius;
        public static ConfigEntry<string> FallbackCaptors;
        public static ConfigEntry<string> Rewards;

        public static ConfigEntry<string> Title;
        public static ConfigEntry<string> OfferText;
        public static ConfigEntry<string> ActiveText;
        public static ConfigEntry<string> ReadyText;
        public static ConfigEntry<string> CompletedText;
        public static ConfigEntry<string> AcceptedMessage;
        public static ConfigEntry<string> KilledMessage;
        public static ConfigEntry<string> RewardMessage;
        public static ConfigEntry<string> NoCaptorMessage;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "A Dvergr held captive in a Deep North dungeon asks you to kill the monster that captured them, " +
                "and rewards you with something they found inside.");
            // Only Dvergr whose prefab is in this list and who are found inside a dungeon offer
            // the quest.
            CaptivePrefabs = config.Bind(Section, "CaptivePrefabs", "DvergerDeepNorth",
                "Comma separated prefab names of the Dvergr that give this quest when found inside a dungeon.");
            DungeonRadius = config.Bind(Section, "DungeonRadius", DefaultDungeonRadius,
                UiSettings.Range(MinDungeonRadius, MaxDungeonRadius,
                    "Metres around the captive that count as their dungeon. The captor is chosen from monsters inside it, and has to be killed inside it."));
            // These captors are used only when no monster is found within DungeonRadius of the
            // captive.
            FallbackCaptors = config.Bind(Section, "FallbackCaptors", "Skeleton_DeepNorth,BlobMork",
                "Comma separated monster prefab names to pick the captor from when no " +
                "monster is found around the captive.");
            // Each entry reads Prefab:Min-Max. For example, "Gold:2-4" gives between 2 and 4 Gold
            // when it is the one picked, and "OrbFrostFire:1-1" always gives exactly one.
            Rewards = config.Bind(Section, "Rewards",
                "Gold:2-4,Blackwood:5-10,Frostwood:5-10,MooseHide:2-4,SealHide:2-4,NornThread:3-6,ElakingHairBundle:2-4,OrbFrostFire:1-1,OrbThunderBlood:1-1",
                "Comma separated Prefab:Min-Max entries. One of them is picked at random as the reward, with an amount between Min and Max.");

            Title = config.Bind(Section, "Title", "Revenge in Morkhalla", "Title of the quest.");
            // These defaults hold the two characters backslash and n, the same form a player types
            // in the file. The boss quest defaults use real newline characters instead.
            OfferText = config.Bind(Section, "OfferText",
                "You! Over here! A {monster} dragged me down into this cursed place. I'm in no state to fight it." +
                "\\n\\nKill it for me, and I'll give you something I found in these halls.", "What the captive says when offering the quest. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            ActiveText = config.Bind(Section, "ActiveText",
                "The {monster} is still out there. Kill it, then come back to me.", "What the captive says while the quest is active. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            ReadyText = config.Bind(Section, "ReadyText",
                "You killed the {monster}? Ha! Serves it right." +
                "\\n\\nHere, take this. I found it in these halls, I've no use for it now.",
                "What the captive says when you come back after the kill. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            CompletedText = config.Bind(Section, "CompletedText",
                "I owe you one, friend. I'll find my own way out of here.",
                "What the captive says after the quest is done. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            AcceptedMessage = config.Bind(Section, "AcceptedMessage", "Quest accepted: kill the {monster}", "Message shown when you accept the quest. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            KilledMessage = config.Bind(Section, "KilledMessage", "The {monster} is dead. Return to the Dvergr.", "Message shown when the captor dies. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            RewardMessage = config.Bind(Section, "RewardMessage",
                "The Dvergr gave you {reward}",
                "Message shown when you turn in the quest. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
            // Shown when no captor can be picked, either from monsters in the dungeon or from
            // FallbackCaptors.
            NoCaptorMessage = config.Bind(Section, "NoCaptorMessage", "The Dvergr can't tell what captured them.", "Message shown when no captor can be chosen. Use \\n for a new line, {monster} for the captor and {reward} for the reward.");
        }
    }
}
