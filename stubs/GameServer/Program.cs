/*
 * Part of the stand-in for the game's servers (GameServer.cs): runs it by hand on 127.0.0.1.
 *
 *   GameServer <loginPort> <gamePort> <user>:<password>[:<character>,<character>...] ...
 *
 * A port of 0 takes any free one; the bound ports are printed. It serves until Enter or Ctrl+C.
 */
using System;
using System.Threading;

namespace VeldaLin.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int loginPort) || !int.TryParse(args[1], out int gamePort))
            {
                Console.Error.WriteLine("usage: GameServer <loginPort> <gamePort> <user>:<password>[:<character>,<character>...] ...");
                return 2;
            }

            using (GameServer server = new GameServer(loginPort, gamePort))
            {
                for (int i = 2; i < args.Length; i++)
                {
                    string[] parts = args[i].Split(':', 3);
                    if (parts.Length < 2)
                    {
                        Console.Error.WriteLine("not <user>:<password>: " + args[i]);
                        return 2;
                    }
                    server.AddAccount(parts[0], parts[1], parts.Length == 3 ? parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries) : new string[0]);
                }

                Console.WriteLine("Login server on 127.0.0.1:" + server.LoginPort + ", game server on 127.0.0.1:" + server.GamePort + ".");
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                using (ManualResetEventSlim stop = new ManualResetEventSlim())
                {
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        stop.Set();
                    };
                    new Thread(() =>
                    {
                        Console.ReadLine();
                        stop.Set();
                    }) { IsBackground = true }.Start();
                    stop.Wait();
                }
            }
            return 0;
        }
    }
}
