// The start: plays the mod loader and the game for the plugin, as one listen server whose host also
// plays. Each line on standard input is a joining player's name; it stops when the input ends.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using AlleVio;
using UnityEngine;

var plugin = new AlleVioPlugin();
plugin.SendMessage("Awake");

var znet = new ZNet(true);
new ZRoutedRpc(true);
var hud = new MessageHud();

Stopwatch clock = Stopwatch.StartNew();
Task<string> input = Task.Run(Console.ReadLine);
while (true)
{
    if (input.IsCompleted)
    {
        string name = input.Result?.Trim();
        if (name == null) break;
        if (name.Length > 0)
        {
            var rpc = new ZRpc();
            znet.Connect(rpc);
            znet.RPC_PeerInfo(rpc, Random.Shared.NextInt64(1, long.MaxValue), name);
        }
        input = Task.Run(Console.ReadLine);
    }

    float now = (float)clock.Elapsed.TotalSeconds;
    Time.deltaTime = Time.unscaledDeltaTime = now - Time.time;
    Time.time = now;
    plugin.SendMessage("Update");
    hud.SendMessage("Update");
    Thread.Sleep(100);
}
