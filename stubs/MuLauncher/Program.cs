// Stand-in for the game launcher MuLauncher.exe, which is outside this project:
// it shows the arguments that Update.exe started it with and waits for Enter.
using System;

namespace MuLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("MuLauncher stand-in started with " + args.Length + " argument(s):");
            foreach (var arg in args)
            {
                Console.WriteLine(arg);
            }
            Console.WriteLine("Press Enter to exit.");
            Console.ReadLine();
        }
    }
}
