/*
 * Registers the mod's debug and admin console commands and holds the private report writers that
 * some of them call. Register builds each Terminal.ConsoleCommand in turn. Each command's lambda
 * first checks that the game objects it needs exist (local player, ZNet, ZoneSystem, ZNetScene or
 * ObjectDB). It then acts locally, sends a text request to the server through AdminRpc.Pedir, or
 * builds a StringBuilder report and writes it as markdown in BepInEx's config folder.
 * DumpEquipmentMap, Names, SetNames and Annotate share the static _unmapped set: DumpEquipmentMap
 * clears it before the rows are built and Annotate fills it as each item is labelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Config;
using ValheimMMO.Hunger;
using ValheimMMO.Hunts;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.Commands
{
    /// <summary>
    /// Comandos de debug no console do Valheim (use com F5 no console).
    ///
    /// Digite "help" sozinho no console para listar TODOS os comandos do
    /// jogo; estes comandos do mod aparecem la entre eles, com
    /// descricao.
    /// </summary>
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Every command comes from a bare constructor call whose result is not kept, so a command
        /// is reachable only through the terminal's own command registry. The lambdas read the
        /// typed words from args and write their replies to args.Context.
        /// </summary>
        internal static void Register()
        {
            // Read-only status report. Every value comes from PlayerProgress.Local plus the
            // equipped item bonuses, and nothing is saved or changed.
            new Terminal.ConsoleCommand(
                "mmo", "Mostra sua progressao atual.", args =>
                {
                    PlayerProgress progress = PlayerProgress.Local;
                    // Local is null when no character is loaded. Every command that touches
                    // progress checks this first and stops with the same message before it reads
                    // anything.
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }

                    Player player = Player.m_localPlayer;
                    // ComputeStats fills the final health, stamina and eitr for this player. They
                    // are printed below rounded to whole numbers by the 0 format, next to the
                    // carry weight the game reports.
                    progress.ComputeStats(player,
                        out float hp, out float stamina, out float eitr);

                    args.Context.AddString(
                        $"Level {progress.Level}/{ModConfig.MaxLevel.Value}  " +
                        $"XP {progress.Xp}/{progress.XpForNextLevel}");
                    // TotalEquipped returns one bonus per attribute, indexed like progress.Spent:
                    // 0 vitality, 1 resistance, 2 spirit and 3 conditioning, matching the labels
                    // of the line below. Each spent value is shown with its item bonus in
                    // parentheses.
                    int[] items = ItemBonuses.TotalEquipped(player);
                    args.Context.AddString(
                        $"Vitalidade {progress.Spent[0]} (+{items[0]} itens)  " +
                        $"Resistencia {progress.Spent[1]} (+{items[1]})  " +
                        $"Espirito {progress.Spent[2]} (+{items[2]})  " +
                        $"Condicionamento {progress.Spent[3]} (+{items[3]})  " +
                        $"(livres: {progress.UnspentPoints})");
                    args.Context.AddString(
                        $"Vida {hp:0}  Stamina {stamina:0}  Eitr {eitr:0}  " +
                        $"Peso {player.GetMaxCarryWeight():0} kg");
                    // The satiety line appears only while the hunger option is on. StateOf maps
                    // the current satiety to a state, and its display name is printed after the
                    // value and the HungerSystem maximum.
                    if (ModConfig.HungerEnabled.Value)
                    {
                        HungerState hg = HungerSystem.StateOf(progress.Satiety);
                        args.Context.AddString(
                            $"Saciedade {progress.Satiety:0}/" +
                            $"{HungerSystem.Max:0} ({HungerSystem.DisplayName(hg)})");
                    }
                });

            // Respec returns the spent points to the free pool. Only a successful RespecAll
            // refreshes the stat panel. On failure the message from its out parameter is printed
            // unchanged.
            new Terminal.ConsoleCommand(
                "mmo_respec", "Redistribui todos os pontos gastos.", args =>
                {
                    Player player = Player.m_localPlayer;
                    PlayerProgress progress = PlayerProgress.Local;
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }

                    // Player is read before the null check on progress, but it is used only after
                    // RespecAll accepts it. The refresh comes after the respec so the panel shows
                    // the returned points.
                    if (progress.RespecAll(player, out string message))
                    {
                        MmoUI.RefreshStats(player);
                        args.Context.AddString(
                            $"Pontos redistribuidos. " +
                            $"{progress.UnspentPoints} disponiveis.");
                    }
                    else
                    {
                        args.Context.AddString(message);
                    }
                });

            // The XP amount is parsed as a long, so values beyond the int range are accepted here.
            // A missing or non-numeric argument prints the usage and grants nothing.
            new Terminal.ConsoleCommand(
                "mmo_addxp", "Concede XP. Uso: mmo_addxp <quantidade>", args =>
                {
                    Player player = Player.m_localPlayer;
                    PlayerProgress progress = PlayerProgress.Local;
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }
                    if (args.Length < 2 || !long.TryParse(args[1], out long amount))
                    {
                        args.Context.AddString("Uso: mmo_addxp <quantidade>");
                        return;
                    }
                    // AddXp takes the player as well and returns the number of levels gained,
                    // which the reply echoes. The UI refresh follows it so the derived stats match
                    // the new level.
                    int ups = progress.AddXp(amount, player);
                    MmoUI.RefreshStats(player);
                    args.Context.AddString(
                        $"+{amount} XP. Level {progress.Level} " +
                        $"(subiu {ups}).");
                }, isCheat: true);

            // Forces the level directly instead of granting XP.
            new Terminal.ConsoleCommand(
                "mmo_setlevel", "Define o level. Uso: mmo_setlevel <n>",
                args =>
                {
                    Player player = Player.m_localPlayer;
                    PlayerProgress progress = PlayerProgress.Local;
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }
                    if (args.Length < 2 || !int.TryParse(args[1], out int lvl))
                    {
                        args.Context.AddString("Uso: mmo_setlevel <n>");
                        return;
                    }
                    // The level is clamped to 1..MaxLevel. With a MaxLevel of 50, 'mmo_setlevel
                    // 80' stores 50 and 'mmo_setlevel 0' stores 1, and the reply shows the clamped
                    // value.
                    progress.Level = Mathf.Clamp(
                        lvl, 1, ModConfig.MaxLevel.Value);
                    // XP restarts at zero inside the new level. SaveTo then writes the progress
                    // back to the player before the stat refresh, so both the stored data and the
                    // panel show the forced level.
                    progress.Xp = 0;
                    progress.SaveTo(player);
                    MmoUI.RefreshStats(player);
                    args.Context.AddString(
                        $"Level definido para {progress.Level}. " +
                        $"{progress.UnspentPoints} pontos disponiveis.");
                }, isCheat: true);

            // Sets satiety directly, for testing the hunger states.
            new Terminal.ConsoleCommand(
                "mmo_satiety","Define a saciedade. Uso: mmo_satiety <0-100>",
                args =>
                {
                    Player player = Player.m_localPlayer;
                    PlayerProgress progress = PlayerProgress.Local;
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }
                    if (args.Length < 2
                        || !float.TryParse(args[1], out float value))
                    {
                        args.Context.AddString("Uso: mmo_satiety <0-100>");
                        return;
                    }
                    // The value is clamped to 0..HungerSystem.Max, so 'mmo_satiety -5' stores 0.
                    // The result is saved to the player, but this command does not refresh the
                    // stat panel as the level commands do.
                    progress.Satiety = Mathf.Clamp(
                        value, 0f, HungerSystem.Max);
                    progress.SaveTo(player);
                    args.Context.AddString(
                        $"Saciedade = {progress.Satiety:0}");
                }, isCheat: true);

            // Reset clears the progress in memory, SaveTo writes that cleared state to the player,
            // and the refresh updates the panel. The steps run in this order so the saved data and
            // the display both end up cleared.
            new Terminal.ConsoleCommand(
                "mmo_reset",
                "Zera completamente a progressao do personagem atual.",
                args =>
                {
                    Player player = Player.m_localPlayer;
                    PlayerProgress progress = PlayerProgress.Local;
                    if (progress == null)
                    {
                        args.Context.AddString("Nenhum personagem ativo.");
                        return;
                    }
                    progress.Reset();
                    progress.SaveTo(player);
                    MmoUI.RefreshStats(player);
                    args.Context.AddString("Progressao zerada.");
                }, isCheat: true);

            // Kill-all is never carried out here: it is sent as a text request, and the server
            // does the work and answers later.
            new Terminal.ConsoleCommand(
                "mmo_killall",
                "Mata tudo em volta de voce (so admin). Uso: mmo_killall [raio=30] " +
                "[tudo]. Sem 'tudo', criatura domesticada e poupada.",
                args =>
                {
                    // Only a network session is required, not a local player, because the whole
                    // action runs on the server.
                    if (ZNet.instance == null)
                    {
                        args.Context.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    // The radius is forwarded as the raw text typed and is not parsed here. It
                    // defaults to "30" when no second argument is given.
                    string radius = args.Length >= 2 ? args[1] : "30";
                    // 'tudo' is recognised by its first three letters in any case, so 'Tudo' also
                    // sets it. 'mmo_killall 50 tudo' sends 'killall 50 tudo' and a bare
                    // 'mmo_killall' sends 'killall 30'.
                    bool tudo = args.Length >= 3
                        && args[2].ToLowerInvariant().StartsWith("tud");
                    // Pedir only reports whether the request could be sent. The real result
                    // arrives later as a separate console message, which is why the reply only
                    // confirms the sending.
                    bool sent = ValheimMMO.Network.AdminRpc.Pedir(
                        "killall " + radius + (tudo ? " tudo" : ""));
                    args.Context.AddString(sent
                        ? "Pedido enviado ao servidor; a resposta vem abaixo em alguns segundos."
                        : "Nao consegui falar com o servidor.");
                });

            // Party invite or accept, by player name.
            new Terminal.ConsoleCommand(
                "party",
                "Convida um jogador para o grupo pelo nome (ou aceita o convite dele). " +
                "Uso: /party NomeDoJogador",
                args =>
                {
                    // All arguments after the command are joined with single spaces, so a name
                    // that contains spaces reaches ByName whole: 'party Ana Maria' passes 'Ana
                    // Maria'. With no name an empty string is passed, and ByName decides what to
                    // answer.
                    string reply = Social.Group.ByName(
                        args.Length >= 2
                            ? string.Join(" ",
                                args.Args, 1, args.Args.Length - 1)
                            : "");
                    // ByName may return nothing, and then the console stays silent.
                    if (!string.IsNullOrEmpty(reply))
                    {
                        args.Context.AddString(reply);
                    }
                });

            // Diagnostic count of the world's global keys, grouped by mod family.
            new Terminal.ConsoleCommand(
                "mmo_chaves",
                "Conta as chaves globais do mundo por familia. Cada chave que muda " +
                "faz a lista INTEIRA viajar para todo cliente; quanto maior, mais " +
                "caro cada abate de membro de cla, cada saque e cada fundacao.",
                args =>
                {
                    // From this command on, several handlers write through Context with ?., so a
                    // null terminal context skips the output instead of throwing.
                    if (ZoneSystem.instance == null)
                    {
                        args.Context?.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    Dictionary<string, int> familias
                        = new Dictionary<string, int>();
                    int total = 0;
                    int nossas = 0;
                    // Each non-empty global key adds one to the total. Only keys whose first word
                    // starts with 'mmo_' (ordinal, case-sensitive) are counted as the mod's own
                    // and grouped into families.
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                    {
                        if (string.IsNullOrEmpty(key)) continue;
                        total++;
                        // A key may carry a value after a space, and only the part before the
                        // first space names it. Grouping therefore ignores any value that follows.
                        string nome = key.Split(' ')[0];
                        if (!nome.StartsWith("mmo_", StringComparison.Ordinal)) continue;
                        nossas++;
                        // The family is the first two underscore-separated parts of the name.
                        // 'mmo_city_3' and 'mmo_city_5' both fall under 'mmo_city', while
                        // 'mmo_merchant_spawned' forms the 'mmo_merchant' family.
                        string[] partes = nome.Split('_');
                        string familia
                            = partes.Length >= 2 ? partes[0] + "_" + partes[1] : nome;
                        // This is a counter update: the first key of a family stores 1 and each
                        // further key adds 1 to the stored count.
                        familias[familia]
                            = familias.TryGetValue(familia, out int n) ? n + 1 : 1;
                    }
                    List<KeyValuePair<string, int>> ordenadas
                        = new List<KeyValuePair<string, int>>(familias);
                    // The families are sorted by count, largest first, so the heaviest ones head
                    // the list. List.Sort is not stable, so families with equal counts have no
                    // fixed order.
                    ordenadas.Sort((a, b) => b.Value.CompareTo(a.Value));
                    args.Context?.AddString(
                        $"{total} chave(s) globais, {nossas} do mod:");
                    foreach (KeyValuePair<string, int> par in ordenadas)
                    {
                        // The count is right-aligned in four characters so the family names line
                        // up in a column.
                        args.Context?.AddString($"  {par.Value,4}  {par.Key}");
                    }
                });

            // Runs the item guard over the backpack and every loaded chest, then prints the
            // totals.
            new Terminal.ConsoleCommand(
                "mmo_limpaitens",
                "Guarda de item: varre a mochila e TODOS os baus carregados, " +
                "removendo item de prefab de mod que a 1.0.0 nao tem mais e " +
                "limpando customData de mecanismo removido.",
                args =>
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        args.Context?.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    // The backpack goes first. Limpa returns the number of items removed and gives
                    // the number of cleaned entries through its out parameter. The last argument
                    // is a label for the inventory being scanned.
                    int removidos = Items.ItemGuard.Limpa(player.GetInventory(),
                        out int limpos, "mochila");
                    int baus = 0, removidosBau = 0, limposBau = 0;
                    // Only containers instantiated in the scene right now are found, so chests in
                    // unloaded zones are untouched. Null containers and those without a valid
                    // network view are skipped and not counted.
                    foreach (Container c in UnityEngine.Object
                        .FindObjectsByType<Container>(FindObjectsSortMode.None))
                    {
                        if (c == null || c.m_nview == null || !c.m_nview.IsValid()) continue;
                        // Ownership is claimed before a chest this client does not own is edited,
                        // because in Valheim only the owner of a network object writes its data.
                        // Each counted chest adds its removed and cleaned totals.
                        if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                        baus++;
                        removidosBau += Items.ItemGuard.Limpa(
                            c.GetInventory(), out int l, "bau");
                        limposBau += l;
                    }
                    args.Context?.AddString(
                        $"Mochila: {removidos} removido(s), {limpos} limpo(s). " +
                        $"Baus carregados: {baus}, {removidosBau} removido(s), " +
                        $"{limposBau} limpo(s).");
                }, isCheat: true);

            // Merges partial stacks in the backpack only.
            new Terminal.ConsoleCommand(
                "mmo_juntar",
                "Junta as pilhas parciais do mesmo item na mochila (a barra rapida " +
                "e os slots de equipamento ficam intactos).",
                args =>
                {
                    if (Player.m_localPlayer == null)
                    {
                        args.Context?.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    // Consolidar returns how many items were merged and reports through
                    // divergentes the pairs that could not be merged. The reply explains these
                    // pairs as a differing world-level seal, which the game will not stack.
                    int juntados = InventorySlots.StackFix.Consolidar(
                        Player.m_localPlayer.GetInventory(), out int divergentes);
                    args.Context?.AddString(
                        $"{juntados} item(ns) juntado(s)."
                        + (divergentes > 0
                            ? $" {divergentes} par(es) NAO juntam: selo de nivel de " +
                              $"mundo diferente (o jogo nao empilha esses)."
                            : ""));
                });

            // Each of these dump commands hands the terminal to a private helper, which writes
            // both its progress and its error messages to it.
            new Terminal.ConsoleCommand(
                "mmo_dumpequip",
                "Gera o mapeamento real de equipamento por criatura em um arquivo markdown.",
                args => DumpEquipmentMap(args.Context));

            new Terminal.ConsoleCommand(
                "mmo_dumpitems",
                "Lista todos os itens de jogador equipaveis (nome, tipo, armor, " +
                "dano) em um arquivo markdown.",
                args => DumpItems(args.Context));

            // Writes a table of every creature prefab to a markdown file.
            new Terminal.ConsoleCommand(
                "mmo_dumpcreatures",
                "Lista todas as criaturas (prefab, nome, faccao, vida, chefe, humanoide) " +
                "em BepInEx/config/ValheimMMO_creatures.md.",
                args =>
                {
                    if (ZNetScene.instance == null)
                    {
                        args.Context.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# Criaturas (prefabs com Character)");
                    sb.AppendLine();
                    sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}.");
                    sb.AppendLine();
                    sb.AppendLine("| Prefab | Nome | Faccao | Vida | Chefe | Humanoide | Tameable |");
                    sb.AppendLine("|---|---|---|---|---|---|---|");
                    List<string> linhas = new List<string>();
                    // Walks every prefab registered in the network scene. Only prefabs with a
                    // Character are listed, and those that also have a Player are skipped so the
                    // player body does not appear.
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        if (go == null) continue;
                        Character c = go.GetComponent<Character>();
                        if (c == null || go.GetComponent<Player>() != null) continue;
                        // m_name is a localisation token and is translated for display. A null
                        // name becomes an empty string before translation.
                        string name = Localization.instance.Localize(c.m_name ?? "");
                        linhas.Add(
                            $"| `{go.name}` | {name} | {c.m_faction} | {c.m_health:0} | " +
                            $"{(c.m_boss ? "sim" : "")} | " +
                            $"{(go.GetComponent<Humanoid>() != null ? "sim" : "")} | " +
                            $"{(go.GetComponent<Tameable>() != null ? "sim" : "")} |");
                    }
                    // Rows are collected first and then sorted ordinally. Each row starts with the
                    // prefab name, so the file is ordered by prefab no matter in what order the
                    // prefabs were registered.
                    linhas.Sort(StringComparer.Ordinal);
                    foreach (string l in linhas) sb.AppendLine(l);
                    string path = Path.Combine(Paths.ConfigPath, "ValheimMMO_creatures.md");
                    // A write error is caught and shown in the console, so a locked or unwritable
                    // file ends the command with a message instead of an exception.
                    try
                    {
                        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                        args.Context.AddString($"{linhas.Count} criaturas em {path}");
                    }
                    catch (Exception ex)
                    {
                        args.Context.AddString("Falha ao gravar: " + ex.Message);
                    }
                });

            // Writes the HUD health panel hierarchy as an indented outline, for layout diagnosis.
            new Terminal.ConsoleCommand(
                "mmo_dumphud",
                "Despeja a hierarquia do painel de vida do HUD (nomes, tipos, tamanhos) " +
                "para diagnostico.",
                args =>
                {
                    Hud hud = Hud.instance;
                    if (hud == null) { args.Context.AddString("HUD nao carregado."); return; }
                    // The dump starts at the health panel itself or, when the HUD has none, at the
                    // parent of the health bar root. The ?. makes a missing bar root give null,
                    // and the command then stops.
                    Transform root = hud.m_healthPanel != null
                        ? hud.m_healthPanel.transform : hud.m_healthBarRoot?.parent;
                    if (root == null) { args.Context.AddString("Painel de vida nao encontrado."); return; }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# Hierarquia de " + root.name);
                    sb.AppendLine();
                    sb.AppendLine("Marcadores: [healthBarRoot] [foodBarRoot] [foodBaseBar] [foodIcon] [foodText]");
                    sb.AppendLine();

                    // Local recursive function. It writes one line per transform, indented two
                    // spaces per depth level, then descends into each child in order, so the file
                    // is a depth-first outline of the panel.
                    void Dump(Transform t, int depth)
                    {
                        RectTransform r = t as RectTransform;
                        string tag = "";
                        // These checks mark the transforms the HUD holds references to, with the
                        // labels of the legend written above. One transform can receive several
                        // marks.
                        if (t == hud.m_healthBarRoot) tag += " [healthBarRoot]";
                        if (t == hud.m_foodBarRoot) tag += " [foodBarRoot]";
                        if (t == hud.m_foodBaseBar) tag += " [foodBaseBar]";
                        if (hud.m_foodIcon != null && t == hud.m_foodIcon.transform) tag += " [foodIcon]";
                        if (hud.m_foodText != null && t == hud.m_foodText.transform) tag += " [foodText]";
                        List<string> comps = new List<string>();
                        // Every component except Transform itself is listed by type name. A
                        // disabled Graphic gets '(off)' appended, so images or texts that are
                        // present but hidden stand out.
                        foreach (Component c in t.GetComponents<Component>())
                        {
                            if (c == null || c is Transform) continue;
                            string tn = c.GetType().Name;
                            if (c is Graphic gr) tn += gr.enabled ? "" : "(off)";
                            comps.Add(tn);
                        }
                        // Anchored position, size, anchors and pivot are printed only for
                        // RectTransforms. A plain Transform gets an empty string.
                        string rect = r != null ? string.Format(
                            "pos={0} size={1} anchors=({2},{3}) pivot={4}",
                            r.anchoredPosition, r.rect.size, r.anchorMin, r.anchorMax, r.pivot) : "";
                        // activeSelf reads the object's own flag only, so a child under an
                        // inactive parent is not marked '(inativo)' unless it is switched off
                        // itself.
                        sb.AppendLine(new string(' ', depth * 2) + "- " + t.name
                            + (t.gameObject.activeSelf ? "" : " (inativo)") + tag
                            + "  <" + string.Join(", ", comps) + ">  " + rect);
                        for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
                    }

                    Dump(root, 0);
                    string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_hud.md");
                    System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                    args.Context.AddString("Arquivo: " + path);
                });

            // Spawns a dungeon boss of the given tier in front of the player.
            new Terminal.ConsoleCommand(
                "mmo_spawndungeonboss",
                "Spawna um boss de dungeon na sua frente. Uso: mmo_spawndungeonboss <tier 1-6>",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Nenhum personagem ativo."); return; }
                    // The tier defaults to 1 when the argument is missing or not a number.
                    // TierById returns null for ids it does not know, and that is reported as an
                    // invalid tier.
                    int tid = args.Length > 1 && int.TryParse(args[1], out int t) ? t : 1;
                    var tier = Dungeons.DungeonBosses.TierById(tid);
                    if (tier == null) { args.Context.AddString("Tier invalido (1-6)."); return; }
                    // The spawn point is six metres along the player's facing, including its
                    // vertical part. Spawn reports its failure reason through why, and the reply
                    // prints it.
                    Vector3 at = p.transform.position + p.transform.forward * 6f;
                    if (Dungeons.DungeonBosses.Spawn(tier, at, out string why))
                        args.Context.AddString($"Boss '{tier.Title}' spawnado.");
                    else
                        args.Context.AddString($"Falha: {why}");
                }, isCheat: true);

            // Forces a world boss spawn for testing.
            new Terminal.ConsoleCommand(
                "mmo_worldboss",
                "Spawna um chefe mundial do bioma a 150-200 m de voce, com anuncio e pin para todos (teste).",
                args =>
                {
                    // Both a local player and the network scene are required. SpawnNow takes no
                    // arguments, and the reply is printed whatever it did.
                    if (Player.m_localPlayer == null || ZNetScene.instance == null)
                    {
                        args.Context.AddString("Entre em um mundo primeiro.");
                        return;
                    }
                    Dungeons.WorldBoss.SpawnNow();
                    args.Context.AddString("Chefe mundial invocado. Siga o pin no mapa.");
                }, isCheat: true);

            // Lists the random events for checking the boss events.
            new Terminal.ConsoleCommand(
                "mmo_dumpevents", "Lista os eventos do RandEventSystem (nome, musica forcada) para conferir os eventos de boss.", args =>
                {
                    RandEventSystem rr = RandEventSystem.instance;
                    if (rr == null) { args.Context.AddString("RandEventSystem nao carregado."); return; }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("| Evento | Musica | Ambiente | Duracao | Spawns |");
                    sb.AppendLine("|---|---|---|---|---|");
                    // One row per registered event. A null spawn list counts as zero spawns
                    // through the ?. and ?? pair, so an event with no spawn list still gets a row.
                    foreach (RandomEvent e in rr.m_events)
                        sb.AppendLine($"| `{e.m_name}` | {e.m_forceMusic} | {e.m_forceEnvironment} | {e.m_duration} | {e.m_spawn?.Count ?? 0} |");
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_events.md");
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                    args.Context.AddString($"{rr.m_events.Count} eventos. Arquivo: {path}");
                });

            // Lists the world's locations for checking the city anchor altars.
            new Terminal.ConsoleCommand(
                "mmo_dumplocations", "Lista as locations do mundo (nome, bioma) para conferir os altares usados como ancora das cidades.", args =>
                {
                    if (ZoneSystem.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("| Location | Bioma | Unica | Icone |");
                    sb.AppendLine("|---|---|---|---|");
                    // Null entries are skipped. The Icone column reads 'sim' when the location
                    // shows an icon either always or once placed.
                    foreach (ZoneSystem.ZoneLocation loc in ZoneSystem.instance.m_locations)
                    {
                        if (loc == null) continue;
                        sb.AppendLine(
                            $"| `{loc.m_prefabName}` | {loc.m_biome} | " +
                            $"{(loc.m_unique ? "sim" : "")} | " +
                            $"{((loc.m_iconAlways || loc.m_iconPlaced) ? "sim" : "")} |");
                    }
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_locations.md");
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                    args.Context.AddString($"{ZoneSystem.instance.m_locations.Count} locations. Arquivo: {path}");
                });

            // Writes the tier the catalogue assigns to each item, with the reason BiomeTiers
            // gives.
            new Terminal.ConsoleCommand(
                "mmo_dumptiers", "Lista o bioma (tier) atribuido a cada item do catalogo e por que.", args => {
                    if (ObjectDB.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // The catalogue cache is invalidated first, so List is rebuilt from current
                    // data instead of an earlier snapshot.
                    Merchant.MerchantItems.Invalidate();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("| Prefab | Tier | Bioma | Como |"); sb.AppendLine("|---|---|---|---|");
                    // Eight tally buckets, for tiers 0 to 7. The clamp puts any tier outside that
                    // range into the nearest end bucket: a tier of 9 is counted in bucket 7, while
                    // its own row still shows 9.
                    int[] cnt = new int[8];
                    foreach (Trader.TradeItem t in Merchant.MerchantItems.List)
                    {
                        string pf = t.m_prefab.gameObject.name;
                        int tr = Cities.BiomeTiers.TierOf(pf);
                        cnt[Mathf.Clamp(tr, 0, 7)]++;
                        sb.AppendLine($"| `{pf}` | {tr} | {Cities.BiomeTiers.Name(tr)} | {Cities.BiomeTiers.WhyOf(pf)} |");
                    }
                    // A summary follows the table, with one line per bucket giving its biome name
                    // and item count.
                    sb.AppendLine(); for (int i = 0; i < cnt.Length; i++) sb.AppendLine($"- Tier {i} ({Cities.BiomeTiers.Name(i)}): {cnt[i]} itens");
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_tiers.md");
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                    args.Context.AddString("Arquivo: " + path);
                });

            // Writes each merchant's catalogue, one section per tier, for comparing sale prices
            // with production costs.
            new Terminal.ConsoleCommand(
                "mmo_dumploja", "Lista o catalogo de CADA mercador (uma secao por tier) com preco, custo de producao e a origem de cada item.", args =>
                {
                    if (ObjectDB.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    Merchant.MerchantItems.Invalidate();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# Catalogo por mercador"); sb.AppendLine();
                    sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}.");
                    sb.AppendLine();
                    sb.AppendLine("Uma secao por mercador. `Producao` e o custo pela cadeia real do jogo (receita, fornalha, drop) e `Origem` diz de onde essa conta saiu -- e e por ela que o catalogo e filtrado: so `Recipe` (receita de mesa/forja), `Conversion` (fornalha, fogueira, fermentador) e `Override` (item do mod, preco a mao) sao vendidos. Coleta fica fora.");
                    sb.AppendLine();

                    int total = 0;
                    // Tiers 1 to 8 each get a section. A tier with no CityDef is still listed,
                    // with '?' as its city name.
                    for (int tier = 1; tier <= 8; tier++)
                    {
                        Cities.CityDef def = Cities.CitySystem.ByTier(tier);
                        List<Trader.TradeItem> lista = Merchant.MerchantItems.ListFor(tier);
                        // total adds the full list size, including any entry skipped below for
                        // missing item data, so the final count can be larger than the number of
                        // rows.
                        total += lista.Count;
                        sb.AppendLine($"## Tier {tier} -- {(def != null ? def.Name : "?")} ({Cities.BiomeTiers.Name(tier)}): {lista.Count} itens");
                        sb.AppendLine();
                        sb.AppendLine("| Prefab | Nome | Tipo | Lote | Preco/un | Preco do lote | Producao | Origem |");
                        sb.AppendLine("|---|---|---|---|---|---|---|---|");
                        foreach (Trader.TradeItem t in lista)
                        {
                            // Null-conditional chain: an entry missing its prefab, item data or
                            // shared data is skipped instead of breaking the whole dump.
                            var sh = t?.m_prefab?.m_itemData?.m_shared;
                            if (sh == null) continue;
                            string prefab = t.m_prefab.gameObject.name;
                            // The batch size counts as at least 1, so the unit price never divides
                            // by zero. The unit price uses integer division: a batch of 10 priced
                            // 25 shows 2 per unit.
                            int lote = Math.Max(1, t.m_stack);
                            string nome = Localization.instance != null
                                ? Localization.instance.Localize(sh.m_name) : sh.m_name;
                            // Next to the trader price, each row shows MerchantPricing's
                            // production cost and its source for that prefab, so the sale price
                            // and the computed cost can be compared.
                            sb.AppendLine($"| `{prefab}` | {nome} | {sh.m_itemType} | {lote} | {t.m_price / lote} | {t.m_price} | " +
                                $"{Merchant.MerchantPricing.PriceOf(prefab)} | " +
                                $"{Merchant.MerchantPricing.SourceOf(prefab)} |");
                        }
                        sb.AppendLine();
                    }

                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_loja.md");
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                    args.Context.AddString($"{total} item(ns) em 8 mercadores. Arquivo: {path}");
                });

            // Writes the merchant catalogue with the source of each price; the work is done in
            // DumpPrices.
            new Terminal.ConsoleCommand(
                "mmo_dumpprices",
                "Lista o catalogo do mercador com preco e origem de cada preco em um arquivo markdown.",
                args => DumpPrices(args.Context));

            // Places the merchant by hand for testing.
            new Terminal.ConsoleCommand(
                "mmo_spawnmerchant", "Spawna o mercador na sua frente (admin/teste).", args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Nenhum personagem ativo."); return; }
                    // The merchant is placed three metres ahead, and the player's own position is
                    // passed as the second argument. The global key is set only when Spawn
                    // succeeds, and mmo_resetmerchant removes it.
                    if (Merchant.MerchantSpawner.Spawn(p.transform.position + p.transform.forward * 3f, p.transform.position, out string w)) {
                        ZoneSystem.instance?.SetGlobalKey("mmo_merchant_spawned");
                        args.Context.AddString("Mercador spawnado.");
                    }
                    else args.Context.AddString("Falha: " + w);
                }, isCheat: true);

            new Terminal.ConsoleCommand(
                "mmo_resetmerchant", "Remove a marca de 'mercador ja spawnado' deste mundo, para ele ser recriado no spawn.", args =>
                {
                    if (ZoneSystem.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // Removing the key and invalidating the catalogue cache lets the merchant be
                    // created again, and the reply says this happens at the starting stones.
                    ZoneSystem.instance.RemoveGlobalKey("mmo_merchant_spawned");
                    Merchant.MerchantItems.Invalidate();
                    args.Context.AddString("Marca removida. Va ate as pedras iniciais para ele reaparecer.");
                }, isCheat: true);

            // World cleanup. On the server it runs directly, and on any other peer it is sent to
            // the host as a request.
            new Terminal.ConsoleCommand(
                "mmo_limpar", "Remove o que versoes antigas do mod deixaram no mundo (cidades, guardas, bots, acampamentos, restos de raid). Sem argumento: so conta. 'aplicar': remove. 'aplicar leilao': remove tambem os baus de leiloes. 'tudo aplicar': WIPE -- apaga tudo do mod neste mundo, inclusive leiloes e chaves globais. 'chaves' / 'chaves aplicar': o mesmo para as chaves globais. A vila do spawn e a oficina ficam protegidas.", args =>
                {
                    if (ZoneSystem.instance == null || ZNet.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // A peer that is not the server cannot clean the world itself. It rebuilds the
                    // request text from its arguments, sends it, and returns.
                    if (!ZNet.instance.IsServer())
                    {
                        // Cliente dedicado/remoto: o host executa o mesmo comando.
                        string pedido = "limpar";
                        // Arguments map to the request like this: 'tudo X' becomes 'limpartudo x',
                        // 'chaves X' becomes 'chaves x', anything else becomes 'limpar mode x'.
                        // Missing parts leave trailing spaces, which Trim removes. 'mmo_limpar
                        // aplicar leilao' sends 'limpar aplicar leilao', and no arguments send
                        // just 'limpar'.
                        if (args.Length >= 2)
                        {
                            string modo = args[1].ToLowerInvariant();
                            if (modo == "tudo") pedido = "limpartudo "
                                + (args.Length >= 3 ? args[2].ToLowerInvariant() : "");
                            else if (modo == "chaves") pedido = "chaves "
                                + (args.Length >= 3 ? args[2].ToLowerInvariant() : "");
                            else pedido = "limpar " + modo + " "
                                + (args.Length >= 3 ? args[2].ToLowerInvariant() : "");
                        }
                        bool env = ValheimMMO.Network.AdminRpc.Pedir(pedido.Trim());
                        args.Context.AddString(env
                            ? "Pedido enviado ao servidor; a resposta vem abaixo em alguns segundos."
                            : "Nao consegui falar com o servidor.");
                        return;
                    }

                    // On the server the mode is the first argument in lower case, or empty when
                    // none was given, which means count only.
                    string modoLocal = args.Length >= 2 ? args[1].ToLowerInvariant() : "";
                    // Keys-only mode. LimpaChaves lists what it finds and removes the keys only
                    // when the second argument starts with 'aplic'.
                    if (modoLocal == "chaves")
                    {
                        foreach (string l in Cities.WorldCleanup.LimpaChaves(
                            args.Length >= 3
                            && args[2].ToLowerInvariant().StartsWith("aplic")))
                            args.Context.AddString(l);
                        return;
                    }

                    // The full wipe takes two steps. Without 'aplicar' the object scan and the key
                    // scan run with false as their first argument and only list what would go.
                    // With it the same calls run with true.
                    if (modoLocal == "tudo")
                    {
                        if (!(args.Length >= 3
                            && args[2].ToLowerInvariant().StartsWith("aplic")))
                        {
                            // Passo um: mostra o que o wipe apagaria e chaves.
                            args.Context.AddString(
                                "WIPE COMPLETO -- isto apaga TUDO do mod neste mundo, inclusive todas as");
                            args.Context.AddString("chaves globais.");
                            foreach (string l in Cities.WorldCleanup.Varre(
                                false, true, true))
                                args.Context.AddString(l);
                            foreach (string l in Cities.WorldCleanup.LimpaChaves(
                                false, true))
                                args.Context.AddString(l);
                            args.Context.AddString(
                                "Rode 'mmo_limpar tudo aplicar' para executar.");
                            return;
                        }
                        // The applied wipe removes world objects first and global keys second, and
                        // each call prints its own report lines.
                        foreach (string l in Cities.WorldCleanup.Varre(true, true, true))
                            args.Context.AddString(l);
                        foreach (string l in Cities.WorldCleanup.LimpaChaves(true, true))
                            args.Context.AddString(l);
                        args.Context.AddString(
                            "Wipe concluido. A vila do spawn se reconstroi pelo molde em alguns " +
                            "segundos; para as cidades, use 'mmo_city fundar <tier>'.");
                        return;
                    }

                    // Default path: a first argument starting with 'aplic' turns the count into
                    // removal, and a second starting with 'leil' also takes the auction chests.
                    // With no argument nothing is removed.
                    bool aplicar = modoLocal.StartsWith("aplic");
                    bool leilao = args.Length >= 3 && args[2].ToLowerInvariant().StartsWith("leil");

                    foreach (string l in Cities.WorldCleanup.Varre(aplicar, leilao))
                        args.Context.AddString(l);
                });

            // Manages the two building molds: viewing, saving, deleting and applying them.
            new Terminal.ConsoleCommand(
                "mmo_molde",
                "Dois moldes: 'spawn' (a vila das pedras iniciais) e 'cidade' (o traçado que toda cidade " +
                "de bioma usa). " +
                "'salvar <spawn|cidade> [raio]': copia o que esta construido em volta de voce. " +
                "'aplicar spawn': constroi a vila nas pedras iniciais. 'aplicar cidade <tier>': constroi naquela cidade. " +
                "'cidade ir': leva ao atelie e aplaina o terreno. " +
                "'apagar <nome>': joga o molde fora. 'ver': lista os moldes salvos.",
                args =>
                {
                    if (ZoneSystem.instance == null || ZNetScene.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Nenhum personagem ativo."); return; }
                    // Without a subcommand the command lists the saved molds.
                    string sub = args.Length >= 2
                        ? args[1].ToLowerInvariant() : "ver";

                    // Mexer nos moldes so cabe a admin ou ao host.
                    if ((sub == "aplicar" || sub == "apagar" || sub == "limpar"
                            || sub == "salvar")
                        && ZNet.instance != null
                        && !ZNet.instance.LocalPlayerIsAdminOrHost())
                    {
                        args.Context.AddString(
                            "So administrador do servidor pode mexer nos moldes.");
                        return;
                    }

                    // Leva o jogador ao atelie da cidade.
                    if ((sub == "cidade" && args.Length >= 3
                         && args[2].ToLowerInvariant() == "ir")
                        || (sub == "ir" && args.Length >= 3
                            && args[2].ToLowerInvariant() == "cidade"))
                    {
                        foreach (string l in Cities.SpawnVillage.AtelieDaCidade(true))
                            args.Context.AddString(l);
                        return;
                    }

                    // 'limpar' is an alias of 'apagar'. Apagar returns false when no mold with
                    // that name was saved, and the reply says so.
                    if (sub == "apagar" || sub == "limpar")
                    {
                        string nome = args.Length >= 3
                            ? args[2].ToLowerInvariant() : "";
                        if (nome.Length == 0)
                        {
                            args.Context.AddString("Uso: mmo_molde apagar <spawn|cidade>");
                            return;
                        }
                        args.Context.AddString(Cities.CityMold.Apagar(nome)
                            ? "Molde '" + nome + "' apagado. Mundo novo nao constroi mais nada "
                              + "ate voce salvar outro."
                            : "Nao havia molde '" + nome + "' salvo.");
                        return;
                    }

                    // 'listar' is an alias of 'ver'. Listar returns one line per saved mold.
                    if (sub == "ver" || sub == "listar")
                    {
                        args.Context.AddString("Moldes salvos:");
                        foreach (string l in Cities.CityMold.Listar())
                            args.Context.AddString(l);
                        return;
                    }

                    if (sub == "salvar")
                    {
                        string nome = args.Length >= 3
                            ? args[2].ToLowerInvariant() : "";
                        // Only the spawn and city molds can be saved; any other name prints the
                        // usage.
                        if (nome != "spawn" && nome != "cidade")
                        {
                            args.Context.AddString(
                                "Uso: mmo_molde salvar <spawn|cidade> [raio]");
                            return;
                        }
                        // The capture radius defaults to 40 m and is clamped to 5..200. 'salvar
                        // cidade 500' captures 200 m, and a radius that does not parse keeps 40.
                        float raio = 40f;
                        if (args.Length >= 4
                            && float.TryParse(args[3], out float r))
                            raio = Mathf.Clamp(r, 5f, 200f);
                        // The out value of Salvar is discarded; only its returned lines are
                        // printed as the report.
                        foreach (string l in Cities.CityMold.Salvar(nome, raio,
                                     out _))
                            args.Context.AddString(l);
                        if (nome == "cidade")
                            args.Context.AddString(
                                "As cidades de bioma passam a nascer com este traçado.");
                        return;
                    }

                    if (sub == "aplicar")
                    {
                        string nome = args.Length >= 3
                            ? args[2].ToLowerInvariant() : "";

                        if (nome == "spawn")
                        {
                            // A vila do spawn se ancora nas pedras iniciais.
                            if (!ZoneSystem.instance.GetLocationIcon(
                                    "StartTemple", out Vector3 ast))
                            {
                                args.Context.AddString(
                                    "Nao achei as pedras iniciais neste mundo.");
                                return;
                            }
                            if (Vector3.Distance(p.transform.position, ast) > 120f)
                            {
                                args.Context.AddString(
                                    "Voce precisa estar nas pedras iniciais "
                                    + "(a zona tem de estar carregada).");
                                return;
                            }
                            // The anchor height is replaced by the terrain height when
                            // HeightTerreno finds it. Otherwise the icon's own height is kept.
                            ast.y = Cities.Ground.HeightTerreno(ast, out float stH)
                                ? stH : ast.y;
                            // Aplicar returns how many objects it placed and sets precisa when it
                            // refuses. A non-null precisa is printed instead of the count.
                            int n = Cities.CityMold.Aplicar("spawn", null, ast,
                                Quaternion.identity, out string precisa);
                            args.Context.AddString(precisa != null
                                ? "Nao apliquei: " + precisa
                                : $"Vila do spawn construida: {n} objeto(s).");
                            return;
                        }

                        if (nome == "cidade")
                        {
                            // The tier must parse and lie between 2 and the number of city
                            // definitions. Tier 1 is the spawn village, which the branch above
                            // handles.
                            if (args.Length < 4
                                || !int.TryParse(args[3], out int tier)
                                || tier < 2
                                || tier > Cities.CitySystem.Defs.Length)
                            {
                                args.Context.AddString(
                                    "Uso: mmo_molde aplicar cidade <tier 2-8>");
                                return;
                            }
                            Cities.CityDef def = Cities.CitySystem.ByTier(tier);
                            // The city must already be founded, and the player must be within 120
                            // m of its centre, or the command points to 'mmo_city ir'.
                            if (!Cities.CitySystem.FoundedPos(tier, out Vector3 q))
                            {
                                args.Context.AddString(
                                    $"[{tier}] {def.Name} ainda nao foi fundada. "
                                    + $"Use 'mmo_city ir {tier}'.");
                                return;
                            }
                            if (Vector3.Distance(p.transform.position, q) > 120f)
                            {
                                args.Context.AddString(
                                    $"Voce precisa estar perto de [{tier}] "
                                    + $"{def.Name}. Use 'mmo_city ir {tier}'.");
                                return;
                            }
                            // Cidade de bioma: sai a construcao antiga primeiro.
                            int antes = Cities.CitySystem.Demole(tier, q, 150f);
                            int n = Cities.CityMold.Aplicar("cidade", def, q,
                                Quaternion.identity, out string precisa);
                            args.Context.AddString(precisa != null
                                ? "Nao apliquei: " + precisa
                                : $"[{tier}] {def.Name}: {antes} objeto(s) "
                                  + $"antigo(s) fora, {n} do molde colocado(s).");
                            return;
                        }

                        args.Context.AddString(
                            "Uso: mmo_molde aplicar spawn | mmo_molde aplicar cidade <tier>");
                        return;
                    }

                    args.Context.AddString(
                        "Uso: mmo_molde salvar <spawn|cidade> [raio] "
                        + "| aplicar spawn | aplicar cidade <tier> | ver");
                });

            // City administration. Some subcommands are always sent to the server, some are
            // host-only, and ir and conferir also work on a client.
            new Terminal.ConsoleCommand(
                "mmo_city",
                "Sem argumento: estado das cidades. " +
                "'ir <tier>': vai para a cidade (ou ao altar dela). Com tier (2-8): funda agora ao lado do altar. " +
                "'conferir': estado de cada cidade (sala, moradores, guardas, portais). " +
                "'fundar <tier>': funda aquela cidade agora. 'refundar [tier]': desliga a(s) cidade(s) antiga(s). " +
                "'portais criar [aplicar]': recria os portais de cidade que faltam no spawn. " +
                "'portais remover <tier>': tira UM portal. 'portais [aplicar]': troca os portais que voce construiu " +
                "no spawn pelos portais de cidade do tier que o nome indica. " +
                "'moradores [aplicar]': coloca os tres NPCs nos lugares marcados por placa. " +
                "'refazer': limpa o que o mod deixou no tier 1. 'demolish <tier>': apaga e libera o tier. " +
                "'portal_spawn mover <tier>': move o portal do spawn daquele tier para onde voce esta. " +
                "'restaurar <tier>': perto da entrada de um chefe (6 = Rainha, 8 = Norte), tira a cidade de dentro da " +
                "masmorra dele e refaz a masmorra.",
                args =>
                {
                    if (ZoneSystem.instance == null || ZNet.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }

                    // Mover portal depende do host: a posicao do portal vive na
                    // lista de locations do servidor. Cliente so pede.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "portal_spawn")
                    {
                        // Everything after the subcommand is forwarded. Math.Max keeps the count
                        // at zero when nothing follows, so string.Join gets a valid range.
                        string resto = string.Join(" ",
                            args.Args, 2, Math.Max(0, args.Args.Length - 2));
                        bool env = ValheimMMO.Network.AdminRpc.Pedir(
                            ("portal_spawn " + resto).Trim());
                        args.Context.AddString(env
                            ? "Pedido enviado ao servidor; o portal nasce onde voce esta."
                            : "Nao consegui falar com o servidor.");
                        return;
                    }

                    // 'restaurar' tambem roda no servidor; cliente so pede.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "restaurar")
                    {
                        string t = args.Length >= 3 ? args[2] : "";
                        bool env = ValheimMMO.Network.AdminRpc.Pedir(("restaurar " + t).Trim());
                        args.Context.AddString(env
                            ? "Pedido enviado ao servidor; fique perto da entrada do chefe ate a resposta."
                            : "Nao consegui falar com o servidor.");
                        return;
                    }

                    // O resto mexe na lista de locations do mundo, que so o
                    // host tem. No servidor dedicado, pedimos a ele.
                    if (!ZNet.instance.IsServer())
                    {
                        if (args.Length >= 2 && args[1].ToLowerInvariant() == "refundar")
                        {
                            string t = args.Length >= 3 ? args[2] : "";
                            bool env = ValheimMMO.Network.AdminRpc.Pedir(
                                ("refundar " + t).Trim());
                            args.Context.AddString(env
                                ? "Pedido enviado ao servidor; a resposta vem abaixo em alguns segundos."
                                : "Nao consegui falar com o servidor.");
                            return;
                        }
                        string sub = args.Length >= 2
                            ? args[1].ToLowerInvariant() : "";
                        if (sub != "ir" && sub != "conferir")
                        {
                            args.Context.AddString(
                                "So funciona no host/servidor (a lista de locations vive la). " +
                                "No servidor dedicado: 'refundar [tier]', 'ir <tier>' e 'conferir'.");
                            return;
                        }
                    }

                    // o is the reference point for the distance checks below. With no local player
                    // it falls back to the world origin.
                    Vector3 o = Player.m_localPlayer != null
                        ? Player.m_localPlayer.transform.position : Vector3.zero;
                    // demolish scans every loaded network view within 120 m of o. City pieces,
                    // city portals and test pieces are removed whatever their tier, while
                    // residents and guards are removed only when their tier matches. The tier's
                    // founded mark is cleared afterwards.
                    if (args.Length >= 3 && args[1].ToLowerInvariant() == "demolish"
                        && int.TryParse(args[2], out int dt))
                    {
                        int n = 0;
                        foreach (ZNetView v in UnityEngine.Object
                            .FindObjectsByType<ZNetView>(
                                FindObjectsSortMode.None))
                        {
                            if (!v.IsValid()) continue;
                            ZDO z = v.GetZDO();
                            bool dele = z.GetBool("mmo_city_piece", false)
                                || z.GetBool("mmo_city_portal", false)
                                || z.GetInt("mmo_city", 0) == dt
                                || z.GetInt("mmo_guard", 0) == dt
                                || z.GetBool("mmo_city_test", false);
                            if (!dele
                                || Vector3.Distance(v.transform.position, o)
                                   > 120f) continue;
                            // Ownership is claimed before ZNetScene.Destroy, so the removal is
                            // made by the object's owner.
                            v.ClaimOwnership();
                            ZNetScene.instance.Destroy(v.gameObject);
                            n++;
                        }
                        Cities.CitySystem.ResetFounded(dt);
                        args.Context.AddString(
                            $"{n} objetos removidos; tier {dt} liberado. Ela renasce (no anel novo) quando alguem chegar perto do altar.");
                        return;
                    }

                    // conferir prints three lines per city definition: centre, room and
                    // inhabitants, then portals.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "conferir")
                    {
                        foreach (Cities.CityDef def in Cities.CitySystem.Defs)
                        {
                            if (!Cities.CitySystem.FoundedPos(def.Tier,
                                    out Vector3 cf))
                            {
                                args.Context.AddString(
                                    $"[{def.Tier}] {def.Name}: NAO FUNDADA");
                                continue;
                            }
                            // SalaEm reports whether a room instance is found at the city centre.
                            // It is false when that area is not loaded here.
                            bool sala = Cities.CityInterior.SalaEm(cf, out Room sr);
                            int mor = 0, gua = 0, pec = 0;
                            // Within 40 m of the centre each network object is counted once, in
                            // this order: a resident when mmo_city equals the tier, else a guard
                            // when mmo_guard does, else a generic city piece.
                            foreach (ZNetView v in UnityEngine.Object
                                .FindObjectsByType<ZNetView>(
                                    FindObjectsSortMode.None))
                            {
                                if (v == null || !v.IsValid()
                                    || Vector3.Distance(
                                        v.transform.position, cf) > 40f) continue;
                                ZDO z = v.GetZDO();
                                if (z.GetInt("mmo_city", 0) == def.Tier) mor++;
                                else if (z.GetInt("mmo_guard", 0) == def.Tier) gua++;
                                else if (z.GetBool("mmo_city_piece", false)) pec++;
                            }
                            // Portais da cidade e do altar: os colados a cidade
                            // contam como "dentro", os outros pela origem.
                            int pSpawn = 0, pAltar = 0, pPerto = 0;
                            // Portals are told apart by tag, mmo_city_<tier> or mmo_boss_<tier>.
                            // Any of them within 40 m of the centre counts as inside; a farther
                            // city-tagged one counts as at the spawn, and a farther boss-tagged
                            // one as at the altar.
                            foreach (TeleportWorld w
                                     in UnityEngine.Object
                                         .FindObjectsByType<TeleportWorld>(
                                             FindObjectsSortMode.None))
                            {
                                ZNetView nv = w != null
                                    ? w.GetComponent<ZNetView>() : null;
                                if (nv == null || !nv.IsValid()) continue;
                                string tag = nv.GetZDO().GetString(ZDOVars.s_tag, "");
                                bool perto = Vector3.Distance(
                                    w.transform.position, cf) <= 40f;
                                if (tag == $"mmo_city_{def.Tier}")
                                {
                                    if (perto) pPerto++;
                                    else pSpawn++;
                                }
                                else if (tag == $"mmo_boss_{def.Tier}")
                                {
                                    if (perto) pPerto++;
                                    else pAltar++;
                                }
                            }
                            // EhOficina decides whether the centre is labelled as in the room or
                            // in the open world.
                            args.Context.AddString(
                                $"[{def.Tier}] {def.Name}: centro "
                                + $"{cf:F0} " +
                                (Cities.CityInterior.EhOficina(cf) ? "(sala)" : "(mundo)"));
                            args.Context.AddString(
                                "      sala instanciada: " +
                                (sala ? sr.gameObject.name : "NAO (zona longe?)")
                                + $" | {mor} morador(es), {gua} guarda(s), "
                                  + $"{pec} peca(s)");
                            args.Context.AddString(
                                $"      portais: {pPerto} dentro, {pSpawn} no "
                                + $"spawn, {pAltar} no altar");
                        }
                        return;
                    }

                    // fundar founds a city next to its altar, provided it is not founded yet.
                    if (args.Length >= 3 && args[1].ToLowerInvariant() == "fundar"
                        && int.TryParse(args[2], out int tier))
                    {
                        Player player = Player.m_localPlayer;
                        if (player == null) { args.Context.AddString("Nenhum personagem ativo."); return; }
                        Cities.CityDef def = Cities.CitySystem.ByTier(tier);
                        // Tier 1 and tiers with no definition are rejected.
                        if (def == null || tier < 2)
                        { args.Context.AddString("Uso: mmo_city fundar <tier 2-8>"); return; }
                        if (Cities.CitySystem.FoundedPos(tier, out Vector3 ja))
                        {
                            args.Context.AddString($"[{tier}] {def.Name} ja esta fundada em {ja:F0}. " +
                                $"Use 'mmo_city refundar {tier}' para refazer.");
                            return;
                        }
                        // Fundar e sempre AO LADO do altar, que serve de ancora.
                        Vector3? anchor = Cities.CitySystem.AnchorPositionFor(tier,
                            player.transform.position, out string lugar);
                        // AnchorPositionFor puts the altar name in lugar even when it returns
                        // null, so the failure message can name the altar that is missing.
                        if (anchor == null)
                        { args.Context.AddString($"Altar '{lugar}' do tier {tier} nao existe neste mundo."); return; }
                        float dist = Vector3.Distance(player.transform.position, anchor.Value);
                        // Beyond 90 m the command only teleports the player two metres above the
                        // altar and stops, because founding needs the terrain there loaded. A
                        // second run, or the automatic founding, finishes the job.
                        if (dist > 90f)
                        {
                            player.TeleportTo(anchor.Value + new Vector3(0, 2, 0),
                                Quaternion.identity, distantTeleport: true);
                            args.Context.AddString($"Indo ao altar '{lugar}' ({dist:0} m). Espere o terreno carregar e " +
                                $"rode 'mmo_city fundar {tier}' de novo -- ou espere: ela nasce sozinha em poucos segundos.");
                            return;
                        }
                        if (Cities.CitySystem.Found(def, anchor.Value, player, out string ok))
                            args.Context.AddString($"[{tier}] {def.Name} fundada pelo molde.");
                        else args.Context.AddString("Nao fundou: " + ok);
                        return;
                    }
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "refundar")
                    {
                        // so is 0 when the argument is missing or not a number, and that means
                        // every tier; otherwise only the given tier is handled.
                        int so = args.Length >= 3 && int.TryParse(args[2], out int x) ? x : 0;
                        int zip = 0, objetos = 0;
                        foreach (Cities.CityDef d in Cities.CitySystem.Defs)
                        {
                            if (d.Tier == 1) continue;          // o spawn o servidor mantem
                            if (so > 0 && d.Tier != so) continue;
                            bool tem = Cities.CitySystem.FoundedPos(d.Tier,
                                out Vector3 antigo);
                            // RemoveCidade receives the old centre and whether the city was ever
                            // founded, and returns the number of objects removed. The founded mark
                            // is then reset so the city can be founded again from the mold.
                            int n = Cities.WorldCleanup.RemoveCidade(d.Tier, antigo, tem, true);
                            Cities.CitySystem.ResetFounded(d.Tier);
                            objetos += n; zip++;
                            args.Context.AddString($"  [{d.Tier}] {d.Name}: {n} objeto(s) removido(s)"
                                + (tem ? $" (centro em {antigo:F0})" : " (nunca foi fundada)"));
                        }
                        args.Context.AddString($"{zip} cidade(s) desligada(s), {objetos} objeto(s) removido(s). "
                            + "Cada uma renasce PELO MOLDE quando voce chegar perto do altar dela: 'mmo_city ir <tier>'.");
                        return;
                    }

                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "portais")
                    {
                        // Subcommand words are matched by prefix: 'cri' creates, 'remov' removes,
                        // and 'aplic' turns a preview into action.
                        if (args.Length >= 3
                            && args[2].ToLowerInvariant().StartsWith("cri"))
                        {
                            // Cria so o que falta.
                            bool apli = args.Length >= 4
                                && args[3].ToLowerInvariant().StartsWith("aplic");
                            foreach (string l
                                in Cities.SpawnVillage.CriaPortaisQueFaltam(apli))
                                args.Context.AddString(l);
                            return;
                        }
                        // Removing needs a numeric tier. A 'remov' without a valid number falls to
                        // the usage message just below.
                        if (args.Length >= 4
                            && args[2].ToLowerInvariant().StartsWith("remov")
                            && int.TryParse(args[3], out int rtier))
                        {
                            int n = Cities.WorldCleanup.RemovePortalDoSpawn(rtier);
                            args.Context.AddString(n > 0
                                ? $"{n} portal(is) do tier {rtier} removido(s) do spawn."
                                : $"Nenhum portal do tier {rtier} no spawn.");
                            return;
                        }
                        if (args.Length >= 3
                            && args[2].ToLowerInvariant().StartsWith("remov"))
                        {
                            args.Context.AddString(
                                "Uso: mmo_city portais remover <tier>");
                            return;
                        }
                        // Any other portais form swaps the spawn portals the player built. The
                        // swap is applied only when the next argument starts with 'aplic';
                        // otherwise it is only listed.
                        foreach (string l in Cities.SpawnVillage
                            .TrocaPortais(args.Length >= 3
                                && args[2].ToLowerInvariant().StartsWith("aplic")))
                            args.Context.AddString(l);
                        return;
                    }

                    // Coloca os moradores nos lugares marcados por placa.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "moradores")
                    {
                        // ColocaMoradores only lists unless the argument starts with 'aplic'.
                        foreach (string l in Cities.SpawnVillage.ColocaMoradores(
                            args.Length >= 3
                            && args[2].ToLowerInvariant().StartsWith("aplic")))
                            args.Context.AddString(l);
                        return;
                    }

                    // Limpa o que o mod colocou no tier 1.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "refazer")
                    {
                        // RemoveTudoDoTier returns the count of mod objects removed from tier 1,
                        // and the founded mark of tier 1 is then cleared.
                        int n = Cities.CitySystem.RemoveTudoDoTier(1);
                        Cities.CitySystem.ResetFounded(1);
                        args.Context.AddString($"Tier 1 limpo: {n} objeto(s) do mod removido(s). "
                            + "O ponto de renascimento nao tem mais nada colocado pelo mod.");
                        return;
                    }

                    // Sem argumento de tier: comeca pela cidade fundada mais
                    // perto e segue pelos outros tiers em ordem.
                    if (args.Length >= 2 && args[1].ToLowerInvariant() == "ir")
                    {
                        Player p = Player.m_localPlayer;
                        if (p == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                        // ft is 0 when no tier is given, and that selects the nearest-first
                        // rotation built below.
                        int ft = args.Length >= 3 && int.TryParse(args[2], out int gt) ? gt : 0;
                        var tiers = new List<int>();
                        if (ft > 0) tiers.Add(ft);
                        else
                        {
                            // Finds the founded city closest to o. pl stays 0 when no city is
                            // founded.
                            int pl = 0; float bd = float.MaxValue;
                            foreach (var df in Cities.CitySystem.Defs)
                                if (Cities.CitySystem.FoundedPos(df.Tier, out Vector3 q))
                                {
                                    float d = Vector3.Distance(o, q);
                                    if (d < bd) { bd = d; pl = df.Tier; }
                                }
                            // Builds a rotation of every tier starting at pl. With eight
                            // definitions and pl = 3 the order is 3,4,5,6,7,8,1,2. With pl = 0,
                            // Math.Max makes it start at 1: (1-2+1)%8+1 = 1.
                            for (int k = 1; k <= Cities.CitySystem.Defs.Length; k++)
                                tiers.Add((Math.Max(pl, 1) - 2 + k) % Cities.CitySystem.Defs.Length + 1);
                        }

                        // The first tier in the list that is founded, or at least has an altar, is
                        // the destination. The loop returns after the first teleport, so at most
                        // one teleport happens.
                        foreach (int t in tiers)
                        {
                            var d = Cities.CitySystem.ByTier(t);
                            if (d == null) continue;
                            // Cidade ja fundada: vai ate ela; centro no alto
                            // significa cidade dentro da sala.
                            if (Cities.CitySystem.FoundedPos(t, out Vector3 c))
                            {
                                // A centre higher than 2000 m is taken as a city inside the room,
                                // and the player arrives 2 m above the centre. An open-world city
                                // is approached from 10 m on its -z side, facing +z toward the
                                // centre.
                                bool dentro = c.y > 2000f;
                                Vector3 alvo = dentro
                                    ? c + new Vector3(0, 2, 0)
                                    : c + new Vector3(0, 2, -10);
                                p.TeleportTo(alvo, Quaternion.LookRotation(Vector3.forward),
                                    distantTeleport: true);
                                args.Context.AddString(
                                    $"[{t}] {d.Name}: indo ate la (cidade fundada" +
                                    (dentro ? ", dentro da sala)." : ")."));
                                return;
                            }
                            // For a city not yet founded the player goes above its altar, so the
                            // automatic founding can run with the player nearby.
                            var anch = Cities.CitySystem.AnchorPositionFor(t, o, out string lugar);
                            if (anch != null)
                            {
                                p.TeleportTo(anch.Value + new Vector3(0, 2, 0),
                                    Quaternion.identity, distantTeleport: true);
                                args.Context.AddString($"[{t}] {d.Name}: ainda nao fundada. Indo ao altar '{lugar}'; " +
                                    "ela nasce sozinha em alguns segundos com voce por perto.");
                                return;
                            }
                        }

                        // No cliente, pergunta ao servidor onde fica o altar.
                        if (ft > 0 && ZNet.instance != null && !ZNet.instance.IsServer()
                            && ValheimMMO.Network.AdminRpc.Pedir("ir " + ft))
                        {
                            args.Context.AddString("Perguntando ao servidor onde fica o altar "
                                + "do tier " + ft + "...");
                            return;
                        }
                        args.Context.AddString(
                            "Nenhuma cidade fundada e nenhum altar encontrado neste mundo.");
                        return;
                    }
                    // A bare number forces founding at that tier's altar. The player must be
                    // within 60 m of it. The founded mark is reset and Found runs at once, even
                    // for a city that was already founded.
                    if (args.Length >= 2 && int.TryParse(args[1], out int t2))
                    {
                        var def = Cities.CitySystem.ByTier(t2);
                        if (def == null) { args.Context.AddString("Tier invalido (1-7)."); return; }
                        Vector3? anchor = Cities.CitySystem.AnchorPositionFor(t2, o, out string lugar);
                        if (anchor == null) { args.Context.AddString("Altar '" + lugar + "' nao existe neste mundo."); return; }
                        float dist = Vector3.Distance(o, anchor.Value);
                        if (dist > 60f) { args.Context.AddString($"Voce esta a {dist:0} m do altar '{lugar}'. O terreno so existe carregado a ate ~60 m; chegue mais perto (ou espere: ela nasce sozinha)."); return; }
                        Cities.CitySystem.ResetFounded(t2);
                        bool ok2 = Cities.CitySystem.Found(def, anchor.Value, Player.m_localPlayer, out string why2);
                        args.Context.AddString(ok2 ? $"{def.Name} fundada em {anchor.Value} (altar a {dist:0} m de voce)." : "Falha ao fundar " + def.Name + ": " + why2);
                        return;
                    }
                    // With no subcommand there is one status line per definition, with its altar
                    // distance and founded state.
                    foreach (var def in Cities.CitySystem.Defs)
                    {
                        Vector3? anchor = Cities.CitySystem.AnchorPositionFor(def.Tier, o, out string lugar);
                        string dist = anchor == null ? "altar NAO encontrado" : $"altar a {Vector3.Distance(o, anchor.Value):0} m";
                        args.Context.AddString($"[{def.Tier}] {def.Name} <- {lugar}: {dist}; {(Cities.CitySystem.IsFounded(def.Tier) ? "FUNDADA" : "nao fundada")}");
                    }
                    args.Context.AddString("Fundacao automatica: servidor, quando alguem chega a 100 m do altar. Forcar: mmo_city <tier>.");
                });

            // Test tooling for city plans. 'build' and 'village' create test pieces, which 'clear'
            // removes.
            new Terminal.ConsoleCommand("mmo_cityplan",
                "Plantas das cidades. reload | export | build <template> [tier] | village [tier] | clear. build/village constroem na sua frente como TESTE (clear remove).",
                args =>
                {
                    if (ZNetScene.instance == null || Player.m_localPlayer == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    Player player = Player.m_localPlayer;
                    string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "help";

                    switch (sub)
                    {
                        case "reload":
                            args.Context.AddString("Plano: "
                                + Cities.CityBuilder.Reload());
                            return;

                        case "export":
                            args.Context.AddString(Cities.CityBuilder.ExportBuiltin()
                                + " -- edite e use mmo_cityplan reload");
                            return;

                        case "build":
                        {
                            if (args.Length < 3)
                            {
                                args.Context.AddString(
                                    "mmo_cityplan build <template> [tier]");
                                return;
                            }
                            int tier = 1;
                            if (args.Length >= 4) int.TryParse(args[3], out tier);
                            // The facing is flattened to the horizontal so the build point lies 8
                            // m ahead at the player's level. It is then snapped to the ground
                            // height when one is found.
                            Vector3 fwd = player.transform.forward;
                            fwd.y = 0f;
                            fwd.Normalize();
                            Vector3 pos = player.transform.position
                                          + fwd * 8f;
                            if (ZoneSystem.instance.GetGroundHeight(pos, out float gy))
                                pos.y = gy;
                            // The yaw points back toward the player (LookRotation of -fwd), so the
                            // built template faces whoever built it.
                            float yaw = Quaternion.LookRotation(
                                -fwd).eulerAngles.y;
                            // testPieces marks what is built as test pieces, which 'clear' later
                            // removes within 80 m. The reply shows the piece count BuildTemplate
                            // returns.
                            int n = Cities.CityBuilder.BuildTemplate(
                                args[2], pos, yaw, tier, testPieces: true);
                            args.Context.AddString(
                                $"{n} pecas ({args[2]}, tier {tier}). mmo_cityplan clear remove.");
                            return;
                        }

                        case "village":
                        {
                            int tier = 1;
                            if (args.Length >= 3) int.TryParse(args[2], out tier);
                            Vector3 fwd = player.transform.forward;
                            fwd.y = 0f;
                            fwd.Normalize();
                            Vector3 pos = player.transform.position
                                          + fwd * 20f;
                            if (ZoneSystem.instance.GetGroundHeight(pos, out float gy))
                                pos.y = gy;
                            // When the config enables it, the terrain is levelled around the
                            // village point, with the configured radius, before building starts 20
                            // m ahead.
                            if (Config.ModConfig.CityLevelTerrain.Value)
                                Cities.Terraform.Level(pos,
                                    Config.ModConfig.CityLevelRadius.Value);
                            int n = Cities.CityBuilder.BuildVillage(pos, tier,
                                testPieces: true);
                            args.Context.AddString(
                                $"{n} pecas (vila tier {tier}, sem NPCs). mmo_cityplan clear remove.");
                            return;
                        }

                        case "clear":
                            // ClearTest returns the number of test pieces removed within 80 m of
                            // the player.
                            args.Context.AddString($"{Cities.CityBuilder.ClearTest(player.transform.position, 80f)} pecas de teste removidas.");
                            return;
                    }

                    args.Context.AddString(
                        "mmo_cityplan reload | export | build <template> [tier] | village [tier] | clear");
                }, isCheat: true);

            // Shows or sets the player's faction.
            new Terminal.ConsoleCommand(
                "mmo_faction",
                "Faccoes. Sem argumento: a sua e o placar. " +
                "'mmo_faction <1|2>': define a sua (teste; a escolha normal e permanente no emissario).",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // Only 1 or 2 are accepted. The value is stored as text in the player's
                    // customData under 'mmo.faction', then Sync is called with true. Any other
                    // argument falls through to the status output.
                    if (args.Length >= 2 && int.TryParse(args[1], out int f) && f >= 1 && f <= 2)
                    {
                        p.m_customData["mmo.faction"] = f.ToString();
                        Factions.Factions.Sync(p, true);
                        args.Context.AddString("Faccao definida: " + Factions.Factions.Name(f) + ".");
                        return;
                    }
                    args.Context.AddString("Sua faccao: " + Factions.Factions.Name(Factions.Factions.Mine)
                        + $". Placar: {Factions.Factions.Name(1)} {Factions.Factions.Score(1)}"
                        + $" x {Factions.Factions.Score(2)} {Factions.Factions.Name(2)}.");
                    // For each faction, the two-argument FactionCamps.Founded reports the main
                    // camp's position, or the reply points to mmo_camp.
                    for (int i = 1; i <= 2; i++)
                        args.Context.AddString(Factions.FactionCamps.Founded(i, out Vector3 cq)
                            ? $"  acampamento principal {Factions.Factions.Name(i)}: {cq}"
                            : "  acampamento principal " + Factions.Factions.Name(i) + ": nao fundado (veja mmo_camp)");
                }, isCheat: true);

            // Clears trees, bushes and loose rocks around the player.
            new Terminal.ConsoleCommand(
                "mmo_clearveg", "Derruba arvores, arbustos e pedras soltas num raio em volta de voce (limpar cidades/acampamentos ja fundados). Uso: mmo_clearveg [raio=30]", args =>
                {
                    Player p = Player.m_localPlayer; if (p == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // The radius defaults to 30 m and is clamped to 4..80, so 'mmo_clearveg 200'
                    // clears 80 m. ClearVegetation returns the count removed.
                    float r = args.Length > 1 && float.TryParse(args[1], out float rr) ? Mathf.Clamp(rr, 4f, 80f) : 30f;
                    int n = Cities.CitySystem.ClearVegetation(p.transform.position, r, true);
                    args.Context.AddString($"{n} arvores/pedras/arbustos removidos num raio de {r:0} m.");
                }, isCheat: true);

            // Asks for a dedicated-server restart.
            new Terminal.ConsoleCommand(
                "mmo_server",
                "Administra o servidor dedicado (so para quem esta em 18-Rede/ServerAdmins). 'mmo_server restart': salva e reinicia.",
                args =>
                {
                    // Only 'restart' is handled. Admin rights are not checked here: the request is
                    // sent, and the reply says only an admin's request leads to the restart.
                    string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    if (sub != "restart")
                    {
                        args.Context.AddString("Uso: mmo_server restart");
                        return;
                    }
                    if (ZNet.instance == null)
                    {
                        args.Context.AddString("Entre no servidor primeiro.");
                        return;
                    }
                    ValheimMMO.Network.ServerAdmin.RequestRestart();
                    args.Context.AddString(
                        "Pedido enviado. Se voce for admin, o servidor avisa a "
                        + "todos e reinicia em 10 s.");
                });

            // Boss tools for the dungeon nearest the player: recreate, info, teleport and reset.
            new Terminal.ConsoleCommand(
                "mmo_dboss",
                "Chefe da dungeon em que voce esta. Sem argumento: recria (remove os antigos). " +
                "'mmo_dboss info': onde esta cada chefe. 'mmo_dboss tp': teleporta ate o chefe. " +
                "'mmo_dboss reset': reset completo da dungeon agora (monstros, baus, itens, chefe).",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || ZNetScene.instance == null || ZDOMan.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // Admin = nome listado em ServerAdmins; o host/servidor tambem passa.
                    bool admin = false;
                    // ServerAdmins is a comma- or semicolon-separated list. Each name is trimmed
                    // and compared with the player name, ignoring case, so ' Ana ;bob' admits
                    // 'ana' and 'Bob'.
                    foreach (string a in (ModConfig.ServerAdmins.Value ?? "")
                        .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                        if (string.Equals(a.Trim(), p.GetPlayerName(),
                                StringComparison.OrdinalIgnoreCase))
                            admin = true;
                    // A non-admin is refused only when a ZNet instance exists and this peer is not
                    // the server, so the host always passes.
                    if (!admin && ZNet.instance != null && !ZNet.instance.IsServer())
                    {
                        args.Context.AddString("So administradores (18-Rede/ServerAdmins).");
                        return;
                    }

                    // Qual dungeon: a mais proxima do jogador.
                    string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                    DungeonGenerator dg = null;
                    float best = float.MaxValue;
                    // Picks the loaded DungeonGenerator nearest the player. One farther than 130 m
                    // counts as no dungeon.
                    foreach (DungeonGenerator d in UnityEngine.Object
                        .FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None))
                    {
                        float dist = Vector3.Distance(d.transform.position, p.transform.position);
                        if (dist < best) { best = dist; dg = d; }
                    }
                    if (dg == null || best > 130f)
                    { args.Context.AddString("Nenhuma dungeon por perto (entre nela primeiro)."); return; }

                    ZNetView nv = dg.m_nview;
                    if (nv == null || !nv.IsValid())
                    { args.Context.AddString("Dungeon sem dados de rede."); return; }

                    ZDO z = nv.GetZDO();
                    ZDOID id = z.m_uid;

                    // reset sends only the dungeon's ZDO id to DungeonKeeper, and nothing comes
                    // back to this console.
                    if (sub == "reset")
                    {
                        // O pedido vai ao servidor; nao ha confirmacao aqui.
                        Dungeons.DungeonKeeper.RequestReset(id);
                        args.Context.AddString(
                            "Reset da dungeon pedido ao servidor (veja o log do "
                            + "servidor: '[Dungeon] reset'). Saia e volte para ver "
                            + "os monstros e baus novos.");
                        return;
                    }

                    if (sub == "info" || sub == "tp")
                    {
                        var near = new System.Collections.Generic.List<ZDO>();
                        // Collects the ZDOs around the dungeon's sector into near. The last list
                        // is a second output that is not used.
                        ZDOMan.instance.FindSectorObjects(z.GetSector(),
                            new SimulationDistance(1, 0, true), near,
                            new System.Collections.Generic.List<ZDO>());
                        ZDOID reg = z.GetZDOID("mmo_dboss_id");
                        // Prints the dungeon's stored state: tier, boss death day, last reset day,
                        // attempts and the registered boss id.
                        args.Context.AddString($"Dungeon em {dg.transform.position:F1}: tier {z.GetInt("mmo_dtier")}, " +
                            $"dia da morte {z.GetInt("mmo_dboss_dead_day")}, ultimo reset dia {z.GetInt("mmo_dreset_day")}, " +
                            $"tentativas {z.GetInt("mmo_dboss_try")}, chefe registrado {(reg.IsNone() ? "nenhum" : reg.ToString())}.");
                        ZDO near1 = null; ZDO reg1 = null;
                        float nd = float.MaxValue; int found = 0;
                        foreach (ZDO o in near)
                        {
                            // A ZDO counts as this dungeon's boss when mmo_dboss is positive and
                            // it either links to this dungeon's id or lies within 70 m of the
                            // dungeon.
                            if (o == null || o.GetInt("mmo_dboss") <= 0) continue;
                            if (o.GetZDOID("mmo_dboss_dungeon") != id
                                && Vector3.Distance(o.GetPosition(), dg.transform.position) > 70f) continue;
                            found++;
                            Vector3 wp = o.GetPosition();
                            float dd = Vector3.Distance(wp, p.transform.position);
                            // Tracks both the boss nearest the player and the one whose id matches
                            // the registered id. tp uses them below.
                            if (dd < nd) { nd = dd; near1 = o; }
                            if (o.m_uid == reg) reg1 = o;
                            // The owner shows as 'eu' for this peer, 'ninguem' when the owner id
                            // is 0, and the raw id otherwise.
                            string own = o.IsOwner() ? "eu" : (o.GetOwner() == 0 ? "ninguem" : o.GetOwner().ToString());
                            bool inst = ZNetScene.instance.FindInstance(o) != null;
                            string ch;
                            // A 30 m ray cast down from half a metre above the boss, with the
                            // anchors' layer mask, reports how high above the floor it stands, or
                            // that no floor was hit.
                            if (Physics.Raycast(wp + Vector3.up * 0.5f, Vector3.down, out RaycastHit rh,
                                    30f, Dungeons.DungeonAnchors.Mask))
                                ch = $"chao a {wp.y - rh.point.y:0.0} m abaixo";
                            else ch = "SEM chao em 30 m";
                            var h = o.GetVec3("mmo_dboss_home", wp);
                            args.Context.AddString($"  chefe {(o.m_uid == reg ? "[REGISTRADO, o valido]" : "[antigo: sera removido pelo servidor]")} " +
                                $"em {wp:F1}: {dd:0} m de voce, dy {wp.y - p.transform.position.y:+0.0;-0.0} m, {ch}, casa {h:F1}, dono {own}, instanciado {(inst ? "sim" : "nao")}.");
                        }
                        if (found == 0) args.Context.AddString("  nenhum chefe nos ZDOs desta zona.");

                        if (sub == "tp")
                        {
                            // tp prefers the registered boss and falls back to the nearest one.
                            // The teleport is short (distantTeleport false), to half a metre above
                            // the boss.
                            ZDO dest = reg1 != null ? reg1 : near1;
                            if (dest == null) { args.Context.AddString("Nenhum chefe para ir."); return; }
                            Vector3 wp = dest.GetPosition() + Vector3.up * 0.5f;
                            p.TeleportTo(wp, p.transform.rotation, distantTeleport: false);
                            args.Context.AddString($"Teleportado para o chefe {(dest == reg1 ? "registrado" : "antigo (nao ha registrado)")} em {wp:F1}.");
                        }
                        return;
                    }

                    // Recreate path: ownership of the dungeon object is taken first. The current
                    // bosses are destroyed, with ZDOID.None as the second argument, and SpawnFor
                    // then gets the dungeon's child rooms to place the new boss.
                    nv.ClaimOwnership();

                    // Recria. Remove o atual (se houver) antes.
                    int removed = Dungeons.DungeonBosses.DestroyLocalBosses(dg, ZDOID.None);
                    var rooms = new System.Collections.Generic.List<Room>(dg.GetComponentsInChildren<Room>());
                    bool ok = Dungeons.DungeonBosses.SpawnFor(dg, rooms);
                    args.Context.AddString(ok
                        ? $"Chefe recriado ({removed} antigo(s) removido(s)). Veja a posicao no log; 'mmo_dboss tp' leva ate ele."
                        : "Falha ao recriar (tema sem chefe, salas nao carregadas ou nenhum ponto de chao valido).");
                });

            // Runs the in-game test suite with an optional filter.
            new Terminal.ConsoleCommand(
                "mmo_test",
                "Roda a suite de teste dentro do jogo. 'mmo_test' roda tudo, 'mmo_test arena' " +
                "filtra pelo grupo ou pelo nome do caso. O resultado vai para o log com o prefixo " +
                "[MMOTEST] e para BepInEx/mmo-test-result.txt. ATENCAO: os casos mexem em config, " +
                "teleportam voce e podem te matar de proposito -- use num mundo de teste.",
                args =>
                {
                    // reply wraps the terminal output so all the messages below go to the same
                    // place.
                    Action<string> reply = s =>
                    {
                        args.Context.AddString(s);
                    };
                    if (Player.m_localPlayer == null)
                    { reply("Entre em um mundo primeiro."); return; }
                    // Rodando blocks a second run while one is active. Iniciar starts the suite
                    // with the filter, where an empty filter runs everything, and the results go
                    // to the log.
                    if (ValheimMMO.Testing.MmoTest.Rodando)
                    { reply("A suite ja esta rodando."); return; }
                    string filtro = args.Length > 1 ? args[1] : "";
                    reply("Rodando a suite" + (filtro.Length > 0 ? " (filtro '" + filtro + "')" : "")
                        + ". Acompanhe no log; o resumo sai em [MMOTEST] RESUMO.");
                    ValheimMMO.Testing.MmoTest.Iniciar(filtro);
                });

            // Faction bot tools: spawn, status, count and removal.
            new Terminal.ConsoleCommand(
                "mmo_bot",
                "Bots de faccao. 'mmo_bot <1|2>': cria um na sua frente. " +
                "'mmo_bot status': lista os carregados e o estado da IA. " +
                "'mmo_bot contar': conta todos do mundo, inclusive zona descarregada. " +
                "'mmo_bot limpar': REMOVE todos e deixa cada acampamento repor a guarnicao " +
                "uma vez. 'mmo_bot limpar semrepor': remove e deixa os acampamentos vazios.",
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    string sub = args.Length >= 2 ? args[1].ToLowerInvariant() : "";

                    if (sub == "limpar" || sub == "matar")
                    {
                        // Refill stays on unless the second argument is exactly 'semrepor'.
                        // 'matar' is an alias of 'limpar'.
                        bool repor = !(args.Length >= 3 && args[2].ToLowerInvariant() == "semrepor");
                        // The world count is taken before and after removal so the reply shows
                        // what survived. RemoverTodos returns the total removed and splits it into
                        // scene objects and ZDO-only entries.
                        int antes = Factions.FactionBots.ContarTodos();
                        int vivos = Factions.FactionBots.RemoverTodos(
                            out int removidos, out int soZdo);
                        int depois = Factions.FactionBots.ContarTodos();
                        args.Context.AddString(
                            $"Bots: {antes} antes, {vivos} removido(s) " +
                            $"({removidos} na cena, {soZdo} so ZDO), {depois} ainda no mundo.");
                        if (depois > 0)
                            args.Context.AddString(
                                "Sobrou bot: rode de novo, ou chegue perto da area " +
                                "(ZDO de dono remoto resiste a uma passada).");
                        if (repor)
                        {
                            // LiberarReposicao returns how many camps may refill their garrison
                            // once.
                            int abertos = Factions.FactionCamps.LiberarReposicao();
                            args.Context.AddString(
                                $"{abertos} acampamento(s) vao repor a guarnicao UMA vez, " +
                                $"ate a cota (teto {12}). " +
                                $"Use 'mmo_bot limpar semrepor' para deixar vazios.");
                        }
                        else args.Context.AddString(
                            "Sem reposicao: os acampamentos ficam vazios ate serem saqueados.");
                        return;
                    }
                    if (sub == "contar")
                    {
                        args.Context.AddString(
                            $"{Factions.FactionBots.ContarTodos()} bot(s) no mundo (contando zona descarregada).");
                        return;
                    }
                    if (sub == "status")
                    {
                        int n = 0;
                        // status covers only loaded characters that IsBot recognises. Each line
                        // shows faction, distance, owner, AI state, whether a PlayerController is
                        // still present, health, weapon and target.
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            if (c == null || !Factions.FactionBots.IsBot(c)) continue;
                            n++;
                            MonsterAI ai = c.GetComponent<MonsterAI>();
                            Humanoid h = c as Humanoid;
                            args.Context.AddString(
                                $"  {c.m_name} [{Factions.Factions.Name(Factions.FactionBots.FactionOf(c))}] " +
                                $"a {Vector3.Distance(c.transform.position, p.transform.position):0} m · " +
                                $"dono {(c.m_nview.IsOwner() ? "VOCE" : "outro")} · IA {(ai != null ? (ai.enabled ? "ok" : "desligada") : "AUSENTE")} · " +
                                $"baseAI {c.m_baseAI != null} · controle {(c.GetComponent<PlayerController>() != null ? "AINDA EXISTE" : "removido")} · " +
                                $"vida {c.GetHealth():0}/{c.GetMaxHealth():0} · arma {h?.GetCurrentWeapon()?.m_shared.m_name ?? "-"} · " +
                                $"alvo {(ai?.m_targetCreature != null ? ai.m_targetCreature.m_name : "-")}");
                        }
                        args.Context.AddString($"{n} bot(s) carregado(s).");
                        return;
                    }
                    // Any other argument is read as the faction, default 1, clamped to 1..2. The
                    // bot spawns 4 m ahead on the horizontal plane.
                    int faction = args.Length >= 2 && int.TryParse(args[1], out int f) ? f : 1;
                    Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
                    Character c2 = Factions.FactionBots.Spawn(
                        Mathf.Clamp(faction, 1, 2),
                        p.transform.position + fwd * 4f);
                    args.Context.AddString(c2 != null
                        ? "Bot " + c2.m_name + " (" + Factions.Factions.Name(faction) + ") criado."
                        : "Falha ao criar o bot (veja o log).");
                }, isCheat: true);

            // Faction camps: status, manual founding, teleport, razed mark and rebuild.
            new Terminal.ConsoleCommand(
                "mmo_camp",
                "Acampamentos de faccao (um por faccao por tier). Sem argumento: estado. " +
                ("'mmo_camp <1|2> [tier]': funda aqui (teste). 'mmo_camp go <1|2> [tier]': " +
                "teleporta. 'mmo_camp raze|restore <1|2> [tier]': marca/desmarca saqueado. " +
                "'mmo_camp rebuild <1|2> [tier]': apaga as pecas e refaz so fogueira + bau " +
                "(zona carregada)."),
                args =>
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || ZNet.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    if (args.Length < 2)
                    {
                        // Status grid: every tier up to FactionCamps.Tiers, for both factions.
                        // Each camp shows as founded, planned, or without a position yet.
                        for (int t = 1; t <= Factions.FactionCamps.Tiers; t++)
                            for (int fa = 1; fa <= 2; fa++)
                        {
                            // A founded camp also shows its defenders within 250 m and its raid
                            // count. The time left while razed is divided by 60 and rounded up, so
                            // 61 seconds left shows 2 min.
                            if (Factions.FactionCamps.Founded(fa, t, out Vector3 cq))
                                args.Context.AddString($"  T{t} [{fa}] {Factions.Factions.Name(fa)}: fundado em {cq} (a {Vector3.Distance(p.transform.position, cq):0} m) · {Factions.FactionCamps.DefendersNear(fa, cq, 250f)} defensor(es) · saqueado {Factions.FactionCamps.Raids(fa, t)}x"
                                    + (Factions.FactionCamps.IsRazed(fa, t) ? $" · SAQUEADO ({Mathf.CeilToInt((float)Factions.FactionCamps.RazedLeft(fa, t) / 60f)} min)" : ""));
                            else if (Factions.FactionCamps.Planned(fa, t, out cq))
                                args.Context.AddString($"  T{t} [{fa}] {Factions.Factions.Name(fa)}: planejado em {cq} (a {Vector3.Distance(p.transform.position, cq):0} m)");
                            else args.Context.AddString($"  T{t} [{fa}] {Factions.Factions.Name(fa)}: ponto ainda nao definido (altar do tier existe?)");
                        }
                        return;
                    }
                    string sub = args[1].ToLowerInvariant();
                    if (sub == "go" || sub == "raze" || sub == "restore" || sub == "rebuild")
                    {
                        // Faction defaults to 1 and is clamped to 1..2. Tier defaults to 1 and is
                        // clamped to 1..8.
                        int faA = args.Length >= 3 && int.TryParse(args[2], out int fa) ? Mathf.Clamp(fa, 1, 2) : 1;
                        int tt = args.Length >= 4 && int.TryParse(args[3], out int tt2) ? Mathf.Clamp(tt2, 1, 8) : 1;
                        if (sub == "go")
                        {
                            // go uses the founded position, or the planned one when the camp is
                            // not founded, and teleports 2 m above it.
                            if (!Factions.FactionCamps.Founded(faA, tt, out Vector3 q) && !Factions.FactionCamps.Planned(faA, tt, out q)) { args.Context.AddString("Acampamento sem posicao ainda."); return; }
                            p.TeleportTo(q + Vector3.up * 2f, p.transform.rotation, distantTeleport: true);
                            args.Context.AddString($"Teleportando para o acampamento dos {Factions.Factions.Name(faA)} (tier {tt}).");
                        }
                        else if (sub == "raze")
                        {
                            // raze stores a duration in seconds, built from the configured minutes
                            // and never less than one minute: a setting of 0.5 still gives 60 s.
                            // restore stores 0, which clears the mark.
                            Factions.FactionCamps.SetRazed(faA, tt, Mathf.Max(1f, ModConfig.CampRazedMinutes.Value) * 60d);
                            args.Context.AddString("Marcado como saqueado.");
                        }
                        else if (sub == "restore")
                        {
                            Factions.FactionCamps.SetRazed(faA, tt, 0d);
                            args.Context.AddString("Restaurado.");
                        }
                        else
                        {
                            // Rebuild returns a negative number when the camp is not founded.
                            // Otherwise it returns the number of pieces it removed.
                            int removidos = Factions.FactionCamps.Rebuild(faA, tt);
                            args.Context.AddString(removidos < 0 ? "Acampamento nao fundado."
                                : $"{removidos} peca(s) removida(s); fogueira e bau refeitos.");
                        }
                        return;
                    }
                    // Founding a camp by hand is host-only. Faction and tier are clamped as above,
                    // and the camp is placed 20 m ahead of the player.
                    if (!ZNet.instance.IsServer()) { args.Context.AddString("So no host/servidor."); return; }
                    int f1 = int.TryParse(args[1], out int ff) ? Mathf.Clamp(ff, 1, 2) : 1;
                    int tier = args.Length >= 3 && int.TryParse(args[2], out int tt3) ? Mathf.Clamp(tt3, 1, 8) : 1;
                    args.Context.AddString(Factions.FactionCamps.Found(f1, tier, p.transform.position + p.transform.forward * 20f)
                        ? "Acampamento fundado." : "Falha (terreno nao carregado?).");
                }, isCheat: true);

            // Weekly hunt: status of each tier, or a forced spawn for testing.
            new Terminal.ConsoleCommand(
                "mmo_hunt",
                "Cacada da semana. Sem argumento: alvo de cada tier e estado. " +
                "'mmo_hunt <tier>': spawna a cacada do tier perto de voce (teste).",
                args =>
                {
                    if (Player.m_localPlayer == null || ZNetScene.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // A numeric argument forces that tier's hunt to spawn. The number is passed to
                    // ForceSpawn as typed.
                    if (args.Length >= 2 && int.TryParse(args[1], out int t))
                    {
                        HuntSystem.ForceSpawn(t);
                        args.Context.AddString($"Cacada do tier {t} invocada. Siga o pin.");
                        return;
                    }
                    args.Context.AddString($"Semana {HuntSystem.Week()} (de {ModConfig.HuntDays.Value} dias):");
                    // Tiers 1 to 8 are listed, and a tier with no target this week is skipped.
                    // Each target shows as killed (and by whom), loose, or not yet seen.
                    for (int i = 1; i <= 8; i++)
                    {
                        HuntSystem.Target tg = HuntSystem.For(i);
                        if (tg == null) continue;
                        string st = HuntSystem.IsDone(i, out string w)
                            ? "abatida por " + w
                            : (HuntSystem.IsUp(i) ? "a solta" : "nao avistada");
                        args.Context.AddString($"  [{i}] {tg.Name} ({tg.Creature}) · {tg.Gold} moedas · {st}");
                    }
                }, isCheat: true);

            // Writes building-piece sizes and pivot offsets to a markdown file, as a base for the
            // city plans.
            new Terminal.ConsoleCommand(
                "mmo_dumppieces",
                "Lista as pecas de construcao (nome, categoria, tamanho e deslocamento " +
                "do pivo) em BepInEx/config/ValheimMMO_pieces.md -- base para as plantas " +
                "das cidades.",
                args =>
                {
                    if (ZNetScene.instance == null)
                    { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("| Prefab | Categoria | Estacao | Tamanho (x y z) | Centro - pivo (x y z) | Material |");
                    sb.AppendLine("|---|---|---|---|---|---|");
                    int n = 0;
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        if (go == null) continue;
                        Piece pc = go.GetComponent<Piece>();
                        // Only build pieces are listed. A prefab that is also an item is skipped,
                        // and so is a piece with no renderer.
                        if (pc == null || go.GetComponent<ItemDrop>() != null) continue;
                        // Renderers include inactive children. Their bounds are merged into one
                        // box, starting from the first renderer's bounds.
                        Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                        if (rs.Length == 0) continue;
                        Bounds b = rs[0].bounds;
                        foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                        // The offset is the box centre minus the prefab's pivot position, in world
                        // axes.
                        Vector3 off = b.center - go.transform.position;
                        WearNTear w = go.GetComponent<WearNTear>();
                        string station = pc.m_craftingStation != null
                            ? pc.m_craftingStation.name : "";
                        // The material column shows the first resource's item name, followed by
                        // the WearNTear material type when the piece has one.
                        string res = pc.m_resources != null && pc.m_resources.Length > 0 && pc.m_resources[0].m_resItem != null
                            ? pc.m_resources[0].m_resItem.name : "";
                        sb.AppendLine($"| `{go.name}` | {pc.m_category} | {station} | " +
                            $"{b.size.x:0.0} {b.size.y:0.0} {b.size.z:0.0} | " +
                            $"{off.x:0.0} {off.y:0.0} {off.z:0.0} | {res}{(w != null ? " " + w.m_materialType : "")} |");
                        n++;
                    }
                    string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_pieces.md");
                    File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                    args.Context.AddString($"{n} pecas. Arquivo: {path}");
                });

            new Terminal.ConsoleCommand(
                "mmo_resetcities", "mmo_resetcities <tier> remove a marca de 'cidade fundada' daquele tier (ela renasce ao chegar perto do altar; pecas ja colocadas ficam). Sem tier: todos.", args =>
                {
                    if (ZoneSystem.instance == null) { args.Context.AddString("Entre em um mundo primeiro."); return; }
                    // With a tier only that tier's mark is removed; without one every definition's
                    // mark is cleared. Built pieces stay in place, so a city whose mark is gone is
                    // built again when someone comes near, as the warning says.
                    if (args.Length >= 2 && int.TryParse(args[1], out int t))
                    { Cities.CitySystem.ResetFounded(t); args.Context.AddString($"Marca do tier {t} removida."); return; }
                    foreach (var def in Cities.CitySystem.Defs)
                        Cities.CitySystem.ResetFounded(def.Tier);
                    args.Context.AddString("Marcas de todos os tiers removidas. Cuidado: cidades ja construidas serao construidas de novo ao chegar perto.");
                }, isCheat: true);
        }

        /// <summary>
        /// Writes the merchant catalogue with each price's source and explanation. Items with an
        /// unknown source are counted so they can be given a price in config.
        /// </summary>
        private static void DumpPrices(Terminal ctx)
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            { ctx.AddString("Entre em um mundo primeiro."); return; }

            // Invalida o cache para pegar os precos atuais.
            Merchant.MerchantItems.Invalidate();
            // The catalogue is read after the cache is invalidated, so the counts and rows in the
            // file match current prices.
            var lista = Merchant.MerchantItems.List;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Catalogo do mercador");
            sb.AppendLine();
            sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm}. " +
                $"{lista.Count} itens. Precos em moedas.");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("Origem: Base = materia-prima da config; Recipe = receita; Conversion = fornalha/fogueira/fermentador; ");
            sb.AppendLine("CreatureDrop = vida da criatura; Gathered/Mined = coletado/minerado; VanillaValue = valor de venda do jogo; ");
            sb.AppendLine("**Unknown** = sem origem conhecida, usa UnknownBase -- revise e coloque em BasePrices ou PriceOverrides.");
            sb.AppendLine();
            sb.AppendLine("| Prefab | Nome | Tipo | Lote | Preco lote | Unitario | Origem | Como |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|");

            int unknown = 0;
            foreach (Trader.TradeItem t in lista)
            {
                string prefab = t.m_prefab.gameObject.name;
                string name = Localization.instance.Localize(t.m_prefab.m_itemData.m_shared.m_name);
                string origem = Merchant.MerchantPricing.SourceOf(prefab);
                // Unknown sources are counted and shown in bold, so they stand out in the table
                // and in the total printed at the end.
                if (origem == "Unknown") { unknown++; origem = "**Unknown**"; }
                // The unit price is integer division by the batch size, taken as at least 1: a
                // price of 7 for a batch of 2 shows 3.
                int unit = t.m_price / System.Math.Max(1, t.m_stack);
                sb.AppendLine($"| `{prefab}` | {name} | {t.m_prefab.m_itemData.m_shared.m_itemType} | " +
                    $"{t.m_stack} | {t.m_price} | {unit} | {origem} | {Merchant.MerchantPricing.WhyOf(prefab)} |");
            }

            sb.AppendLine();
            sb.AppendLine($"Itens sem origem conhecida: **{unknown}**");

            string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_prices.md");
            // A write failure is reported in the console and logged with its exception, and the
            // command ends normally.
            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                ctx.AddString($"{lista.Count} itens, {unknown} sem origem.");
                ctx.AddString($"Arquivo: {path}");
            }
            catch (Exception ex)
            {
                ctx.AddString("Falha ao escrever o arquivo: " + ex.Message);
                ValheimMMO.Plugin.Log.LogError(ex);
            }
        }

        // Itens internos de criatura sem remap valido, coletados por Annotate.
        private static readonly HashSet<string> _unmapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Labels one creature item for the equipment map and records problem items in _unmapped.
        /// The checks run in order: a type with no drop chance is shown small; a registered player
        /// item is OK; an item with no renderer is an attack; an item with a remap is valid only if
        /// every target can drop; anything else is flagged.
        /// </summary>
        private static string Annotate(GameObject go)
        {
            string name = go.name;
            ItemDrop id = go.GetComponent<ItemDrop>();
            // So interessa item cujo tipo passa pelo gate de drop.
            bool perfil = id != null && id.m_itemData?.m_shared != null
                           && Drops.EquipmentDrops.ChanceFor(id.m_itemData.m_shared.m_itemType) > 0f;
            // A type that fails the drop gate returns at once, so it is never added to _unmapped.
            if (!perfil) return "<sub>" + name + "</sub>";

            // Item de jogador registrado: cai direto.
            if (Drops.EquipmentDrops.IsDroppable(name))
                return "`" + name + "` OK";

            // The renderer search includes inactive children, so a model that is only disabled
            // still counts as a visible item.
            bool temModelo = go.GetComponentInChildren<Renderer>(true) != null;
            if (!temModelo)
                return "<sub>" + name + " (ataque)</sub>";  // sem modelo: ataque, nunca dropa

            // RemapFor gives the text shown after the arrow. RemapChoices gives each target with
            // its weight, and each target is checked on its own.
            string remap = Drops.EquipmentDrops.RemapFor(name);
            if (remap != null)
            {
                // Remap valido so se todos os alvos forem dropaveis.
                bool alvoRegistrado = true;
                // A remap with any target that cannot drop is still printed, but it is marked
                // invalid and its source name goes into _unmapped.
                foreach (System.Collections.Generic.KeyValuePair<string, float> alvo in Drops.EquipmentDrops.RemapChoices(name))
                    if (!Drops.EquipmentDrops.IsDroppable(alvo.Key)) { alvoRegistrado = false; break; }
                if (!alvoRegistrado) _unmapped.Add(name);
                return "`" + name + "` -> `" + remap + "`" + (alvoRegistrado ? "" : " **(remap invalido!)**");
            }
            _unmapped.Add(name);
            return "`" + name + "` **(!)**";
        }

        /// <summary>
        /// Joins the labels of a plain item array with commas. Null entries are skipped, and a null
        /// or empty array gives '-', which DumpEquipmentMap uses to spot creatures with no
        /// equipment.
        /// </summary>
        private static string Names(GameObject[] items)
        {
            if (items == null || items.Length == 0) return "-";
            List<string> parts = new List<string>();
            foreach (GameObject go in items)
            {
                if (go == null) continue;
                parts.Add(Annotate(go));
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "-";
        }

        /// <summary>
        /// Each set shows as its name in bold followed by its items joined with ' + '. Sets are
        /// separated by &lt;br&gt; so they stack inside one table cell, and sets with no items are
        /// left out.
        /// </summary>
        private static string SetNames(Humanoid.ItemSet[] sets)
        {
            if (sets == null || sets.Length == 0) return "-";
            List<string> parts = new List<string>();
            foreach (Humanoid.ItemSet set in sets)
            {
                if (set?.m_items == null || set.m_items.Length == 0) continue;
                List<string> names = new List<string>();
                foreach (GameObject go in set.m_items)
                {
                    if (go == null) continue;
                    names.Add(Annotate(go));
                }
                if (names.Count > 0) parts.Add("**" + set.m_name + "**: " + string.Join(" + ", names));
            }
            return parts.Count > 0 ? string.Join("<br>", parts) : "-";
        }

        /// <summary>
        /// Lists the equipable player items whose type has a positive drop chance, with armour,
        /// damage, block and modifiers. They are sorted by type, then by row text.
        /// </summary>
        private static void DumpItems(Terminal ctx)
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null)
            { ctx.AddString("Entre em um mundo primeiro."); return; }

            List<(string sort, string line)> lines = new List<(string, string)>();
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (sh == null) continue;

                // So tipos de item que podem dropar.
                if (Drops.EquipmentDrops.ChanceFor(sh.m_itemType) <= 0f) continue;

                // Droppability is checked per prefab name. An item whose type can drop but which
                // cannot itself drop is shown as 'NAO'.
                bool droppavel = Drops.EquipmentDrops.IsDroppable(go.name);
                string name = Localization.instance.Localize(sh.m_name ?? "");
                // GetTotalDamage sums every damage type, for both the base damage and the
                // per-level damage.
                float danoBase = sh.m_damages.GetTotalDamage();
                float danoPorNivel = sh.m_damagesPerLevel.GetTotalDamage();

                // The sort key is the item type name. The modifiers are multiplied by 100 and
                // shown with a sign: 0.05 becomes '+5%', -0.1 becomes '-10%', and zero shows '0%'.
                lines.Add((sh.m_itemType.ToString(),
                    $"| `{go.name}` | {name} | {sh.m_itemType} | {(droppavel ? "sim" : "NAO")} | " +
                    $"{sh.m_armor:0.#} (+{sh.m_armorPerLevel:0.#}/nv) | " +
                    $"{danoBase:0.#} (+{danoPorNivel:0.#}/nv) | {sh.m_blockPower:0.#} | " +
                    $"{sh.m_movementModifier * 100:+0;-0;0}% | {sh.m_eitrRegenModifier * 100:+0;-0;0}% | " +
                    $"{sh.m_maxQuality} |"));
            }

            // The item type is compared ordinally. Ties fall back to the row text, ignoring case,
            // and the row text starts with the prefab name.
            lines.Sort((a, b) =>
            {
                int c = string.Compare(a.sort, b.sort, StringComparison.Ordinal);
                return c != 0 ? c : string.Compare(a.line, b.line, StringComparison.OrdinalIgnoreCase);
            });

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Itens de jogador equipaveis");
            sb.AppendLine();
            sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm} a partir do ObjectDB. {lines.Count} itens.");
            sb.AppendLine();
            sb.AppendLine("`Dropavel` = tem ZNetView + ItemDrop, pode ser alvo do CreatureItemRemap.");
            sb.AppendLine();
            sb.AppendLine("| Prefab | Nome | Tipo | Dropavel | Armor | Dano | Bloqueio | Movimento | Regen eitr | Qualid. max |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
            foreach (var (_, line) in lines) sb.AppendLine(line);

            string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_items.md");
            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                ctx.AddString($"{lines.Count} itens listados.");
                ctx.AddString($"Arquivo: {path}");
            }
            catch (Exception ex)
            {
                ctx.AddString("Falha ao escrever o arquivo: " + ex.Message);
                ValheimMMO.Plugin.Log.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the creature equipment table. For each humanoid prefab except the player, the
        /// fixed items, the weapon, shield and armour pools and the random sets are labelled by
        /// Annotate. Rows with nothing in them are dropped. The unmapped items found along the way
        /// are written as a config line ready to fill in.
        /// </summary>
        private static void DumpEquipmentMap(Terminal ctx)
        {
            if (ZNetScene.instance == null)
            {
                ctx.AddString("Entre em um mundo primeiro (ZNetScene nao esta carregado).");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Mapeamento de equipamento por criatura");
            sb.AppendLine();
            sb.AppendLine($"Gerado em {DateTime.Now:yyyy-MM-dd HH:mm} a partir dos prefabs carregados.");
            sb.AppendLine();
            sb.AppendLine("`Fixos` sempre vem. `Arma` / `Escudo` / `Armadura` sao sorteados 1 de N");
            sb.AppendLine("usando a seed da criatura. `Conjuntos` sorteia 1 conjunto inteiro.");
            sb.AppendLine();
            sb.AppendLine("Legenda por item: `OK` = item de jogador (tem ZNetView), cai direto. ");
            sb.AppendLine("`-> X` = arma interna traduzida para X pelo CreatureItemRemap. ");
            sb.AppendLine("**(!)** = arma interna com modelo visual mas SEM remap: hoje e ignorada. ");
            sb.AppendLine("<sub>pequeno</sub> = ataque sem modelo, ou item nao-equipamento: nunca dropa por esta regra.");
            sb.AppendLine();
            sb.AppendLine("| Criatura | Boss | Fixos | Arma (1 de N) | Escudo (1 de N) | Armadura (1 de N) | Conjuntos |");
            sb.AppendLine("|---|---|---|---|---|---|---|");

            // _unmapped is static and Annotate only adds to it, so it is cleared here before any
            // row is built. Without this, names from an earlier run would appear again.
            _unmapped.Clear();
            int count = 0;
            var rows = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                Humanoid h = prefab.GetComponent<Humanoid>();
                if (h == null) continue;
                if (prefab.GetComponent<Player>() != null) continue; // o proprio jogador

                string fixos = Names(h.m_defaultItems);
                string weapons = Names(h.m_randomWeapon);
                string shields = Names(h.m_randomShield);
                string armors = Names(h.m_randomArmor);
                string sets = SetNames(h.m_randomSets);

                // A creature is listed only if at least one column has something other than '-'.
                bool any = fixos != "-" || weapons != "-" || shields != "-" || armors != "-" || sets != "-";
                if (!any) continue;

                count++;
                rows.Add($"| `{prefab.name}` | {(h.IsBoss() ? "sim" : "")} | {fixos} | {weapons} | {shields} | {armors} | {sets} |");
            }

            // Rows are sorted ignoring case so the file is ordered by prefab name, not by
            // registration order.
            rows.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string r in rows) sb.AppendLine(r);

            sb.AppendLine();
            sb.AppendLine($"Total de criaturas com equipamento: **{count}**");

            // Itens internos sem remap: a linha gerada serve de base para
            // o CreatureItemRemap na config.
            if (_unmapped.Count > 0)
            {
                // The unmapped names are copied and sorted, so the config line below comes out in
                // a stable order.
                List<string> sorted = new List<string>(_unmapped);
                sorted.Sort(StringComparer.OrdinalIgnoreCase);

                sb.AppendLine();
                sb.AppendLine("## Itens internos sem remap");
                sb.AppendLine();
                sb.AppendLine("Estes prefabs estao no inventario de criaturas mas nao estao registrados na rede,");
                sb.AppendLine("logo nao podem cair no chao. Preencha o item de jogador equivalente e cole em");
                sb.AppendLine("`CreatureItemRemap` no arquivo de config:");
                sb.AppendLine();
                sb.AppendLine("```");
                // Each unmapped name becomes 'name=' and the names are joined with commas: two
                // names A and B give 'A=,B='. The player equivalent goes after each '='.
                sb.AppendLine(string.Join(",", sorted.ConvertAll(n => n + "=")));
                sb.AppendLine("```");
            }

            string path = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO_equipment_map.md");
            try
            {
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                ctx.AddString($"{count} criaturas mapeadas.");
                ctx.AddString($"Arquivo: {path}");
            }
            catch (Exception ex)
            {
                ctx.AddString("Falha ao escrever o arquivo: " + ex.Message);
                ValheimMMO.Plugin.Log.LogError(ex);
            }
        }
    }
}
