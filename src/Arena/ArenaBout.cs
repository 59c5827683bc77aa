/*
 * Runs one-on-one arena bouts with the server as the only judge. Clients send queue, leave, death
 * and rejoin operations as "op|uid|name" routed RPCs, and the server checks who sent each one,
 * keeps the queue and the single current bout, and answers with text commands. The queue, the
 * current bout, the next id and the hall ranking live in world global keys, so clients read what
 * the server writes, while the server prefers its in-memory copies (_srv, _fila). ServerTick runs
 * about once per second to boot, prune and pair the queue, run the countdown, and decide or annul
 * the bout. On the client, OnReply acts on "entrar", "fim" and "ouro" texts, and ClientTickVolta
 * retries the ring teleport and asks to be sent back after a respawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Arena;

/// <summary>Partida entre dois personagens na Torre Celestial, com julgamento do servidor.</summary>
internal static class ArenaBout
{
    /// <summary>
    /// Global keys hold world state that every client can see: the queue, the current bout, the
    /// last id handed out and the hall ranking. Each is written as "name value" and read back by
    /// name.
    /// </summary>
    private const string KeyQueue = "mmo_arena_queue";
    private const string KeyBout = "mmo_arena_bout";
    private const string KeyNext = "mmo_arena_next";
    private const string KeyHall = "mmo_arena_hall";

    /// <summary>
    /// Per-character ZDO int naming the bout the character belongs to. The owning client writes it
    /// in MarcaZdo, and EhLutador and Voltou read it. It shares its text with KeyBout but lives in
    /// the character's ZDO, not in the global keys.
    /// </summary>
    internal const string ZdoBout = "mmo_arena_bout";
    internal const string ZdoFloor = "mmo_arena_floor";

    /// <summary>
    /// Names of the two routed RPCs: operations from client to server, and reply texts from server
    /// to client.
    /// </summary>
    private const string Rpc = "ValheimMMO_Arena";
    private const string RpcReply = "ValheimMMO_ArenaReply";

    /// <summary>
    /// Bout states as they are serialized; ServerTick discards a bout holding any other value.
    /// </summary>
    internal const int EstadoContagem = 1;
    internal const int EstadoLutando = 2;

    /// <summary>
    /// Bout id this client last got through "entrar". It becomes 0 after "fim" or a removal order.
    /// ClientTickVolta compares it with the current bout to stop asking for a rejoin.
    /// </summary>
    internal static int MinhaLuta;
    /// <summary>
    /// Client-side parse cache for Atual: the raw key text last parsed and its result, so the key
    /// is parsed again only when its text changes.
    /// </summary>
    private static string _boutRaw;
    private static Luta _boutCache;

    /// <summary>
    /// Server map from player uid to the peer that last sent an operation for it. It is what lets a
    /// peer without a character keep operating, and it decides whether a player counts as present.
    /// </summary>
    private static readonly Dictionary<long, long> _rota = new();

    /// <summary>
    /// Server map from uid to the last character ZDOID seen for that player. It is kept after the
    /// peer changes, so death can still be read from the body's ZDO.
    /// </summary>
    private static readonly Dictionary<long, ZDOID> _corpo = new();

    /// <summary>
    /// Authoritative bout on the server. Atual returns this same reference there, so field changes
    /// such as NoEstado persist between ticks and ServerTick publishes them.
    /// </summary>
    private static Luta _srv;

    /// <summary>
    /// Server copy of the queue, filled from the global key on first read; null means it has not
    /// been loaded yet.
    /// </summary>
    private static List<string> _fila;

    /// <summary>
    /// Result texts ("fim:", "ouro:") that arrived while this client had no character;
    /// DrenaPendentes replays them.
    /// </summary>
    private static readonly List<string> _pendentes = new();

    /// <summary>
    /// Uids already sent back to the ring in the current bout. Apaga clears it, so each fighter
    /// gets one return per bout.
    /// </summary>
    private static readonly HashSet<long> _voltou = new();

    /// <summary>
    /// Pending teleport: the destination, whether to heal on arrival, the bout id it belongs to,
    /// and the Time.time deadline after which retries stop. A deadline of 0 means nothing is
    /// pending.
    /// </summary>
    private static Vector3 _tpDestino;

    private static bool _tpCurar;

    private static int _tpLuta;

    private static float _tpAte;

    /// <summary>
    /// Seconds accumulated toward the next one-second server period.
    /// </summary>
    private static float _t;

    /// <summary>
    /// Set once the first server period has run BootServidor. LimpaMemoria resets it, so a new
    /// session boots again.
    /// </summary>
    private static bool _bootOk;

    /// <summary>
    /// Remaining once-per-second attempts to ask for a rejoin, and the timer that spaces them out.
    /// </summary>
    private static int _tentaVoltar;

    private static float _voltarT;

    /// <summary>
    /// Last bout id handed out; 0 means it has not been seeded from KeyNext yet.
    /// </summary>
    private static int _proximoId;

    /// <summary>
    /// Resets the arena state held in memory without touching the global keys. Because _bootOk
    /// returns to false, the next ServerTick reruns BootServidor and reloads the queue and the id
    /// counter from the keys.
    /// </summary>
    internal static void LimpaMemoria()
    {
        _rota.Clear();
        _corpo.Clear();
        _voltou.Clear();
        _pendentes.Clear();
        _srv = null;
        _fila = null;
        _proximoId = 0;
        _tpAte = 0f;
        _tentaVoltar = 0;
        _boutRaw = null;
        _boutCache = null;
        MinhaLuta = 0;
        _bootOk = false;
    }

    /// <summary>Peer de rede do jogador, se ele ainda esta ativo. 0 quer dizer "nao achei".</summary>
    private static long RotaDe(long uid)
    {
        // A stored peer counts only while ZNet still knows it and it is ready. A dropped peer
        // yields 0, which Ausente reads as gone and Manda reads as unreachable.
        if (_rota.TryGetValue(uid, out long rota) && PeerVivo(rota))
        {
            return rota;
        }
        return 0;
    }

    /// <summary>Se o peer ainda esta conectado e pronto. Nao confia em peer que ja caiu.</summary>
    private static bool PeerVivo(long rota)
    {
        if (rota == 0 || ZNet.instance == null)
        {
            return false;
        }
        return ZNet.instance.GetPeer(rota) is { } peer && peer.IsReady();
    }

    /// <summary>O uid da operacao e o do proprio host, num servidor que nao e dedicado?</summary>
    private static bool EhOHost(long uid)
    {
        // Only a listen-server host has its own player on the server side. On a dedicated server
        // this is always false, and uid 0 never matches.
        return
            ZNet.instance != null
            && ZNet.instance.IsServer()
            && !ZNet.instance.IsDedicated()
            && uid != 0
            && uid == Social.Clan.MyUid;
    }

    /// <summary>O dono real do personagem que esta na outra ponta do peer.</summary>
    private static long UidProvado(long rota)
    {
        // Identity comes from the peer's spawned character, as the player ID stored in its ZDO.
        // This returns 0 when the peer has no character yet (for example while dead or loading) or
        // its ZDO is unknown; OnOp treats that as unproven, not as wrong.
        if (rota == 0 || ZNet.instance == null || ZDOMan.instance == null)
        {
            return 0;
        }
        ZNetPeer peer = ZNet.instance.GetPeer(rota);
        if (peer == null || peer.m_characterID == ZDOID.None)
        {
            return 0;
        }
        ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        return zdo?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L;
    }

    /// <summary>Vincula uid a rota. Devolve false se este jogador nao pode operar pela rota.</summary>
    /// <remarks>
    /// rota == 0 significa que a operacao chegou pelo proprio host; ela e legitima e nao vincula
    /// nada. Troca de rota do mesmo uid (reconexao legitima) e aceita e fica logada.
    /// </remarks>
    private static bool Vincula(long uid, long rota)
    {
        // Local calls arrive with sender 0 from Pede or TesteOpCru. Nothing is recorded, because
        // the host is found through EhOHost, not through _rota.
        if (rota == 0)
        {
            return true;
        }
        // A remote peer may never act under the host's uid, so the host's uid is never stored in
        // _rota.
        if (EhOHost(uid))
        {
            Plugin.Log.LogWarning(
                $"[Arena] operacao recusada: o peer {rota} se disse o host."
            );
            return false;
        }
        if (_rota.TryGetValue(uid, out long anterior) && anterior != rota)
        {
            Plugin.Log.LogInfo(
                $"[Arena] jogador {uid} trocou de rota ({anterior} -> {rota}); provavelmente reconectou."
            );
        }
        // The old peer is overwritten, so later replies and presence checks follow the reconnected
        // peer.
        _rota[uid] = rota;
        return true;
    }

    internal static Luta Atual()
    {
        // The server answers from _srv and never parses the key; clients parse the key.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            return _srv;
        }
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeyBout, out string raw))
        {
            return null;
        }
        // When the key text matches the last parse, the cached Luta is returned. On a client copy
        // NoEstado stays 0, because it is not part of the serialized text.
        if (raw == _boutRaw)
        {
            return _boutCache;
        }
        Luta luta = Luta.Parse(raw);
        _boutRaw = raw;
        _boutCache = luta;
        return luta;
    }

    /// <summary>
    /// Reads the key even on the server, bypassing _srv. LimpaPendente needs this after a restart,
    /// when _srv is still null but the key survived.
    /// </summary>
    private static Luta DaChave()
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeyBout, out string raw))
        {
            return null;
        }
        return Luta.Parse(raw);
    }

    /// <summary>
    /// Memory and key are updated together, so clients see a new bout or the switch to fighting at
    /// once rather than on the next period.
    /// </summary>
    private static void Grava(Luta l)
    {
        _srv = l;
        ZoneSystem.instance?.SetGlobalKey($"{KeyBout} {l.Serialize()}");
    }

    /// <summary>
    /// Ending a bout also forgets who was sent back, so _voltou applies per bout.
    /// </summary>
    private static void Apaga()
    {
        _srv = null;
        _voltou.Clear();
        ZoneSystem.instance?.RemoveGlobalKey(KeyBout);
    }

    internal static bool EhLutador(Character c)
    {
        // True only for a player whose own ZDO names the current bout, who stands inside the
        // arena, while that bout is fighting. The countdown, a stale id from an older bout or
        // stepping outside all give false.
        if (c is not Player || c.m_nview == null || !c.m_nview.IsValid())
        {
            return false;
        }
        int id = c.m_nview.GetZDO().GetInt(ZdoBout, 0);
        if (id == 0)
        {
            return false;
        }
        if (!ArenaSystem.Dentro(c.transform.position))
        {
            return false;
        }
        Luta l = Atual();
        return l != null && l.Id == id && l.Estado == EstadoLutando;
    }

    /// <summary>
    /// Queue entries are "uid:escapedName:floor" strings in join order. The server reads the key
    /// once into _fila and then serves copies, so callers may edit the list but must call GravaFila
    /// to commit. Clients always parse the key.
    /// </summary>
    private static List<string> LeFila()
    {
        bool srv = ZNet.instance != null && ZNet.instance.IsServer();
        if (srv && _fila != null)
        {
            return new List<string>(_fila);
        }
        var fila = new List<string>();
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(KeyQueue, out string raw))
        {
            // Empty segments are skipped, so an empty or missing value gives an empty list.
            foreach (string e in (raw ?? "").Split(';'))
            {
                if (e.Length > 0)
                {
                    fila.Add(e);
                }
            }
        }
        if (srv)
        {
            _fila = new List<string>(fila);
        }
        return fila;
    }

    /// <summary>
    /// An empty queue removes the key instead of writing an empty value; LeFila treats both cases
    /// the same.
    /// </summary>
    private static void GravaFila(List<string> fila)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            _fila = new List<string>(fila);
        }
        if (fila.Count == 0)
        {
            ZoneSystem.instance?.RemoveGlobalKey(KeyQueue);
            return;
        }
        ZoneSystem.instance?.SetGlobalKey($"{KeyQueue} {string.Join(";", fila)}");
    }

    /// <summary>
    /// Field parsers for queue entries. A bad uid gives 0, a missing or bad floor gives 1, and a
    /// missing name gives "?". Example: "42:x:5" gives uid 42, name x and floor 5, while "42:x"
    /// gives floor 1.
    /// </summary>
    private static long UidDe(string entrada)
    {
        string[] p = entrada.Split(':');
        return p.Length >= 1 && long.TryParse(p[0], out long uid) ? uid : 0;
    }

    private static int AndarDe(string entrada)
    {
        string[] p = entrada.Split(':');
        return p.Length >= 3 && int.TryParse(p[2], out int andar) ? andar : 1;
    }

    private static string NomeDe(string entrada)
    {
        string[] p = entrada.Split(':');
        return p.Length >= 2 ? Social.Clan.Unesc(p[1]) : "?";
    }

    internal static int NaFila()
    {
        return LeFila().Count;
    }

    internal static bool EstouNaFila(long uid)
    {
        foreach (string entrada in LeFila())
        {
            if (UidDe(entrada) == uid)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each registration is tried separately. If one throws, it is logged and the other is still
    /// registered.
    /// </summary>
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        try
        {
            ZRoutedRpc.instance.Register<string>(Rpc, OnOp);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Arena] registro de '{Rpc}' ja existia: {e.Message}");
        }
        try
        {
            ZRoutedRpc.instance.Register<string>(RpcReply, OnReply);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Arena] registro de '{RpcReply}' ja existia: {e.Message}");
        }
    }

    /// <summary>
    /// Sends "op|uid|escapedName" with the local player's uid and name; without a local player
    /// nothing is sent. On the host the package goes straight to OnOp with sender 0, which is
    /// treated as a local call and skips the identity check.
    /// </summary>
    private static void Pede(string op)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        Player me = Player.m_localPlayer;
        if (me == null)
        {
            return;
        }
        string pkg = $"{op}|{Social.Clan.MyUid}|{Social.Clan.Esc(me.GetPlayerName())}";
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            OnOp(0, pkg);
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc, pkg);
    }

    internal static void EntrarNaFila()
    {
        Pede("fila");
    }

    internal static void SairDaFila()
    {
        Pede("sair");
    }

    /// <summary>Manda uma operacao crua, sem pre-codificar como o cliente faz. Teste.</summary>
    internal static void TesteOpCru(string pkg)
    {
        // Same routing as Pede, but the package is sent exactly as given, so OnOp's parsing and
        // identity rules see what the caller wrote.
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            OnOp(0, pkg);
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), Rpc, pkg);
    }

    /// <summary>
    /// Uids in queue order, with 0 for an entry whose uid does not parse.
    /// </summary>
    internal static List<long> TesteFila()
    {
        var fila = new List<long>();
        foreach (string e in LeFila())
        {
            fila.Add(UidDe(e));
        }
        return fila;
    }

    internal static void TesteLimpaFila()
    {
        GravaFila(new List<string>());
    }

    /// <summary>
    /// Every operation enters the server here. The order matters: parse, prove identity, bind the
    /// route, record the character, then dispatch. Any exception is caught, so a bad package ends
    /// in a log line.
    /// </summary>
    private static void OnOp(long sender, string pkg)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
            {
                return;
            }
            if (!ArenaSystem.Enabled || string.IsNullOrEmpty(pkg))
            {
                return;
            }
            // At least three fields are needed and extra ones are ignored. A uid that is 0 or does
            // not parse is dropped, and an empty name becomes "?".
            string[] p = pkg.Split('|');
            if (p.Length < 3)
            {
                return;
            }
            string op = p[0];
            if (!long.TryParse(p[1], out long uid) || uid == 0)
            {
                return;
            }
            string nome = Social.Clan.Unesc(p[2]);
            if (string.IsNullOrEmpty(nome))
            {
                nome = "?";
            }
            // O uid passado precisa confirmar pelo personagem que esta na outra ponta do peer.
            if (sender != 0)
            {
                // Example: peer 77 sends uid 42 but its character ZDO says 43, so the package is
                // refused. If peer 77 has no character yet, uid 42 is accepted only when an
                // earlier operation already bound 42 to 77.
                long provado = UidProvado(sender);
                if (provado != 0)
                {
                    if (provado != uid)
                    {
                        Plugin.Log.LogWarning(
                            $"[Arena] operacao recusada: o peer {sender} se disse {uid}, "
                            + $"mas o personagem dele e do jogador {provado}."
                        );
                        return;
                    }
                }
                else if (!_rota.TryGetValue(uid, out long anterior) || anterior != sender)
                {
                    // Sem prova de identidade, so aceito um uid que ja ficou ligado a esta rota
                    // numa operacao anterior.
                    Plugin.Log.LogInfo(
                        $"[Arena] operacao de {uid} (peer {sender}) sem identidade conferivel; ignorada."
                    );
                    return;
                }
            }
            // Sender 0 always passes here; a remote peer claiming the host's uid stops here.
            if (!Vincula(uid, sender))
            {
                return;
            }
            // Remembering the character lets Morto read the body later, through ZdoDoJogador.
            if (sender != 0)
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer != null && peer.m_characterID != ZDOID.None)
                {
                    _corpo[uid] = peer.m_characterID;
                }
            }

            // Unknown op names fall through with no effect.
            switch (op)
            {
                case "fila":
                    Enfileira(uid, nome, sender);
                    break;
                case "sair":
                    Desenfileira(uid, sender);
                    break;
                case "morri":
                    Morreu(uid);
                    break;
                case "volto":
                    Voltou(uid);
                    break;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[Arena] operacao descartada: {e.Message}");
        }
    }

    /// <summary>
    /// Replies go to the peer that asked. Sender 0 means the request was local, so the text is
    /// handled in this process.
    /// </summary>
    private static void Responde(long sender, string texto)
    {
        if (sender == 0)
        {
            // O host ja exibe o texto em OnReply, mesmo caminho do de um cliente.
            OnReply(0, texto);
            return;
        }
        ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcReply, texto);
    }

    /// <summary>
    /// Entrega as mensagens guardadas em OnReply quando nao havia personagem para recebe-las.
    /// </summary>
    internal static void DrenaPendentes()
    {
        // The list is copied and cleared before the replay, so the loop never iterates the list
        // that OnReply adds to.
        if (_pendentes.Count == 0 || Player.m_localPlayer == null)
        {
            return;
        }
        var itens = new List<string>(_pendentes);
        _pendentes.Clear();
        Plugin.Log.LogInfo($"[Arena] entregando {itens.Count} mensagem(ns) que chegaram enquanto eu estava morto.");
        foreach (string t in itens)
        {
            OnReply(0, t);
        }
    }

    /// <summary>
    /// Handles every server text on the client, chosen by prefix. "entrar:id:x,y,z:1" moves the
    /// player to the ring (id 0 means removal), "fim:" ends the bout and shows the rest, "ouro:n"
    /// pays gold, and any other text is shown as is.
    /// </summary>
    private static void OnReply(long sender, string texto)
    {
        if (!ArenaSystem.Enabled || string.IsNullOrEmpty(texto))
        {
            return;
        }
        // Uma mensagem de arena so vale se veio do servidor de fato.
        if (sender != 0 && ZRoutedRpc.instance != null && sender != ZRoutedRpc.instance.GetServerPeerID())
        {
            Plugin.Log.LogWarning(
                $"[Arena] mensagem de arena recusada: veio do peer {sender}, nao do servidor."
            );
            return;
        }
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            // Morri e o respawn nao chegou. A ficha ja mudou no servidor; guardo para entregar na
            // volta, so se for sobre a luta (entrar/sair nao fazem sentido para morto).
            if (texto.StartsWith("fim:", StringComparison.Ordinal)
                || texto.StartsWith("ouro:", StringComparison.Ordinal))
            {
                _pendentes.Add(texto);
                Plugin.Log.LogInfo($"[Arena] sem personagem agora; '{texto}' guardado para a volta.");
            }
            return;
        }
        // Example: "entrar:7:100.5,32,-7.25:1" sets MinhaLuta to 7, marks the character's ZDO,
        // aims the teleport at (100.5, 32, -7.25) and heals on arrival. A malformed position drops
        // the whole command, while a bad id becomes 0.
        if (texto.StartsWith("entrar:", StringComparison.Ordinal))
        {
            string[] p2 = texto.Split(':');
            if (p2.Length < 3)
            {
                return;
            }
            int idLuta = int.TryParse(p2[1], out int n) ? n : 0;
            string[] xyz = p2[2].Split(',');
            if (xyz.Length != 3)
            {
                return;
            }
            if (!float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx))
            {
                return;
            }
            if (!float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
            {
                return;
            }
            if (!float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float dz))
            {
                return;
            }
            var dest = new Vector3(dx, dy, dz);
            MinhaLuta = idLuta;
            MarcaZdo(p, idLuta);
            // The target is raised 0.6 above the sent point. The deadline allows 30 s of retries
            // through ClientTickVolta if the first TeleportTo is refused.
            _tpDestino = dest + Vector3.up * 0.6f;
            _tpCurar = p2.Length > 3 && p2[3] == "1";
            _tpLuta = idLuta;
            _tpAte = UnityEngine.Time.time + 30f;
            TentaTeleporte(p);
            return;
        }
        if (texto.StartsWith("fim:", StringComparison.Ordinal))
        {
            // Clears the bout marker, so EhLutador and the rejoin check stop treating this
            // character as a fighter. Substring(4) drops the "fim:" prefix.
            MinhaLuta = 0;
            MarcaZdo(p, 0);
            p.Message(MessageHud.MessageType.Center, texto.Substring(4));
            return;
        }
        if (texto.StartsWith("ouro:", StringComparison.Ordinal))
        {
            // Ouro pela vitoria na arena, em mensagem separada, nunca dentro do texto de resultado.
            _ = int.TryParse(texto.Substring(5), out int ouro);
            if (ouro > 0)
            {
                ValheimMMO.Progression.KillXpNetwork.GiveGoldPublic(p, ouro, $"+{ouro} moedas pela vitoria");
            }
            return;
        }
        p.Message(MessageHud.MessageType.Center, texto);
    }

    /// <summary>
    /// Called once from OnReply, then every client tick while _tpAte is set. A refused TeleportTo
    /// keeps the deadline for another try; success clears it, so the heal and the message happen
    /// once.
    /// </summary>
    private static void TentaTeleporte(Player p)
    {
        if (_tpAte <= 0 || p == null)
        {
            return;
        }
        if (Time.time > _tpAte)
        {
            Plugin.Log.LogWarning(
                "[Arena] o jogo nao aceitou o teleporte para o ringue em 30 s; desistindo."
            );
            _tpAte = 0f;
            return;
        }
        if (!p.TeleportTo(_tpDestino, Quaternion.LookRotation(Vector3.forward), true))
        {
            return;
        }
        _tpAte = 0f;
        if (_tpCurar)
        {
            p.Heal(p.GetMaxHealth(), false);
            p.AddStamina(p.GetMaxStamina());
        }
        p.Message(MessageHud.MessageType.Center, _tpLuta == 0 ? "Retirando voce da arena..." : "Para o ringue!");
    }

    /// <summary>Zdo e da conta do dono. Marca qual luta o personagem atual representa.</summary>
    private static void MarcaZdo(Player p, int id)
    {
        // Only the owner may write the ZDO; on a non-owner the marker is left unchanged.
        if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
        {
            return;
        }
        p.m_nview.GetZDO().Set(ZdoBout, id);
    }

    /// <summary>
    /// Refuses while the tower is not ready, while the player is in the current bout, or when the
    /// player is already queued. The entry stores the floor from the player's record at join time,
    /// and pairing uses that stored floor.
    /// </summary>
    private static void Enfileira(long uid, string nome, long sender)
    {
        if (!ArenaSystem.Caixa(out _))
        {
            Responde(sender, "A torre ainda nao esta pronta.");
            return;
        }
        Luta atual = Atual();
        if (atual != null && atual.Tem(uid))
        {
            Responde(sender, "Voce ja esta em uma luta.");
            return;
        }
        if (EstouNaFila(uid))
        {
            Responde(sender, "Voce ja esta na fila.");
            return;
        }
        ArenaSystem.Ficha f = ArenaSystem.FichaDe(uid);
        List<string> fila = LeFila();
        fila.Add($"{uid}:{Social.Clan.Esc(nome)}:{f.Andar}");
        GravaFila(fila);
        Responde(sender, $"Na fila, andar {f.Andar} (bloco {ArenaSystem.BlocoDe(f.Andar)}). Aguardando oponente do mesmo bloco.");
        Plugin.Log.LogInfo($"[Arena] {nome} entrou na fila (andar {f.Andar}); fila com {fila.Count}.");
    }

    /// <summary>
    /// Removes every entry for the uid. The key is rewritten only when something was removed.
    /// </summary>
    private static void Desenfileira(long uid, long sender)
    {
        List<string> fila = LeFila();
        int antes = fila.Count;
        fila.RemoveAll(e => UidDe(e) == uid);
        if (fila.Count == antes)
        {
            Responde(sender, "Voce nao estava na fila.");
            return;
        }
        GravaFila(fila);
        Responde(sender, "Voce saiu da fila.");
    }

    /// <summary>
    /// Runs on the server at most once per accumulated second, and periodo is the real elapsed
    /// time. Example: ticks of 0.4 s fire on the third tick with periodo 1.2, which is then added
    /// to NoEstado.
    /// </summary>
    internal static void ServerTick(float dt)
    {
        if (!ArenaSystem.Enabled)
        {
            return;
        }
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
        {
            return;
        }
        _t += dt;
        if (_t < 1f)
        {
            return;
        }
        float periodo = _t;
        _t = 0;

        // Boot runs only on the first period, so the queue and the id counter are loaded, and a
        // bout left in the key is annulled, before any pairing.
        if (!_bootOk)
        {
            _bootOk = true;
            BootServidor();
        }

        // Grava uma vez por periodo, nao a cada dano que altera o tempo da luta.
        if (_srv != null)
        {
            ZoneSystem.instance.SetGlobalKey($"{KeyBout} {_srv.Serialize()}");
        }

        // Pairing happens only while no bout exists, so at most one bout runs at a time.
        Luta l = Atual();
        if (l == null)
        {
            PodaFila();
            TentaParear();
            return;
        }
        // On the server l is _srv itself, so this sum carries over between ticks.
        l.NoEstado += periodo;
        if (l.Estado != EstadoContagem && l.Estado != EstadoLutando)
        {
            Plugin.Log.LogWarning($"[Arena] luta {l.Id} com estado desconhecido ({l.Estado}); descartada.");
            Apaga();
            return;
        }
        if (l.Estado == EstadoContagem)
        {
            if (Ausente(l.UidA) || Ausente(l.UidB))
            {
                Anula(l, "um dos lutadores saiu antes de comecar");
                return;
            }
            // The countdown lasts the configured seconds but never less than 3; a setting of 1
            // still waits 3 s. When it ends, Inicio is reset to the server time at which the fight
            // begins.
            int contagem = Mathf.Max(3, Config.ModConfig.ArenaCountdownSeconds.Value);
            if (l.NoEstado >= contagem)
            {
                l.Estado = EstadoLutando;
                l.Inicio = ZNet.instance.GetTimeSeconds();
                l.NoEstado = 0;
                Grava(l);
                Anuncia($"{l.NomeA} x {l.NomeB} -- LUTEM!");
                Plugin.Log.LogInfo($"[Arena] luta {l.Id} comecou: {l.NomeA} x {l.NomeB} (andar {l.Andar}).");
            }
            return;
        }
        if (l.Estado == EstadoLutando)
        {
            // Knockout read from the ZDOs is checked before absence, so when both apply in the
            // same period the bout ends by knockout. A double knockout annuls the bout.
            long caiu = QuemCaiu(l);
            if (caiu == -1)
            {
                Anula(l, "nocaute duplo");
                return;
            }
            if (caiu != 0)
            {
                Decide(l, l.Outro(caiu), caiu, "por nocaute");
                return;
            }
            // A fighter whose peer is gone forfeits. If both are gone in the same period, A is
            // checked first, so B wins.
            if (Ausente(l.UidA))
            {
                Decide(l, l.UidB, l.UidA, "por desistencia");
                return;
            }
            if (Ausente(l.UidB))
            {
                Decide(l, l.UidA, l.UidB, "por desistencia");
                return;
            }
            // The time limit is the configured value, but never less than 30 s. Reaching it annuls
            // the bout with no floor change.
            if (l.NoEstado >= Mathf.Max(30, Config.ModConfig.ArenaBoutMaxSeconds.Value))
            {
                Anula(l, "tempo esgotado");
            }
        }
    }

    /// <summary>
    /// O jogador saiu da partida, de modo que nao conta como presente para julgamento. O host nao
    /// aparece no mapa de rotas, e por isso conta sempre como presente.
    /// </summary>
    private static bool Ausente(long uid)
    {
        // Without ZNet everyone counts as absent. Example: an entry whose uid parsed as 0 never
        // matches the host and has no route, so PodaFila removes it.
        if (ZNet.instance == null)
        {
            return true;
        }
        if (EhOHost(uid))
        {
            return false;
        }
        return RotaDe(uid) == 0;
    }

    /// <summary>
    /// Returns -1 when both fighters are dead, the fallen uid when one is, and 0 otherwise.
    /// </summary>
    private static long QuemCaiu(Luta l)
    {
        // Luta de teste e auto-luta: A e B sao o mesmo uid, e a mesma ZDO valeria para os dois.
        bool espelho = l.UidB == l.UidA;
        bool morreuA = Morto(l.UidA);
        bool morreuB = !espelho && Morto(l.UidB);
        if (morreuA && morreuB)
        {
            return -1;
        }
        if (morreuA)
        {
            return l.UidA;
        }
        if (morreuB)
        {
            return l.UidB;
        }
        return 0;
    }

    /// <summary>
    /// Se o personagem do jogador esta morto ou sem vida, pela ZDO conhecida dele.
    /// </summary>
    private static bool Morto(long uid)
    {
        // A body that cannot be found counts as alive, so that player is judged by presence and
        // the time limit instead.
        ZDO zdo = ZdoDoJogador(uid);
        if (zdo == null)
        {
            return false;
        }
        if (zdo.GetBool(ZDOVars.s_dead, false))
        {
            return true;
        }
        // A health default of -1 means the value is not set, which is not death. At 0.01 or below
        // the player counts as down even before s_dead is set.
        float vida = zdo.GetFloat(ZDOVars.s_health, -1f);
        return vida >= 0 && vida <= 0.01f;
    }

    /// <summary>
    /// O ultimo corpo conhecido deste jogador, para ler s_dead se ele morrer.
    /// </summary>
    private static ZDO ZdoDoJogador(long uid)
    {
        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return null;
        }
        // The host's body is the local player's ZDO, which never goes through _rota.
        if (EhOHost(uid) && Player.m_localPlayer != null && Player.m_localPlayer.m_nview != null)
        {
            return Player.m_localPlayer.m_nview.GetZDO();
        }
        // Refreshing _corpo from the live peer follows a respawn to the new character. If the peer
        // is gone, the last stored ZDOID is still used.
        long rota = RotaDe(uid);
        if (rota != 0)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(rota);
            if (peer != null && peer.m_characterID != ZDOID.None)
            {
                _corpo[uid] = peer.m_characterID;
            }
        }
        if (!_corpo.TryGetValue(uid, out ZDOID id) || id == ZDOID.None)
        {
            return null;
        }
        return ZDOMan.instance.GetZDO(id);
    }

    /// <summary>Chamado de <see cref="ArenaPatch"/> quando o proprio jogador morre na luta.</summary>
    internal static void AvisaMorte()
    {
        // Goes through Pede like any operation, host included; Morreu ignores it outside a
        // fighting bout.
        Pede("morri");
    }

    // ---------- respawn na volta ----------

    private static void Voltou(long uid)
    {
        // Server side of a rejoin request. It acts only for a fighter of a bout in countdown or
        // fighting, only once per bout, and only when the body is not already marked for this bout
        // and inside the arena. A goes back to Entrada and B to EntradaB, without healing; if
        // there is no entry point, _voltou is not set and a later request can try again.
        Luta l = Atual();
        if (l == null || !l.Tem(uid))
        {
            return;
        }
        if (l.Estado != EstadoContagem && l.Estado != EstadoLutando)
        {
            return;
        }
        if (_voltou.Contains(uid))
        {
            return; // uma volta por luta basta
        }
        // Quem ja esta no ringue, marcado com esta luta, nao precisa ser devolvido.
        ZDO zdo = ZdoDoJogador(uid);
        if (zdo != null)
        {
            bool entrou = zdo.GetInt(ZdoBout, 0) == l.Id;
            bool dentro = ArenaSystem.Dentro(zdo.GetPosition());
            if (entrou && dentro)
            {
                return;
            }
        }
        Vector3 entrada;
        bool temEntrada = uid == l.UidA
            ? ArenaSystem.Entrada(out entrada)
            : ArenaSystem.EntradaB(out entrada);
        if (!temEntrada)
        {
            return;
        }
        _voltou.Add(uid);
        MandaEntrar(uid, l.Id, entrada, curar: false);
        Plugin.Log.LogInfo(
            $"[Arena] {l.NomeDe(uid)} voltou para a luta {l.Id}; devolvido ao ringue (sem cura)."
        );
    }

    /// <summary>Chamado na cena do jogo. O cliente pergunta se o personagem deve voltar a uma luta
    /// em curso.</summary>
    internal static void ChecaVolta()
    {
        if (!ArenaSystem.Enabled)
        {
            return;
        }
        // Starts up to 8 attempts, one per second, which ClientTickVolta drives.
        _tentaVoltar = 8; // ~ate 8 s, para a chave ter tempo de chegar
        _voltarT = 0;
    }

    internal static void ClientTickVolta(float dt)
    {
        // Teleport retries run every tick, whatever the rejoin counter says.
        if (_tpAte > 0)
        {
            TentaTeleporte(Player.m_localPlayer);
        }
        if (_tentaVoltar <= 0)
        {
            return;
        }
        _voltarT += dt;
        if (_voltarT < 1f)
        {
            return;
        }
        _voltarT = 0f;
        Player p = Player.m_localPlayer;
        // Ticks without a character still use up an attempt, so a long load ends the attempts
        // after about 8 s.
        if (p == null)
        {
            _tentaVoltar--;
            return;
        }
        Luta l = Atual();
        // Stops for good when there is no active bout for this player, or when MinhaLuta already
        // matches it because an "entrar" for this bout arrived.
        if (l == null || !l.Tem(Social.Clan.MyUid) || l.Estado != EstadoContagem && l.Estado != EstadoLutando)
        {
            _tentaVoltar = 0;
            return;
        }
        if (MinhaLuta == l.Id)
        {
            _tentaVoltar = 0;
            return;
        }
        _tentaVoltar--;
        Pede("volto");
    }

    private static void Morreu(long uid)
    {
        // A death reported by the client itself, which counts only while fighting. If ServerTick
        // already decided from the ZDO, Atual is null and this does nothing.
        Luta l = Atual();
        if (l == null || l.Estado != EstadoLutando || !l.Tem(uid))
        {
            return;
        }
        Decide(l, l.Outro(uid), uid, "por nocaute");
    }

    /// <summary>Tira da fila quem se desconectou.</summary>
    private static void PodaFila()
    {
        // Runs only while no bout exists. It drops entries of players with no live route and keeps
        // the host's.
        List<string> fila = LeFila();
        if (fila.Count == 0)
        {
            return;
        }
        int antes = fila.Count;
        fila.RemoveAll(e => Ausente(UidDe(e)));
        if (fila.Count == antes)
        {
            return;
        }
        GravaFila(fila);
        Plugin.Log.LogInfo($"[Arena] fila: {antes - fila.Count} entrada(s) de jogador desconectado removida(s).");
    }

    private static void TentaParear()
    {
        // Takes the first pair in queue order whose floors fall in the same block and whose uids
        // differ. Example: with entries 0, 1 and 2, where 0 and 1 are in different blocks and 0
        // and 2 share one, 0 is paired with 2 and 1 keeps waiting.
        List<string> fila = LeFila();
        if (fila.Count < 2)
        {
            // Modo de teste local, quando a fila so tem uma pessoa.
            if (fila.Count == 1 && Config.ModConfig.ArenaDebugSolo.Value)
            {
                ParearSolo(fila[0]);
            }
            return;
        }
        for (int i = 0; i < fila.Count; i++)
        {
            for (int j = i + 1; j < fila.Count; j++)
            {
                if (ArenaSystem.BlocoDe(AndarDe(fila[i])) != ArenaSystem.BlocoDe(AndarDe(fila[j])))
                {
                    continue;
                }
                if (UidDe(fila[i]) == UidDe(fila[j]))
                {
                    continue;
                }
                Pareia(fila[i], fila[j]);
                return;
            }
        }
    }

    // ---------- luta de teste ----------

    /// <summary>Luta espelho, eu contra eu, por Config.ModConfig.ArenaDebugSolo.</summary>
    private static void ParearSolo(string entrada)
    {
        // The single player is both A and B; QuemCaiu, Decide and Anula recognize this case by the
        // equal uids.
        if (!ArenaSystem.Entrada(out Vector3 exato))
        {
            return;
        }

        long uid = UidDe(entrada);
        var b = new Luta
        {
            Id = ProximoId(),
            UidA = uid,
            UidB = uid,
            NomeA = NomeDe(entrada),
            NomeB = NomeDe(entrada),
            Andar = AndarDe(entrada),
            Estado = EstadoContagem,
            Inicio = ZNet.instance.GetTimeSeconds()
        };
        Grava(b);
        // The whole queue is cleared, since in this case it holds only this entry.
        GravaFila(new List<string>());
        // Teleporta o solista para o mesmo ponto de entrada usado por um pareamento normal.
        MandaEntrar(uid, b.Id, exato);
        Plugin.Log.LogInfo($"[Arena] luta {b.Id} (DebugSolo) criada para {b.NomeA}.");
    }


    private static void Pareia(string ea, string eb)
    {
        // Without both arrival points nothing changes: the pair stays queued and is tried again
        // next period. The bout floor is the higher of the two; floors 4 and 6 give a floor-6
        // bout.
        if (!ArenaSystem.Entrada(out Vector3 entrada) || !ArenaSystem.EntradaB(out Vector3 entradaB))
        {
            Plugin.Log.LogWarning("[Arena] pontos de chegada nao gravados; pareamento abortado.");
            return;
        }
        var l = new Luta
        {
            Id = ProximoId(),
            UidA = UidDe(ea),
            NomeA = NomeDe(ea),
            UidB = UidDe(eb),
            NomeB = NomeDe(eb),
            Andar = Mathf.Max(AndarDe(ea), AndarDe(eb)),
            Estado = EstadoContagem,
            Inicio = ZNet.instance.GetTimeSeconds()
        };
        Grava(l);
        // Rereads the queue after Grava and removes both fighters by uid. Entering a new bout
        // heals by default.
        List<string> fila = LeFila();
        fila.RemoveAll(e => UidDe(e) == l.UidA || UidDe(e) == l.UidB);
        GravaFila(fila);
        MandaEntrar(l.UidA, l.Id, entrada);
        MandaEntrar(l.UidB, l.Id, entradaB);
        Anuncia($"Torre Celestial, andar {l.Andar}: {l.NomeA} x {l.NomeB}!");
        Plugin.Log.LogInfo($"[Arena] luta {l.Id} criada: {l.NomeA} x {l.NomeB} (andar {l.Andar}).");
    }

    /// <summary>
    /// Loads the last id from KeyNext once per session. A missing, unparsable or non-positive value
    /// leaves the counter at 0, so ids start at 1.
    /// </summary>
    private static void ProximoIdSemeia()
    {
        if (_proximoId != 0)
        {
            return;
        }
        if (ZoneSystem.instance != null
            && ZoneSystem.instance.GetGlobalKey(KeyNext, out string raw)
            && int.TryParse(raw, out int ult) && ult > 0)
        {
            _proximoId = ult;
        }
    }

    private static int ProximoId()
    {
        // Ids count up from the seeded value and are saved at once, so a restart continues the
        // sequence; if KeyNext holds 41, the next bout is 42. Near int.MaxValue or below 0 the
        // counter restarts, giving 1, so id 0 is never issued and keeps meaning "no bout".
        ProximoIdSemeia();
        if (_proximoId >= int.MaxValue - 1 || _proximoId < 0)
        {
            _proximoId = 0;
        }
        _proximoId++;
        ZoneSystem.instance?.SetGlobalKey($"{KeyNext} {_proximoId}");
        return _proximoId;
    }

    private static void MandaEntrar(long uid, int id, Vector3 dest, bool curar = true)
    {
        // Coordinates use the invariant culture with at most two decimals, so the client parses
        // them with a dot separator. Example: (100.5, 32, -7.25) for bout 7 with healing becomes
        // "entrar:7:100.5,32,-7.25:1".
        Manda(uid, string.Format(
            CultureInfo.InvariantCulture, "entrar:{0}:{1:0.##},{2:0.##},{3:0.##}:{4}",
            id, dest.x, dest.y, dest.z, curar ? 1 : 0));
    }

    private static void Manda(long uid, string texto)
    {
        // The host gets the text locally, and a connected peer gets it by RPC on its stored route.
        // For anyone else the text is logged and dropped; storing texts for later happens only on
        // a receiving client with no character.
        if (EhOHost(uid))
        {
            OnReply(0, texto);
            return;
        }
        long rota = RotaDe(uid);
        if (rota != 0)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(rota, RpcReply, texto);
            return;
        }
        Plugin.Log.LogInfo($"[Arena] jogador {uid} nao esta conectado; mensagem '{texto}' descartada.");
    }

    /// <summary>
    /// Envia um texto de resultado a um jogador, pelo mesmo caminho de Manda.
    /// </summary>
    private static void MandaTexto(long uid, string texto)
    {
        Manda(uid, texto);
    }

    private static void Anuncia(string texto)
    {
        // Uses the game's ShowMessage RPC to every peer, shown at the screen center.
        ZRoutedRpc.instance?.InvokeRoutedRPC(
            ZRoutedRpc.Everybody, "ShowMessage", (int)MessageHud.MessageType.Center, texto);
    }

    private static void Decide(Luta l, long vencedor, long perdedor, string como)
    {
        // vencedor == perdedor e a luta de teste: conta so como derrota, sem ouro e sem anuncio.
        if (vencedor == perdedor)
        {
            ArenaSystem.Ficha fa = ArenaSystem.FichaDe(perdedor);
            int subiu0 = fa.Andar;
            ArenaSystem.AplicaDerrota(fa);
            ArenaSystem.GravaFicha(perdedor, fa);
            Apaga();
            MandaTexto(perdedor, $"fim:Luta de teste: voce caiu. Andar {subiu0} -> {fa.Andar}.");
            AtualizaSalao(perdedor, l.NomeDe(perdedor), fa);
            Plugin.Log.LogInfo(
                $"[Arena] luta {l.Id} (solo) decidida: derrota, andar {subiu0} -> {fa.Andar}.");
            return;
        }
        ArenaSystem.Ficha f = ArenaSystem.FichaDe(vencedor);
        ArenaSystem.Ficha p = ArenaSystem.FichaDe(perdedor);
        // subiu keeps the winner's floor before AplicaVitoria; the announcement and the result
        // text use it. The prize depends on the bout's floor, which is the higher of the two
        // fighters' floors.
        int subiu = f.Andar;
        ArenaSystem.AplicaVitoria(f);
        ArenaSystem.AplicaDerrota(p);
        ArenaSystem.GravaFicha(vencedor, f);
        ArenaSystem.GravaFicha(perdedor, p);

        int premio = ArenaSystem.Premio(l.Andar);

        Apaga();
        MandaTexto(vencedor, $"fim:Vitoria {como}! Andar {subiu} -> {f.Andar}.");
        // The prize goes as a separate "ouro:" text after the result, so OnReply pays it apart
        // from the shown message.
        if (premio > 0)
        {
            // Formato proprio: o cliente formata o valor quando recebe.
            MandaTexto(vencedor, $"ouro:{premio}");
        }
        MandaTexto(perdedor, $"fim:Derrota {como}. Andar -> {p.Andar}.");
        Anuncia($"{l.NomeDe(vencedor)} venceu no andar {subiu}!");

        Plugin.Log.LogInfo($"[Arena] luta {l.Id} decidida {como}: {l.NomeDe(vencedor)} venceu " +
                           $"(andar {subiu} -> {f.Andar}, premio {premio}); " +
                           $"{l.NomeDe(perdedor)} caiu para {p.Andar}.");
        // Both hall rows are updated after messaging, and each call rereads and rewrites the whole
        // hall key.
        AtualizaSalao(vencedor, l.NomeDe(vencedor), f);
        AtualizaSalao(perdedor, l.NomeDe(perdedor), p);
    }

    private static void Anula(Luta l, string motivo)
    {
        // Annulling sends one text per distinct fighter and changes no records; the bout is
        // removed last.
        MandaTexto(l.UidA, $"fim:Luta anulada ({motivo}). Nenhum andar mudou.");
        if (l.UidB != l.UidA)
        {
            MandaTexto(l.UidB, $"fim:Luta anulada ({motivo}). Nenhum andar mudou.");
        }
        Plugin.Log.LogInfo($"[Arena] luta {l.Id} anulada: {motivo}.");
        Apaga();
    }

    private static void BootServidor()
    {
        // The order is: seed the records, load the queue into _fila, seed the id counter, then
        // annul any bout left in the key from before.
        ArenaSystem.SemeiaFichas();
        LeFila();
        ProximoIdSemeia();
        LimpaPendente();
    }

    /// <summary>
    /// Uma luta que sobreviveu ao reboot do servidor e anulada, e os lutadores dela saem da fila.
    /// </summary>
    private static void LimpaPendente()
    {
        // Uses DaChave because _srv is still null right after boot. The bout's fighters are
        // removed from the queue without any message.
        Luta restante = DaChave();
        if (restante == null)
        {
            return;
        }
        Plugin.Log.LogInfo(
            $"[Arena] luta {restante.Id} ({restante.NomeA} x {restante.NomeB}) estava pendurada do boot anterior; anulada.");
        Apaga();
        List<string> fila = LeFila();
        int antes = fila.Count;
        fila.RemoveAll(e => UidDe(e) == restante.UidA || UidDe(e) == restante.UidB);
        if (fila.Count != antes)
        {
            GravaFila(fila);
        }
    }

    /// <summary>
    /// Operacao de administracao que encerra a luta em curso e tira os lutadores da arena.
    /// </summary>
    internal static void Descarta(string motivo)
    {
        // Only the server ends a bout. If the tower has a base, each distinct fighter is first
        // sent out of the ring with bout id 0 (which clears the marker) and no healing, to an
        // offset of (0, 1, -6) from the base. Then each gets the annul text. Records do not
        // change, and the whole queue is emptied.
        if (ZoneSystem.instance == null)
        {
            return;
        }
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            Plugin.Log.LogWarning("[Arena] pedido de descarte ignorado: so o servidor encerra luta.");
            return;
        }
        Luta l = Atual();
        if (l != null)
        {
            bool fundacao = ArenaSystem.Founded(out Vector3 nada);
            foreach (long lutador in l.UidB == l.UidA ? new[] { l.UidA } : new[] { l.UidA, l.UidB })
            {
                if (fundacao)
                {
                    MandaEntrar(lutador, 0, nada + new Vector3(0f, 1f, -6f), curar: false);
                }
                MandaTexto(lutador, "fim:Luta anulada (" + motivo + ")." );
            }
            Plugin.Log.LogInfo($"[Arena] luta {l.Id} anulada: {motivo}; lutadores devolvidos a base da torre.");
        }
        Apaga();
        GravaFila(new List<string>());
    }

    internal static List<Linha> Salao()
    {
        // Hall entries are "uid:escapedName:floor:wins:losses", joined by ';'. Entries with fewer
        // than five fields are skipped, unparsable numbers become 0, and rows come back sorted by
        // floor, highest first.
        var lista = new List<Linha>();
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeyHall, out string raw))
        {
            return lista;
        }
        foreach (string e in (raw ?? "").Split(';'))
        {
            if (e.Length == 0)
            {
                continue;
            }
            string[] p = e.Split(':');
            if (p.Length < 5)
            {
                continue;
            }
            var x = new Linha { Nome = Social.Clan.Unesc(p[1]) };
            long.TryParse(p[0], out x.Uid);
            int.TryParse(p[2], out x.Andar);
            int.TryParse(p[3], out x.V);
            int.TryParse(p[4], out x.D);
            lista.Add(x);
        }
        lista.Sort((x, y) => y.Andar.CompareTo(x.Andar));
        return lista;
    }

    private static void AtualizaSalao(long uid, string nome, ArenaSystem.Ficha f)
    {
        // Replaces the player's row, sorts again and keeps the top 20 by floor. Example: with 20
        // rows already stored, a new player strictly below all of them is cut off again.
        List<Linha> s = Salao();
        s.RemoveAll(x => x.Uid == uid);
        s.Add(new Linha { Uid = uid, Nome = nome, Andar = f.Andar, V = f.Vitorias, D = f.Derrotas });
        s.Sort((x, y) => y.Andar.CompareTo(x.Andar));
        if (s.Count > 20)
        {
            s.RemoveRange(20, s.Count - 20);
        }
        var partes = new List<string>();
        foreach (Linha x in s)
        {
            partes.Add(x.Uid + ":" + Social.Clan.Esc(x.Nome) + ":" + x.Andar + ":" + x.V + ":" + x.D);
        }
        ZoneSystem.instance?.SetGlobalKey($"{KeyHall} {string.Join(";", partes)}");
    }

    internal sealed class Linha
    {
        /// <summary>
        /// V and D are the win and loss counts copied from the player's record.
        /// </summary>
        public long Uid;
        public string Nome;
        public int Andar;
        public int V;
        public int D;
    }

    internal sealed class Luta
    {
        /// <summary>
        /// Id, both fighters, floor, state and start time travel in the key. NoEstado, the seconds
        /// spent in the current state, exists only in the server's object.
        /// </summary>
        public int Id;
        public long UidA;
        public long UidB;
        public int Andar;
        public int Estado;
        public double Inicio;
        public float NoEstado;

        public string Serialize()
        {
            // Example: bout 7 between uids 42 and 43 on floor 6 in countdown serializes as
            // "7|42:name|43:name|6|1|start", with escaped names and the start time given to at
            // most two decimals.
            return string.Format(
                CultureInfo.InvariantCulture, "{0}|{1}:{2}|{3}:{4}|{5}|{6}|{7:0.##}",
                Id, UidA, Social.Clan.Esc(NomeA), UidB, Social.Clan.Esc(NomeB),
                Andar, Estado, Inicio);
        }

        public static Luta Parse(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // Needs six '|' fields and a numeric id, and each fighter field needs a ':'. Other bad
            // numbers become 0 instead of failing the parse.
            string[] p = raw.Split('|');
            if (p.Length < 6)
            {
                return null;
            }
            var l = new Luta();
            if (!int.TryParse(p[0], out l.Id))
            {
                return null;
            }
            string[] lutadorA = p[1].Split(':');
            string[] lutadorB = p[2].Split(':');
            if (lutadorA.Length < 2 || lutadorB.Length < 2)
            {
                return null;
            }
            long.TryParse(lutadorA[0], out l.UidA);
            l.NomeA = Social.Clan.Unesc(lutadorA[1]);
            long.TryParse(lutadorB[0], out l.UidB);
            l.NomeB = Social.Clan.Unesc(lutadorB[1]);
            int.TryParse(p[3], out l.Andar);
            int.TryParse(p[4], out l.Estado);
            if (p.Length > 5)
            {
                double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out l.Inicio);
            }
            return l;
        }

        public bool Tem(long uid)
        {
            // Uid 0 is never a fighter.
            return uid != 0 && (uid == UidA || uid == UidB);
        }

        public long Outro(long uid)
        {
            // Any uid other than A gets A. In a solo bout it returns the same uid, which Decide
            // handles as the test case.
            return uid == UidA ? UidB : UidA;
        }

        public string NomeDe(long uid)
        {
            return uid == UidA ? NomeA : NomeB;
        }

        public string NomeA = "";
        public string NomeB = "";
    }
}
