// The start: boots Kinectris and runs its player loop in real time, reading one command a line from stdin or from a file.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Kinectris.Example
{
    /// <summary>The program.</summary>
    public static class Program
    {
        // Runs the game until quit, the end of the commands, or Application.Quit.
        public static int Main(string[] args)
        {
            TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            BlockingCollection<string> commands = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                for (string line = input.ReadLine(); line is not null; line = input.ReadLine())
                {
                    commands.Add(line);
                }
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            Host host = Host.Start(Console.Out);
            while (!Engine.QuitRequested)
            {
                if (commands.TryTake(out string command))
                {
                    if (!host.Execute(command))
                    {
                        break;
                    }
                    continue;
                }
                if (commands.IsCompleted)
                {
                    break;
                }
                host.Wait(Host.FrameSeconds);
            }
            return 0;
        }
    }
}
