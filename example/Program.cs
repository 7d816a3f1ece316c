/*
 * Start of the example: builds the world, loads the plugins (the emote wheel unless --no-wheel is
 * given), starts or joins a session when `host PORT` or `join PORT` is given, and runs 60 frames a
 * second. Standard input gives one command a line, applied in the next frame; the example ends when
 * its input ends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Example;

int role = Array.FindIndex(args, a => a == "host" || a == "join");
var game = new ExampleGame(Console.Out, !args.Contains("--no-wheel"), role < 0 ? null : args[role], role < 0 ? 0 : int.Parse(args[role + 1]));
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
for (long frame = 1; game.Waiting || !lines.IsCompleted; frame++)
{
    string command = null;
    if (!game.Waiting) lines.TryTake(out command);
    game.Frame(command);
    int ahead = (int)(frame * 1000 * ExampleGame.FrameSeconds - clock.ElapsedMilliseconds);
    if (ahead > 0) Thread.Sleep(ahead);
}
