// Stand-in for the game's console (Terminal, Console): registered commands run by name, cheats need devcommands, output is kept and printed.
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    internal static bool m_cheat;

    public List<string> m_chatBuffer = new List<string>();

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ');
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    protected virtual void Awake()
    {
        if (!commands.ContainsKey("devcommands"))
        {
            new ConsoleCommand("devcommands", "enables cheats", args =>
            {
                m_cheat = !m_cheat;
                args.Context.AddString("Dev commands: " + m_cheat);
            });
        }
    }

    public virtual void AddString(string text) => m_chatBuffer.Add(text);

    public virtual bool IsCheatsEnabled() => m_cheat && ZNet.instance != null && ZNet.instance.IsServer();

    /// Runs the command named by the line's first word; a cheat runs only while cheats are on.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Trim().Split(' ');
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + words[0]);
            }
            return false;
        }
        if (command.IsCheat && !skipAllowedCheck && !IsCheatsEnabled())
        {
            AddString("'" + command.Command + "' is a cheat; enable cheats with 'devcommands'.");
            return false;
        }
        command.RunAction(new ConsoleEventArgs(text.Trim(), this));
        return true;
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// Kept in the buffer and written to standard output as it is printed.
    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.WriteLine(text);
    }

    public void Print(string text) => AddString(text);
}
