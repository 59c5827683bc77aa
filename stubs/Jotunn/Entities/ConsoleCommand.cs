// Stand-in for Jotunn's ConsoleCommand (a console command a plug-in adds through CommandManager).
namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }

        /// <summary>Runs with the words typed after the command's name.</summary>
        public abstract void Run(string[] args);
    }
}
