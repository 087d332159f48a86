// Stand-in for Debug of the Unity engine (not the engine): log lines go to the engine's output.
using System;

namespace UnityEngine;

public static class Debug
{
    static string Text(object message) => message?.ToString() ?? "Null";
    public static void LogWarning(object message) => Engine.Print("warning: " + Text(message));
    public static void LogWarning(object message, Object context) => LogWarning(message);
    public static void LogError(object message) => Engine.Print("error: " + Text(message));
    public static void LogError(object message, Object context) => LogError(message);
    public static void LogException(Exception exception) => LogError($"{exception.GetType().Name}: {exception.Message}");
    public static void LogException(Exception exception, Object context) => LogException(exception);
}
