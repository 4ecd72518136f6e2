// Stand-in start program for the game process: `--world NAME --save DIR`, then one line per player action or console command from standard input; not the game's code.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string world = "Test";
            string save = "./saves";
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--world" && i + 1 < args.Length) world = args[i + 1];
                else if (args[i] == "--save" && i + 1 < args.Length) save = args[i + 1];
                else
                {
                    Console.Error.WriteLine("usage: Host [--world NAME] [--save DIR]");
                    return 2;
                }
            }
            var session = new HostSession(world, save);
            session.Start();
            string line;
            while (session.Running && (line = Console.ReadLine()) != null)
                session.Run(line);
            session.Stop();
            return 0;
        }
    }
}
