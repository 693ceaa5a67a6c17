/*
 * Starts one run of the program per test and drives it: the constructor points Application's paths
 * at a fresh temporary folder, captures console output and adds GameManager, then Lua, Frames,
 * WaitFor and Has step the host loop and query Lua through T.Run. Paths, Console.Out, the current
 * activity and NetworkManager's event queue are process-wide statics, hence the assembly attribute
 * that runs tests one at a time and a Dispose that resets them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using com.unity3d.player;
using LuaFramework;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program started as the host starts it, in a data folder of its own whose entry script
/// records what reaches Lua; T.Run runs a chunk of Lua with arguments.
/// </summary>
public class Game : IDisposable {
    /// <summary>
    /// Each OnSocket call appends a {key, data, socketId} triple, and WaitFor and Has match fields
    /// 1 and 3 of it.
    /// </summary>
    public const string Entry = @"
Network = { events = {} }
function Network.OnSocket(key, data, socketId) table.insert(Network.events, { key, data, socketId }) end
function Network.OnWXMsg(json) Network.login = json end
function Network.Unload() Network.unloaded = true end
T = {}
function T.Run(code, ...) return load(code)(...) end";

    public readonly GameObject go = new GameObject("GameManager");
    public readonly StringWriter output = new StringWriter();
    public readonly GameActivity activity = new GameActivity();
    private readonly TextWriter console = Console.Out;

    /// <summary>A null entry starts the program with its shipped data and entry script.</summary>
    public Game(string entry = Entry, params string[] dataFiles) {
        // A random folder per Game keeps one test's saved settings and screenshots away from the
        // next.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        if (entry != null) {
            Directory.CreateDirectory(dir + "/Data/Lua");
            File.Copy(Application.dataPath + "/GameConfig.json", dir + "/Data/GameConfig.json");
            File.WriteAllText(dir + "/Data/Lua/Main.lua", entry);
            // Each extra file holds its own name as text, e.g. level1.unity3d contains the string
            // level1.unity3d.
            foreach (string file in dataFiles) File.WriteAllText(dir + "/Data/" + file, file);
            Application.dataPath = dir + "/Data";
        }
        Application.persistentDataPath = dir + "/Persistent";
        UnityPlayer.currentActivity = activity;
        Console.SetOut(TextWriter.Synchronized(output));
        go.AddComponent<GameManager>();
        Frames(2, 0);
    }

    public NetworkManager Net { get { return go.GetComponent<NetworkManager>(); } }

    public object[] Lua(string code, params object[] args) {
        // The chunk becomes T.Run's first argument, e.g. Lua(code, 1, 2) calls T.Run(code, 1, 2).
        return Util.CallMethod("T", "Run", new object[] { code }.Concat(args).ToArray());
    }

    public void Frames(int count, float seconds) {
        for (int i = 0; i < count; i++) Host.Step(seconds);
    }

    public void SetPort(int socketId, int port) {
        GameManager.GameConfigData["Sockets"][socketId.ToString()]["port"] = port;
    }

    /// <summary>Plays frames until Lua has got the event, takes it out and returns its payload.</summary>
    public object WaitFor(int key, int socketId) {
        // 500 tries with a 10 ms sleep give about five seconds before the exception.
        for (int i = 0; i < 500; i++) {
            Host.Step(0);
            // table.remove takes the matched event out, so a later wait needs a new one; the extra
            // true keeps the result non-empty even when the payload is nil.
            object[] found = Lua(@"local key, id = ...
                for i, e in ipairs(Network.events) do
                    if e[1] == key and e[3] == id then return table.remove(Network.events, i)[2], true end
                end", key, socketId);
            if (found.Length > 0) return found[0];
            Thread.Sleep(10);
        }
        throw new Exception("event " + key + " never reached Lua");
    }

    public bool Has(int key, int socketId) {
        // Has removes nothing and looks once after 100 ms, so false only means no such event had
        // arrived by then.
        Thread.Sleep(100);
        Host.Step(0);
        return (bool)Lua(@"local key, id = ...
            for _, e in ipairs(Network.events) do if e[1] == key and e[3] == id then return true end end
            return false", key, socketId)[0];
    }

    /// <summary>A connection that is accepted and never answered, on a port of its own.</summary>
    public static TcpListener Silent() {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    public static int Port(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port; }

    public static int FreePort() {
        TcpListener listener = Silent();
        int port = Port(listener);
        listener.Stop();
        return port;
    }

    public void Dispose() {
        // Stops heartbeats and the host, restores the console and then empties NetworkManager's
        // private static sEvents queue, which would otherwise still hold this test's events for
        // the next Game.
        Net.StopAllHeartPackage();
        Host.Stop();
        Console.SetOut(console);
        ((Queue<Hashtable>)typeof(NetworkManager).GetField("sEvents", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }
}
