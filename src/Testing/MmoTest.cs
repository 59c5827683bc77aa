/*
 * A coroutine runner for in-game test cases. Cases are registered into a static list, and Iniciar
 * creates one persistent runner object and starts Loop. Loop filters the list, steps each case's
 * enumerator and turns recorded failures into PASSOU or FALHOU lines. Ok, Igual, Perto, Nota and
 * EsperaAte write into static lists that Loop clears before each case, so anything recorded
 * between cases is dropped. At the end the report goes to a file under the BepInEx root and, when
 * asked, the game saves the world on a host and quits with exit code 1 if any case failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimMMO.Testing
{
    // Suite de testes que roda DENTRO do jogo, no proprio Unity/Mono do mod. O relatorio
    // sai no formato [MMOTEST] PASSOU/FALHOU/RESUMO/FIM e e gravado em
    // BepInEx/mmo-test-result.txt.
    internal sealed class MmoTest : MonoBehaviour
    {
        /// <summary>
        /// Building the enumerator can throw, and Loop guards that separately from stepping it.
        /// </summary>
        internal delegate IEnumerator Caso();

        internal const string Tag = "[MMOTEST]";

        /// <summary>
        /// Persists across runs, so the same registered cases can be run again.
        /// </summary>
        private static readonly List<Registro> _casos = new List<Registro>();

        // Estado do caso corrente, zerado a cada caso.
        private static readonly List<string> _falhas = new List<string>();
        /// <summary>
        /// The whole run's report, cleared at the start of Loop and written out by Grava.
        /// </summary>
        private static readonly StringBuilder _relatorio = new StringBuilder();

        private static MmoTest _inst;
        private static string _casoAtual;
        private static int _passou;
        private static int _falhou;

        // Evidencia que nao marca passou/falhou, mas sai no PASSOU/FALHOU para o
        // relatorio explicar um numero escolhido (bioma, contagem, motivo de conclusao).
        private static readonly List<string> _notas = new List<string>();

        // Sufixo do arquivo de resultado: "p2" grava em mmo-test-result-p2.txt.
        internal static string Sufixo = "";

        internal static void Registrar(string grupo, string nome, Caso corpo)
        {
            _casos.Add(new Registro { Grupo = grupo, Nome = nome, Corpo = corpo });
        }

        /// <summary>
        /// Set at the start of Loop and cleared after the report is written, before any save or
        /// quit; while it is set, a second Iniciar only logs a warning.
        /// </summary>
        internal static bool Rodando { get; private set; }

        internal static void Ok(bool condicao, string oque)
        {
            // Passing checks leave no trace; a case passes exactly when no Ok call failed during
            // it.
            if (condicao) return;
            _falhas.Add(oque);
            Plugin.Log.LogWarning(Tag + "   falha: " + oque);
        }

        internal static void Nota(string texto)
        {
            _notas.Add(texto);
            Plugin.Log.LogInfo(Tag + "   . " + texto);
        }

        internal static void Igual(object esperado, object obtido, string oque)
        {
            // Uses object.Equals on boxed values, so the types must match: an int 100 equals an
            // int 100 but not a long 100.
            Ok(Equals(esperado, obtido),
                oque + ": esperava '" + esperado + "', veio '" + obtido + "'");
        }

        internal static void Perto(float esperado, float obtido, float tolerancia, string oque)
        {
            // The tolerance is inclusive, e.g. expected 10, got 10.5, tolerance 0.5 passes.
            Ok(Mathf.Abs(esperado - obtido) <= tolerancia,
                $"{oque}: esperava {esperado:0.##} (+-{tolerancia:0.##}), veio {obtido:0.##}");
        }

        internal static IEnumerator Espera(float segundos)
        {
            // Measured in scaled game time, so a slowed or paused clock lengthens the wait.
            float ate = Time.time + segundos;
            while (Time.time < ate) yield return null;
        }

        // Espera uma condicao com timeout: a falha sai como "tempo esgotado esperando X".
        internal static IEnumerator EsperaAte(Func<bool> condicao, float limite, string oque)
        {
            float ate = Time.time + limite;
            while (Time.time < ate)
            {
                bool v = false;
                // A predicate that throws counts as false and is tried again on the next frame.
                try { v = condicao(); } catch { /* predicado ainda nao montado */ }
                if (v) yield break;
                yield return null;
            }
            // This only records a failure; the case keeps running after the timeout, with the
            // condition still false.
            Ok(false, $"tempo esgotado ({limite:0.#} s) esperando: {oque}");
        }

        internal static void Iniciar(string filtro, bool sairAoFim)
        {
            if (Rodando)
            {
                Plugin.Log.LogWarning(Tag + " suite ja esta rodando.");
                return;
            }
            if (_inst == null)
            {
                // GameObject RAIZ, para sobreviver a troca de cena com DontDestroyOnLoad.
                GameObject go = new GameObject("MmoTestRunner");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _inst = go.AddComponent<MmoTest>();
            }
            // Cases can yield Unity waits or nested enumerators such as Espera, because Loop
            // passes each yielded value on to this coroutine.
            _inst.StartCoroutine(_inst.Loop(filtro, sairAoFim));
        }

        private IEnumerator Loop(string filtro, bool sairAoFim)
        {
            Rodando = true;
            // Counters and report are reset per run, while the registered cases stay.
            _passou = _falhou = 0;
            _relatorio.Length = 0;

            List<Registro> feitos = new List<Registro>();
            foreach (Registro r in _casos)
            {
                // Casos "duo-*" precisam de um par host+cliente: so rodam quando o
                // filtro os pede.
                bool duoOnly = r.Grupo.StartsWith("duo-", StringComparison.OrdinalIgnoreCase);
                // An empty filter runs every case outside duo- groups; a non-empty filter matches
                // as a case-insensitive substring of group or name, which is the only way duo-
                // cases run, e.g. "duo" selects them all.
                if (string.IsNullOrEmpty(filtro))
                {
                    if (!duoOnly) feitos.Add(r);
                }
                else if (r.Grupo.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0
                      || r.Nome.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    feitos.Add(r);
                }
            }

            // Host or client is decided by ZNet at the moment the run starts.
            Linha($"{Tag} INICIO -- {feitos.Count} caso(s), Mayheim v2.0.21, " +
                  (ZNet.instance != null && ZNet.instance.IsServer() ? "host" : "cliente") + ".");

            foreach (Registro r in feitos)
            {
                _casoAtual = r.Grupo + "/" + r.Nome;
                _falhas.Clear();
                _notas.Clear();
                // Real time since startup, so the measured duration does not depend on the game's
                // time scale.
                float t0 = Time.realtimeSinceStartup;

                IEnumerator it = null;
                try { it = r.Corpo(); }
                catch (Exception e) { Ok(false, "excecao ao montar o caso: " + e.Message); }

                if (it != null)
                {
                    // C# forbids yield return inside a try that has a catch, so MoveNext and
                    // Current are read inside the try and the yield happens after it; an exception
                    // fails and ends only this case.
                    while (true)
                    {
                        bool avancar;
                        object cur = null;
                        try
                        {
                            avancar = it.MoveNext();
                            cur = it.Current;
                        }
                        catch (Exception e)
                        {
                            Ok(false, "excecao: " + e.GetType().Name + ": " + e.Message);
                            break;
                        }
                        if (!avancar) break;
                        yield return cur;
                    }
                }

                float ms = (Time.realtimeSinceStartup - t0) * 1000f;
                if (_falhas.Count == 0)
                {
                    _passou++;
                    Linha($"{Tag} PASSOU  {_casoAtual}  ({ms:0} ms)");
                    // Notes are printed for passing cases too, to explain the numbers they
                    // checked.
                    foreach (string n in _notas) Linha(Tag + "         . " + n);
                }
                else
                {
                    _falhou++;
                    Linha($"{Tag} FALHOU  {_casoAtual}  ({ms:0} ms)");
                    foreach (string n in _notas) Linha(Tag + "         . " + n);
                    foreach (string f in _falhas) Linha(Tag + "         - " + f);
                }
                it = null;
            }

            Linha($"{Tag} RESUMO {_passou} passou, {_falhou} falhou.");
            Linha(Tag + " FIM");

            // The report is written before any save or quit, so it survives even if the steps
            // below fail.
            Grava();
            Rodando = false;

            if (sairAoFim)
            {
                // Em host, salva o mundo antes de encerrar o jogo.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    Plugin.Log.LogInfo(Tag + " salvando o mundo antes de encerrar...");
                    bool okSave = false;
                    try
                    {
                        ZNet.instance.Save(true, false, false);
                        okSave = true;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning(Tag + " falha ao salvar: " + e.Message);
                    }
                    if (okSave)
                    {
                        Linha(Tag + " mundo salvo.");
                        // Rewrites the whole file so it also holds the saved-world line.
                        Grava();
                    }
                    yield return Espera(3f);
                }
                Plugin.Log.LogInfo($"{Tag} encerrando o jogo (codigo {(_falhou > 0 ? 1 : 0)}).");
                yield return Espera(1f);
                // Exit code 1 when any case failed, 0 otherwise.
                Application.Quit(_falhou > 0 ? 1 : 0);
            }
        }

        private static void Linha(string s)
        {
            Plugin.Log.LogInfo(s);
            // Every report line also goes to the BepInEx log as it is produced.
            _relatorio.AppendLine(s);
        }

        internal static string Arquivo
        {
            get
            {
                // An empty suffix gives mmo-test-result.txt; "p2" gives mmo-test-result-p2.txt.
                string nome = string.IsNullOrEmpty(Sufixo) ? "mmo-test-result.txt"
                    : ("mmo-test-result-" + Sufixo + ".txt");
                return Path.Combine(BepInEx.Paths.BepInExRootPath, nome);
            }
        }

        private static void Grava()
        {
            try
            {
                // The file is overwritten each time, with a sortable invariant-culture timestamp
                // header followed by the whole report so far.
                File.WriteAllText(Arquivo, "# Mayheim 2.0.21 -- "
                    + DateTime.Now.ToString("s", CultureInfo.InvariantCulture)
                    + "\r\n" + _relatorio);
                Plugin.Log.LogInfo(Tag + " resultado em " + Arquivo);
            }
            catch (Exception e)
            {
                // A write failure is only logged and never ends the run.
                Plugin.Log.LogWarning(Tag + " nao consegui gravar o resultado: " + e.Message);
            }
        }

        private sealed class Registro
        {
            public string Nome;
            public string Grupo;
            public Caso Corpo;
        }
    }
}
