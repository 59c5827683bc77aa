/*
 * Prints a fixed list of help lines about the mod's keys and chat commands into the chat when the
 * player runs the `mmohelp` console command. The text lives in one static array and the command
 * only walks it, so editing the help means editing that array.
 */
using ValheimMMO.Party;

namespace ValheimMMO.Social
{
    // One place that sets out the mod's keys and chat commands. `mmohelp` prints it to the chat.
    public static class MmoHelp
    {
        /// <summary>
        /// Each string in the array becomes one chat message, shown in array order, so a topic that
        /// should appear as one line must stay a single entry. The `+` joins exist only to keep
        /// long entries readable in source, and the blank lines between groups do not show in chat.
        /// </summary>
        private static readonly string[] Lines =
        {
            "Keys: 1-0 action bar · Z swap weapons · K character · P spellbook · N mastery · "
                + "I party · O friends · J guild · H battlegrounds · U adventure guide (/guide) · "
                + "B take loot (Shift+B: gear only) · L loot window · Y revive as a spirit · "
                + "F8 report a bug · Esc > ValheimMMO Settings / Keybinds · drag on-use trinkets "
                + "onto the action bar · /stuck if you are stuck · /donate to help pay for the realm",

            "Targeting: F1 you · F2 F3 F4 F6 party members · F7 nearest friendly player "
                + "(again: the next) · click a party, raid or your own frame · Esc clears. "
                + "Heals land on a friendly target",
            "MMO Controls (Esc > ValheimMMO Settings): free cursor · hold right mouse to steer "
                + "(A/D strafe) · left drag to look around · A/D turn · both buttons run · click "
                + "to target · right click an enemy to attack",
            "Items: Alt+click an item to link it in chat; hover a link (with chat open) to see "
                + "it · /inspect <name>",

            "Party: invite <name> · accept · decline · leave · promote <name> · uninvite <name> · /p <text>",
            "Raid: convertraid · convertparty · raidgroup <name> <1-8> · /raid <text> (or /ra)",
            "Loot: sr <item> (soft reserve, 2 each) · sr list · sr clear · "
                + "leader: sr open / close / reset",
            "Guild: gcreate <name> · ginvite <name> · gaccept · gdecline · /g <text> · /o <text> (officers) · "
                + "gquit · officers: gkick, gpromote, gdemote, gmotd",
            "Chat: /1 or /s Global (the realm and its Discord) · /2 or /t Trade · /3 or /z Zone · /say nearby · "
                + "/w <name> <text> whisper · /r reply · Tab in the chat line switches channel",
            "Chat: tabs above the chat (or /chattab trade) · click a name: whisper, invite, inspect, ignore · "
                + "/ignore <name> · /unignore <name> · /leave trade · /join trade",
            "Friends: friend <name> [note] sends a request · faccept / fdecline <name> answers one · "
                + "fcancel <name> · unfriend <name> · fnote <name> [note] · friends (or O)",

            "Keybinds: /keys (or Esc > Settings > ValheimMMO > Keybinds) · trinkets with a Use: effect: worn in a "
                + "Trinket slot (K), then used from your action bar · "
                + "bandages and salves: right-click them in your bags or use them from the action bar",
            "Realm: /who [name, class, guild or zone] · /lfg <text> · /finder (group finder) · "
                + "/report <name> <what happened> · /cosmetics",
            "More: /hearth (home camp) · /stuck · /trade <name> · /duel <name> · /roll [max] · /played · "
                + "/saga · /calendar · /guide · /lockouts · /bug · /welcome",
        };

        /// <summary>
        /// Has to be called before the player can type `mmohelp`. Calling it twice creates a second
        /// console command object with the same name.
        /// </summary>
        public static void RegisterCommands()
        {
            // The arguments the player types after the command are ignored, so `mmohelp anything`
            // prints the same full list.
            new Terminal.ConsoleCommand("mmohelp", "- the realm's keys and chat commands", args =>
            {
                // Every line goes out with the same color and the "Help" label and a null first
                // argument, so the help reads as one block in the chat.
                foreach (string line in Lines)
                    PartyChat.Show(null, line, "#c8b48a", "Help");
            });
        }
    }
}
