using System;

namespace RuneStorage.Example
{
    /// <summary>The start: builds the world, then runs the player's typed commands, one a line, until quit or the end of input.</summary>
    internal static class Program
    {
        private static void Main()
        {
            World world = new World();
            Console.WriteLine();
            Console.WriteLine("The host built a terminal, a Core, a chest, a workbench, a forge and a black forge nearby.");
            Console.WriteLine("Commands: hover NAME | use NAME | remove NAME | screen | click LABEL | type FIELD TEXT | walk X Z | as host|guest | inventory | reload | quit");
            Console.WriteLine("NAME is " + string.Join(", ", World.PieceNames) + ". You play the host.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line);
                Console.Write(world.Execute(line));
            }
        }
    }
}
