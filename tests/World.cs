// The example's scene, booted once through the Doorstop entry with the statue API on this machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Shared fixture whose static constructor runs once, on first use by any test.
/// </summary>
static class World
{
    public static readonly DemoScene Scene;

    /// <summary>
    /// The API variable is set first, then the server starts and the old log is removed. The scene
    /// exists before the Doorstop entry starts, and one frame is stepped afterwards.
    /// </summary>
    static World()
    {
        Environment.SetEnvironmentVariable("INFINITY_STATUE_API", "http://127.0.0.1:" + FreePort());
        new StatueApiServer(InfinityLoaderMod.StatueApi);
        File.Delete(InfinityLoaderMod.LogPath);
        Scene = new DemoScene();
        Doorstop.Entrypoint.Start();
        Frames(1);
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Step(1 / 30f); }

    /// <summary>The mod's log lines written while the action runs.</summary>
    public static string Log(Action action)
    {
        // The offset is the log's current length, or 0 if there is no scene or no file yet, so
        // only lines appended during the action are read.
        long start = Scene != null && File.Exists(InfinityLoaderMod.LogPath) ? new FileInfo(InfinityLoaderMod.LogPath).Length : 0;
        action();
        // Sharing read and write access lets the file be read while it may still be open for
        // writing.
        using var stream = new FileStream(InfinityLoaderMod.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(start, SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    public static void Press(string label)
    {
        Vector2? at = DemoScene.ButtonAt(label);
        Xunit.Assert.True(at.HasValue, "no button " + label);
        // One frame runs after the click before the method returns.
        Input.SimulateClick(at.Value);
        Frames(1);
    }

    public static MaterialPropertyBlock Block(Renderer renderer)
    {
        // Copies the renderer's current property values into a new block for inspection.
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block;
    }
}
