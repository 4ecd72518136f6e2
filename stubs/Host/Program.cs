// Stand-in start program for the game process: `--world NAME --save DIR [--listen PORT [--dedicated]]` or `--save DIR --connect HOST:PORT`, then one line per player action or console command from standard input; not the game's code.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Host
{
    public static class Program
    {
        public const string Usage = "usage: Host [--world NAME] [--save DIR] [--listen PORT [--dedicated] | --connect HOST:PORT]";

        public static int Main(string[] args)
        {
            string world = "Test";
            string save = "./saves";
            int listen = -1;
            bool dedicated = false;
            string connect = null;
            for (int i = 0; i < args.Length; i++)
            {
                bool value = i + 1 < args.Length;
                if (args[i] == "--world" && value) world = args[++i];
                else if (args[i] == "--save" && value) save = args[++i];
                else if (args[i] == "--listen" && value && int.TryParse(args[i + 1], out listen) && listen >= 0) i++;
                else if (args[i] == "--connect" && value) connect = args[++i];
                else if (args[i] == "--dedicated") dedicated = true;
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            if ((dedicated && listen < 0) || (connect != null && listen >= 0))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            bool networked = listen >= 0 || connect != null;
            var session = new HostSession(world, save) { ListenPort = listen, Dedicated = dedicated, ConnectAddress = connect, Paced = networked };
            try
            {
                session.Start();
            }
            catch (InvalidOperationException e)
            {
                Console.Error.WriteLine("[Host] " + e.Message);
                return 1;
            }
            if (!networked)
            {
                string line;
                while (session.Running && (line = Console.ReadLine()) != null)
                    session.Run(line);
            }
            else
            {
                // A peer keeps running its frames between the lines it reads, as the game does.
                var lines = new BlockingCollection<string>();
                new Thread(() =>
                {
                    string read;
                    while ((read = Console.ReadLine()) != null) lines.Add(read);
                    lines.CompleteAdding();
                }) { IsBackground = true }.Start();
                while (session.Running && !lines.IsCompleted)
                {
                    if (lines.TryTake(out string line)) session.Run(line);
                    else session.RunFrames(1);
                }
            }
            session.Stop();
            return 0;
        }
    }
}
