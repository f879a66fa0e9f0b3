/*
 * Provides the dvergr_reset console command, which resets the local player's quest progress and,
 * with cheats on, clears friendly Dvergr sites for the whole world. Run picks a branch from the
 * lowercased first argument. Each branch that does something ends in Finish, which drops the quest
 * marker and refreshes the quest panel before printing the result.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Convenience console command for getting a character back to a first-contact state.
    /// </summary>
    internal class ResetCommand : ConsoleCommand
    {
        public override string Name => "dvergr_reset";

        public override string Help => "Resets DvergrRedux progress. Usage: dvergr_reset <site|boss|quests|friendship|all>";

        public override List<string> CommandOptionList()
        {
            // Options offered by the console; Run accepts "tower" as an alias of "site", but it is
            // not listed here.
            return new List<string> { "site", "boss", "quests", "friendship", "all" };
        }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print("Load into a world first.");
                return;
            }

            // Matching ignores case, so "BOSS" works; no argument or an unknown one falls to the
            // default branch and prints Help.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "site":
                case "tower":
                    DvergrBossQuest.Reset(player);
                    DvergrTowerQuest.Reset(player);
                    Finish("Reset the Haldor quest and your boss quests.");
                    break;

                case "boss":
                    DvergrBossQuest.Reset(player);
                    Finish("Reset all of your boss quests. Haldor's quest is unchanged.");
                    break;

                case "quests":
                    DvergrBossQuest.Reset(player);
                    DvergrTowerQuest.Reset(player);
                    CaptiveQuest.Reset(player);
                    Finish("Reset all of your DvergrRedux quests.");
                    break;

                case "friendship":
                    // When cheats are off this breaks out without calling Finish, so the marker
                    // and panel are left as they are.
                    if (!RequireCheats())
                    {
                        break;
                    }
                    int forgotten = DvergrFriendship.ClearAll();
                    Finish("Removed " + forgotten + " friendly Dvergr site(s) from this world.");
                    break;

                case "all":
                    if (!RequireCheats())
                    {
                        break;
                    }
                    DvergrBossQuest.Reset(player);
                    DvergrTowerQuest.Reset(player);
                    CaptiveQuest.Reset(player);
                    int cleared = DvergrFriendship.ClearAll();
                    Finish("Reset all of your quests and removed " + cleared + " friendly Dvergr site(s) from this world.");
                    break;

                default:
                    Print(Help);
                    break;
            }
        }

        /// <summary>
        /// Options that change the world for everyone (friendships made by any player) need cheats.
        /// </summary>
        private static bool RequireCheats()
        {
            if (Console.instance != null && Console.instance.IsCheatsEnabled())
            {
                return true;
            }

            Print("Changing the world requires cheats. Enable them with 'devcommands'.");
            return false;
        }

        private static void Finish(string message)
        {
            // Clearing the marker lets QuestTracker's next tick choose a target again from the
            // reset progress instead of keeping the old Dvergr marked.
            QuestTracker.InvalidateMarker();
            HaldorQuestPanel.RefreshIfOpen();
            Print(message);
        }

        private static void Print(string message)
        {
            // Output is dropped when no console exists, including the message explaining why
            // cheats are needed.
            if (Console.instance != null)
            {
                Console.instance.Print(message);
            }
        }
    }
}
