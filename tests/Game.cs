/*
 * Runs one scripted game for a test: the process moves into a fresh temp folder, an optional
 * plug-in config is written there, and the host is driven one script line at a time while its
 * printed output and every plug-in log line are collected. The current directory and the log event
 * are process-wide, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using DpsMeter.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DpsMeter.Tests;

/// <summary>One game in a fresh working folder: the example's host with the plug-in loaded, its
/// screen dumps and every log line the plug-in writes.</summary>
public sealed class Game : IDisposable
{
    public readonly Host Host = new();
    public readonly List<string> Output = new();
    public readonly List<string> Log = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("dpsmeter-").FullName;

    /// <summary>
    /// Runs once when the test assembly loads, before any Game exists, so anything that finds its
    /// data folder through XDG_DATA_HOME writes under a temp folder.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepExportsInTemp()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dpsmeter-data-").FullName);

    public Game(string config = null, bool mod = true)
    {
        Directory.SetCurrentDirectory(Dir);
        if (config != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/ixnonia.dpsmeter.cfg", config);
        }
        ManualLogSource.Logged += OnLogged;
        Host.Output = Output.Add;
        Host.Start(mod);
    }

    private void OnLogged(LogLevel level, string source, string text) => Log.Add(text);

    public Game Play(params string[] lines)
    {
        foreach (string line in lines) Host.Step(line);
        return this;
    }

    /// <summary>What the enabled canvases show now.</summary>
    public string Screen()
    {
        Host.Step("screen");
        return Output[^1];
    }

    public string LogText => string.Join("\n", Log);

    public void Dispose()
    {
        // The end line and one more frame run before Shutdown. The static log handler comes off
        // last so that a later Game does not collect this one's lines.
        Host.Step("end");
        HostLoop.Frame();
        Host.Shutdown();
        ManualLogSource.Logged -= OnLogged;
    }
}
