/*
 * Builds a small world with 500 coins, two Mistlands locations that each have a Dverger close by,
 * and a trader near the origin. It then loads the DvergrRedux plug-in, adds the config-sync and
 * Jatify plug-ins when their command-line flags are given, and starts the game. After one second
 * of frames, each non-blank line of standard input goes to the host as a command and is followed
 * by 0.2 s of frames and the printing of new messages and pins. End of input stops the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the host: a small world, the plug-ins, frames, and the game's console on standard input.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// These count the messages and pins that Run has already printed. Run skips that many, so
        /// each one is printed once as long as Host.Messages and Host.Pins only grow.
        /// </summary>
        private static int messagesShown;
        private static int pinsShown;

        private static void Main(string[] args)
        {
            Host.Start(System.IO.Path.Combine(AppContext.BaseDirectory, "config"));

            Host.AddItemPrefab("Coins", "$item_coins");
            Host.GiveItem("Coins", 500);
            Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
            Host.SetBiome(new Vector3(400f, 0f, 0f), 300f, Heightmap.Biome.Mistlands);
            Host.AddLocation("Mistlands_GuardTower1_new", new Vector3(300f, 0f, 0f));
            Host.AddLocation("Mistlands_Excavation1", new Vector3(500f, 0f, 100f));
            // Each Dverger stands near one location: (302, 0, 3) is about 3.6 m from the tower at
            // (300, 0, 0).
            Host.Spawn("Dverger", new Vector3(302f, 0f, 3f));
            Host.Spawn("Dverger", new Vector3(498f, 0f, 102f));
            Host.AddTrader("$npc_haldor", new Vector3(2f, 0f, 2f));

            var plugins = new List<Type> { typeof(DvergrRedux.DvergrRedux) };
            if (args.Contains("--configsync"))
            {
                plugins.Add(typeof(ConditionalConfigSync.ConfigSyncPlugin));
            }
            if (args.Contains("--jatify"))
            {
                plugins.Add(typeof(Jatify.UI.Plugin));
            }
            Host.LoadPlugins(plugins.ToArray());
            Host.StartGame();
            Run(1f);

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // A blank line sends no command, but the Run call below still advances 0.2 s of
                // frames.
                if (line.Trim().Length > 0)
                {
                    Host.Command(line.Trim());
                }
                Run(0.2f);
            }
            Host.Stop();
        }

        /// Runs frames, then prints what the game showed the player since the last call.
        private static void Run(float seconds)
        {
            Host.Run(seconds);
            foreach (MessageHud.MsgData message in Host.Messages.Skip(messagesShown))
            {
                System.Console.WriteLine("[message] " + message.m_text);
            }
            messagesShown = Host.Messages.Count;
            foreach (Minimap.PinData pin in Host.Pins.Skip(pinsShown))
            {
                System.Console.WriteLine("[pin] " + pin.m_name + " at " + pin.m_pos);
            }
            pinsShown = Host.Pins.Count;
        }
    }
}
