// Stand-in for Jotunn, the modding library: its plug-in, console commands handed to the game's console, config sync (SynchronizationManager.cs), the network compatibility attribute.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private void Awake()
        {
            // Only these three managers are created, with no initialization step; the real Jotunn
            // plug-in sets up many more managers when it wakes.
            _ = CommandManager.Instance;
            _ = GUIManager.Instance;
            _ = SynchronizationManager.Instance;
        }
    }
}

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public virtual List<string> CommandOptionList() => new List<string>();

        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager instance;
        private static readonly ManualLogSource log = new ManualLogSource("Jotunn");
        private readonly List<ConsoleCommand> customCommands = new List<ConsoleCommand>();

        public static CommandManager Instance => instance ??= new CommandManager();

        public ReadOnlyCollection<ConsoleCommand> CustomCommands => customCommands.AsReadOnly();

        /// Registers the command with the game's console; the command gets the arguments without the command word.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (customCommands.Any(c => c.Name == cmd.Name) || Terminal.commands.ContainsKey(cmd.Name.ToLowerInvariant()))
            {
                log.LogWarning("Cannot have two commands with the same name: " + cmd.Name);
                return;
            }
            customCommands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>
    /// This stub has just two levels; the real Jotunn enum has others too, such as
    /// ServerMustHaveMod and ClientMustHaveMod.
    /// </summary>
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }

        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    public static partial class ObjectExtension
    {
    }
}
