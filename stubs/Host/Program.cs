// Stand-in host's start: makes the world and plays one game frame per line of standard input.
using System;

public static class Program
{
    public static void Main()
    {
        World world = World.Create();
        string line;
        while ((line = Console.ReadLine()) != null) Console.Write(world.Frame(line));
    }
}
