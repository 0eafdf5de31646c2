// Stand-in for BepInEx.Logging: plain working behaviour written from the mod's callers.
using System;

namespace BepInEx.Logging
{

[Flags]
public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

public class ManualLogSource
{
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    /// <summary>
    /// Prints straight to the console, where BepInEx raises a log event for its listeners.
    /// </summary>
    public void Log(LogLevel level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
}
