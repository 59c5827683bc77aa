using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Testing
{
    // Piloto automatico da bateria de testes. So age quando o jogo e aberto
    // pela linha de comando com um destes argumentos:
    // -mmotest [FILTRO]       roda a suite no mundo de teste
    // -mmotest-host [FILTRO]  abre o mundo de teste como SERVIDOR
    // -mmotest-join PORTA     apos o menu, entra no servidor local pela porta
    //
    // O servidor escreve a porta empregada num arquivo
    // (mmo-test-port.txt); o convidado recebe a porta pela linha de comando.
    internal static class AutoPilot
    {
        /// <summary>
        /// Nenhum means no test flag was found; Solo, Anfitriao and Visita map to -mmotest,
        /// -mmotest-host and -mmotest-join. When several flags are given, the last one parsed sets
        /// the mode.
        /// </summary>
        internal enum Modo { Nenhum, Solo, Anfitriao, Visita }

        /// <summary>
        /// Character names for host and guest; the host name is also the world name used in
        /// EntraComoAnfitriao.
        /// </summary>
        internal const string NomeAnfitriao = "MMOTEST";
        internal const string NomeVisita = "MMOTEST2";
        /// <summary>
        /// Port handed to ZSocket2.SetDataPort before the host socket starts; the port reported
        /// afterwards by GetHostPort is what gets written to ArquivoPorta.
        /// </summary>
        private const int PortaBase = 2456;

        /// <summary>
        /// Makes Ler parse the command line only once; ModoAtual calls Ler on every read, so
        /// whichever access comes first does the parsing.
        /// </summary>
        private static bool _leu;
        private static Modo _modo = Modo.Nenhum;
        private static string _filtro = "";
        private static int _porta;

        /// <summary>
        /// One-shot flags for the menu, world and socket stages. _esperaMundo counts seconds since
        /// the world became ready, and _diag counts seconds between waiting-status trace lines.
        /// </summary>
        private static bool _menuFeito;
        private static bool _mundoFeito;
        private static bool _socketFeito;
        private static float _esperaMundo;
        private static float _diag;

        internal static Modo ModoAtual { get { Ler(); return _modo; } }
        internal static bool Pedido  => ModoAtual != Modo.Nenhum;

        internal static string ArquivoPorta
            => System.IO.Path.Combine(Paths.BepInExRootPath, "mmo-test-port.txt");

        // Trilha por etapa em arquivo proprio, um por modo.
        internal static void Rastro(string etapa)
        {
            // Writes to the BepInEx log and appends a timestamped line to a per-mode file, so a
            // host and a guest running side by side keep separate traces. An empty suffix, as in
            // Solo mode, maps to the file name solo, and file errors are swallowed so tracing
            // cannot interrupt a test.
            Plugin.Log.LogInfo($"[MMOTEST] [{MmoTest.Sufixo}] {etapa}");
            try
            {
                string nome = string.IsNullOrEmpty(MmoTest.Sufixo) ? "solo" : MmoTest.Sufixo;
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(Paths.BepInExRootPath, $"mmo-test-trace-{nome}.txt"),
                    $"{System.DateTime.Now:HH:mm:ss}  {etapa}\r\n");
            }
            catch { }
        }

        private static void Ler()
        {
            if (_leu) return;
            _leu = true;
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                // prox is the next argument only when it does not start with '-'. So '-mmotest
                // -other' keeps the empty filter, while '-mmotest-join 2457' sets _porta to 2457.
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    string prox = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                        ? args[i + 1] : null;
                    if (a.Equals("-mmotest", StringComparison.OrdinalIgnoreCase))
                    {
                        _modo = Modo.Solo;
                        if (prox != null) _filtro = prox;
                    }
                    else if (a.Equals("-mmotest-host", StringComparison.OrdinalIgnoreCase))
                    {
                        _modo = Modo.Anfitriao;
                        if (prox != null) _filtro = prox;
                    }
                    else if (a.Equals("-mmotest-join", StringComparison.OrdinalIgnoreCase))
                    {
                        _modo = Modo.Visita;
                        // A non-numeric port leaves _porta at 0, which EntraComoVisita rejects by
                        // quitting with exit code 2.
                        if (prox != null) int.TryParse(prox, out _porta);
                    }
                }
            }
            catch { }

            if (_modo != Modo.Nenhum)
            {
                // Sufixo tags log lines and names the trace file: join, host, or empty for Solo.
                MmoTest.Sufixo = _modo == Modo.Visita ? "join" : _modo == Modo.Anfitriao ? "host" : "";
                Plugin.Log.LogInfo($"[MMOTEST] piloto automatico: modo {_modo}, filtro '{_filtro}', porta {_porta}.");
            }
        }

        internal static void NoMenu(FejdStartup fejd)
        {
            // Called on every menu frame by the FejdStartup patch. _menuFeito is set before any
            // work so a failure is not retried, and an exception ends the process with exit code
            // 2.
            if (_menuFeito || fejd == null) return;
            _menuFeito = true;
            try
            {
                if (_modo == Modo.Visita) EntraComoVisita(fejd);
                else EntraComoAnfitriao(fejd);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MMOTEST] piloto automatico falhou no menu: {e}");
                Application.Quit(2);
            }
        }

        private static void Perfil(string nome)
        {
            // If no saved profile with this name loads, a new one is named and saved; either way
            // it is then selected for the session.
            PlayerProfile profile = new PlayerProfile(nome, FileHelpers.FileSource.Local);
            if (!profile.Load())
            {
                profile.SetName(nome);
                profile.Save();
                Plugin.Log.LogInfo($"[MMOTEST] personagem de teste '{nome}' criado.");
            }
            Game.SetProfile(nome, FileHelpers.FileSource.Local);
        }

        private static void EntraComoAnfitriao(FejdStartup fejd)
        {
            Perfil(NomeAnfitriao);
            // The local world named MMOTEST is fetched or created; on failure this only logs and
            // returns, leaving the game on the menu.
            World mundo = World.GetCreateWorld(NomeAnfitriao, FileHelpers.FileSource.Local);
            if (mundo == null)
            {
                Plugin.Log.LogError("[MMOTEST] nao consegui criar o mundo de teste.");
                return;
            }

            // O servidor de teste usa o socket bruto, sem Steam.
            ZNet.m_onlineBackend = _modo == Modo.Anfitriao ? OnlineBackendType.CustomSocket : OnlineBackendType.Steamworks;
            // Server settings are applied before LoadMainScene so the world scene starts already
            // configured as host.
            ZNet.SetServer(true, false, false, mundo.m_name, "", mundo);
            ZNet.ResetServerHost();

            fejd.m_startingWorld = true;
            fejd.LoadMainScene();
            Plugin.Log.LogInfo(
                $"[MMOTEST] entrando no mundo '{mundo.m_name}' (semente {mundo.m_seedName}) como {_modo}.");
        }

        private static void EntraComoVisita(FejdStartup fejd)
        {
            // Zero or a negative value covers both a missing port and one that failed to parse.
            if (_porta <= 0)
            {
                Plugin.Log.LogError("[MMOTEST] -mmotest-join sem porta.");
                Application.Quit(2);
                return;
            }

            Rastro("menu: entrando como visita");
            Perfil(NomeVisita);
            // Sets this instance up as a plain client with no world and points it at the local
            // host over the raw-socket backend, matching the host's CustomSocket choice.
            ZNet.SetServer(false, false, false, "", "", null);
            ZNet.SetServerHost("127.0.0.1", _porta, OnlineBackendType.CustomSocket);

            fejd.m_startingWorld = true;
            fejd.LoadMainScene();
            Plugin.Log.LogInfo($"[MMOTEST] entrando como visita em 127.0.0.1:{_porta}.");
            Rastro($"menu: LoadMainScene pedido, destino 127.0.0.1:{_porta}");
        }

        // Abre o socket bruto de escuta no servidor de teste e grava a porta
        // no arquivo lido pelo convidado.
        internal static void AbreSocket()
        {
            // Runs at most once, and only on the Anfitriao host after ZNet reports itself as
            // server. _socketFeito is set before opening so a failed attempt is not repeated, and
            // failures quit with exit code 2.
            if (_socketFeito || _modo != Modo.Anfitriao) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _socketFeito = true;
            try
            {
                ZSocket2.SetDataPort(PortaBase);
                ZSocket2 socket = new ZSocket2();
                if (!socket.StartHost())
                {
                    Plugin.Log.LogError("[MMOTEST] nao consegui abrir o socket de escuta.");
                    Application.Quit(2);
                    return;
                }
                // The new socket becomes ZNet's host socket, and the port it reports is written as
                // plain text for the guest side.
                ZNet.instance.m_hostSocket = socket;
                int porta = socket.GetHostPort();
                System.IO.File.WriteAllText(ArquivoPorta, porta.ToString());
                Plugin.Log.LogInfo($"[MMOTEST] ouvindo em TCP {porta} (socket bruto; sem Steam).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MMOTEST] falha ao abrir o socket: {e}");
                Application.Quit(2);
            }
        }

        // Espera o jogador local existir no mundo -- e SO ENTAO roda a bateria.
        internal static void NoMundo(float dt)
        {
            if (!Pedido || _mundoFeito) return;

            // Until the player, scene and zone system all exist, time accumulates in _diag, and
            // every 10 seconds a trace line records which pieces are still missing.
            if (Player.m_localPlayer == null || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                _diag += dt;
                if (_diag >= 10f)
                {
                    _diag = 0f;
                    Rastro("esperando mundo: ZNet=" + (ZNet.instance != null ? "ok" : "-") +
                           ", conexao=" + (ZNet.instance != null ? ZNet.GetConnectionStatus().ToString() : "-") +
                           ", cena=" + (ZNetScene.instance != null ? "ok" : "-") +
                           ", zonas=" + (ZoneSystem.instance != null ? "ok" : "-") +
                           ", jogador=" + (Player.m_localPlayer != null ? "ok" : "-"));
                }
                return;
            }
            // After everything exists, a further 12 seconds must pass before the suite starts;
            // _esperaMundo grows only on ready frames.
            _esperaMundo += dt;
            if (_esperaMundo < 12f) return;

            Rastro("mundo: jogador existe, vou rodar a suite");
            _mundoFeito = true;
            // Solo passes the command-line filter through; host and guest run the duo-host and
            // duo-join groups.
            string filtro = _modo == Modo.Solo ? _filtro :
                            _modo == Modo.Anfitriao ? "duo-host" : "duo-join";
            Plugin.Log.LogInfo($"[MMOTEST] mundo pronto; rodando a suite ({filtro}).");
            MmoTest.Iniciar(filtro, true);
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class FejdStartup_Update_AutoPilotPatch
    {
        /// <summary>
        /// Runs after every FejdStartup update. Reading Pedido triggers the lazy argument parse, so
        /// _modo is set before NoMenu reads the field directly.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            if (!AutoPilot.Pedido) return;
            AutoPilot.NoMenu(__instance);
        }
    }

    // Depois da criacao de ZNet o anfitriao abre o socket de escuta.
    [HarmonyPatch(typeof(ZNet), "Start")]
    internal static class ZNet_Start_AutoPilotPatch
    {
        private static void Postfix()
        {
            // Host only; AbreSocket repeats its own checks that ZNet exists and is the server.
            if (AutoPilot.ModoAtual == AutoPilot.Modo.Anfitriao) AutoPilot.AbreSocket();
        }
    }

    // No cliente de teste, faz o conector do servidor andar a cada quadro.
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_ConectorPatch
    {
        private static void Postfix(ZNet __instance)
        {
            // Guest only: while ZNet holds a server connector, it is advanced by the frame time
            // after each ZNet update.
            if (AutoPilot.ModoAtual != AutoPilot.Modo.Visita || __instance == null) return;
            if (__instance.m_serverConnector == null) return;

            __instance.UpdateClientConnector(Time.deltaTime);
        }
    }

    // O Update do Minimap so roda com o mundo carregado: dali se espera o
    // jogador local e se dispara a suite.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_AutoPilotPatch
    {
        private static void Postfix()
        {
            // Called every minimap frame; NoMundo returns at once when no test mode was requested
            // or the suite has already started.
            AutoPilot.NoMundo(Time.deltaTime);
        }
    }
}
