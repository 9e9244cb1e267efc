using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Host
{
    // Starts the game as the Unity player would and reads the player's devices as typed lines:
    //   click <button>, say <words>, press <action>, hold <action> <frames>, set <action> <x> [<y>],
    //   sing <note> <frames>, wait <frames>, buttons, quit
    //   set <control> <value>, select <button> [<n>], key <name> [<frames>]; click also takes [<n>]
    // Frames run on their own while a typed line is awaited; with input from a file or a pipe they run
    // only through the lines (each line one frame, wait N frames) and the end of the input quits.
    //   usage: dotnet run --project host [-- --data <folder>] [--user <steam name>]
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFolder = null;
            string steamUser = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                {
                    dataFolder = args[++i];
                }
                else if (args[i] == "--user" && i + 1 < args.Length)
                {
                    steamUser = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: Host [--data <folder>] [--user <steam name>]");
                    return 2;
                }
            }

            bool freshData = dataFolder == null;
            dataFolder ??= Path.Combine(Path.GetTempPath(), "zalvifen-host-" + Environment.ProcessId);

            var player = new GamePlayer();
            player.Boot(dataFolder, steamUser);
            Run(player, Console.IsInputRedirected);
            player.Shutdown();

            if (freshData)
            {
                try
                {
                    Directory.Delete(dataFolder, true);
                }
                catch (IOException)
                {
                }
            }
            return 0;
        }

        private static void Run(GamePlayer player, bool scripted)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            double nextFrame = 0;
            while (!player.Quitting)
            {
                string line;
                if (scripted)
                {
                    if (!lines.TryTake(out line, Timeout.Infinite))
                    {
                        break;
                    }
                }
                else if (!lines.TryTake(out line))
                {
                    if (lines.IsCompleted)
                    {
                        break;
                    }
                    double wait = nextFrame - clock.Elapsed.TotalSeconds;
                    if (wait > 0)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                    nextFrame = Math.Max(nextFrame, clock.Elapsed.TotalSeconds - 0.25) + PlayerLoop.FrameDeltaTime;
                    player.Step();
                    continue;
                }

                player.Execute(line);
            }
        }
    }
}
