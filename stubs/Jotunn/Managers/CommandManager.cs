// Stand-in for Jotunn's CommandManager (console commands added by plug-ins; they run from the game's
// console as its own commands do).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public IList<ConsoleCommand> CustomCommands => _commands.AsReadOnly();

        /// <summary>Adds the command to the game's console registry; false when its name is taken.</summary>
        public bool AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return false;
            string name = cmd.Name.ToLowerInvariant();
            if (_commands.Any(c => c.Name.ToLowerInvariant() == name) || Terminal.commands.ContainsKey(name))
            {
                Logger.Source.LogWarning($"Console command {cmd.Name} already exists");
                return false;
            }
            _commands.Add(cmd);
            // A Terminal.ConsoleCommand registers itself in the console's registry.
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
            return true;
        }
    }
}
