// Stand-in for the game's ZLog (the game's log: written to standard output).
using System;
using System.Runtime.CompilerServices;

public class ZLog
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Log(object o) => System.Console.WriteLine(o);
    public static void DevLog(object o) => System.Console.WriteLine(o);
    public static void LogWarning(object o) => System.Console.WriteLine("Warning: " + o);
    public static void LogError(object o) => System.Console.Error.WriteLine("Error: " + o);
}
