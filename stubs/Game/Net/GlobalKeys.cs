// Stand-in for the game's GlobalKeys (named world keys: world settings below 41, progression keys after).
public enum GlobalKeys
{
    NoWorkbench = 0,
    NoMonsters = 1,
    PlayerEvents = 41,
    OutsideBase = 42,
    MountedRavens = 43,
    DungeonBuild = 44
}
