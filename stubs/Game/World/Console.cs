// Stand-in for the game's Console (the developer console window, a Terminal). The host program
// runs each line of standard input through Console.instance.TryRunCommand.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    public bool m_consoleVisible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_consoleVisible;

}
