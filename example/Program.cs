// Starts the host (--server: a dedicated server) and runs each line of standard input in the game's
// console, with frames running in between, until the input ends.
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;
using VikingQoL.Example;

bool dedicated = args.Contains("--server");
Host.Start(dedicated);

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = System.Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

// Frames run in real time, so a hand edit of the config file is picked up while waiting for input.
while (!lines.IsCompleted)
{
    while (lines.TryTake(out string line)) Host.Run(line);
    EngineHost.Step();
    Thread.Sleep(16);
}
