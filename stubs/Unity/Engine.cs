// Stand-in for UnityEngine (core): Time, Screen and Debug. Time moves only when HostLoop.Frame
// runs; the screen is a fixed 1920x1080; Debug prints to the console.
using System;

namespace UnityEngine;

public static class Time
{
    // Kept in double so that many small steps don't drift.
    private static double _time, _unscaledTime, _fixedTime;

    public static float time => (float)_time;
    public static float unscaledTime => (float)_unscaledTime;
    public static float fixedTime => (float)_fixedTime;
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    // Scales time, fixedTime and deltaTime, not the unscaled pair.
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float delta)
    {
        float scaled = delta * timeScale;
        _time += scaled;
        _fixedTime += scaled;
        _unscaledTime += delta;
        deltaTime = scaled;
        unscaledDeltaTime = delta;
        frameCount++;
    }

    internal static void Reset()
    {
        _time = _unscaledTime = _fixedTime = 0d;
        deltaTime = unscaledDeltaTime = 0f;
        frameCount = 0;
        timeScale = 1f;
    }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine("[Unity] " + message);

    public static void LogWarning(object message) => Console.WriteLine("[Unity] warning: " + message);

    public static void LogError(object message) => Console.WriteLine("[Unity] error: " + message);
}
