// Stand-in for the game's ZLog (the game's log: written to standard output).
using System;

public class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
    public static void DevLog(object o) => Console.WriteLine(o);
    public static void LogWarning(object o) => Console.WriteLine("Warning: " + o);
    public static void LogError(object o) => Console.Error.WriteLine("Error: " + o);
}
