/*
 * Start of the example: builds the world, loads the plugin and runs 60 frames a second. Standard
 * input gives one command a line, applied in the next frame; the example ends when its input ends.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Example;

var game = new ExampleGame(Console.Out);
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
