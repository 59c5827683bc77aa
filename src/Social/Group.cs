/*
 * Runs a small party system over Valheim routed RPCs, plus a HUD that shows party members' health.
 * An inviter records the send time and sends an invite. The invitee stores it and may accept,
 * which notes who it is joining. On a valid accept the inviter becomes leader if needed, adds the
 * new member and broadcasts the full member list to every other member. Members take state only
 * from the expected sender, and an empty package means the group was disbanded or the join was
 * refused. The local player's stat update drives the periodic Tick that expires invites and drops
 * members not seen online.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Social
{
  /// <summary>
  /// Grupos (party) leves sobre o RPC roteado do ValheimMMO: qualquer jogador pode convidar outro
  /// (/party Nome ou botao no inventario), so o leader convida depois. O leader mantem a lista e
  /// redifunde o estado; todos veem as barras de vida dos membros.
  /// </summary>
  internal static class Group
  {
    /// <summary>
    /// One party entry; Name may arrive null from an accept, and Broadcast writes it as an empty
    /// string.
    /// </summary>
    public sealed class Member
    {
      public long Uid;
      public string Name;
    }

    /// <summary>
    /// A received invite; Time is Time.time at receipt, compared with InviteTtl in Tick.
    /// </summary>
    public sealed class Invite
    {
      public long FromUid;
      public string FromName;
      public float Time;
    }

    /// <summary>
    /// Routed RPCs are matched by name, so every client must register these same strings.
    /// </summary>
    private const string RpcInvite = "ValheimMMO_GroupInvite";
    private const string RpcAccept = "ValheimMMO_GroupAccept";
    private const string RpcState = "ValheimMMO_GroupState";
    private const string RpcLeave = "ValheimMMO_GroupLeave";

    /// <summary>
    /// On the leader this list is authoritative; on members OnState replaces it wholesale, and it
    /// includes the local player once grouped.
    /// </summary>
    public static readonly List<Member> Members = new List<Member>();
    public static readonly List<Invite> Invites = new List<Invite>();
    public static long LeaderUid;
    /// <summary>
    /// Uid of the player we sent an accept to, so OnState can take that player's first state
    /// package before we are in a group.
    /// </summary>
    private static long _joining;

    public static bool InGroup => Members.Count > 0;
    /// <summary>
    /// Evaluates to 0 with no local player, and IsLeader compares LeaderUid against this value.
    /// </summary>
    public static long MyUid => Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID().UserID : 0L;
    public static bool IsLeader => InGroup && LeaderUid == MyUid;
    public static bool IsMember(long uid)
    {
      foreach (Member m in Members)
        if (m.Uid == uid) return true;
      return false;
    }

    /// <summary>
    /// Called from the Game.Start postfix; if ZRoutedRpc does not exist yet it returns and no
    /// handler is registered.
    /// </summary>
    internal static void Register()
    {
      ZRoutedRpc rpc = ZRoutedRpc.instance;
      if (rpc == null) return;
      rpc.Register<long, string>(RpcInvite, OnInvite);
      rpc.Register<long, string>(RpcAccept, OnAccept);
      rpc.Register<ZPackage>(RpcState, OnState);
      rpc.Register<long>(RpcLeave, OnLeave);
    }

    /// <summary>
    /// Leaves _sent and _lastSeen untouched, so invites we sent survive leaving a group until
    /// ClearSent or expiry.
    /// </summary>
    internal static void Reset()
    {
      LeaderUid = 0;
      _joining = 0;
      Members.Clear();
      Invites.Clear();
    }

    internal static void ClearSent() { _sent.Clear(); }

    /// <summary>
    /// Returns null when nothing was sent (no local player, null target or self), otherwise the
    /// status text from the uid overload.
    /// </summary>
    public static string SendInvite(Player target)
    {
      Player me = Player.m_localPlayer;
      if (me == null || target == null || target == me) return null;
      return SendInvite(target.GetZDOID().UserID, target.GetPlayerName());
    }

    /// <summary>
    /// When not grouped Members.Count is 0, so the size check passes; the cap is never below 2,
    /// e.g. a configured 1 still allows 2.
    /// </summary>
    public static string SendInvite(long uid, string name)
    {
      Player me = Player.m_localPlayer;
      if (me == null || uid == 0 || uid == MyUid) return null;
      if (InGroup && !IsLeader) return "So o lider convida.";
      if (Members.Count >= Mathf.Max(2, ModConfig.GroupMaxSize.Value)) return "Grupo cheio.";
      if (IsMember(uid)) return name + " ja esta no grupo.";
      // OnAccept honours an accept only if this entry exists and is at most InviteTtl seconds old.
      _sent[uid] = Time.time;
      ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcInvite, MyUid, me.GetPlayerName());
      return "Convite enviado para " + name + ".";
    }

    /// <summary>Acao do /party Nome: aceita convite pendente do jogador ou convida quem esta online.</summary>
    public static string ByName(string nome)
    {
      if (Player.m_localPlayer == null || ZNet.instance == null) return "Entre em um mundo primeiro.";
      if (!ModConfig.GroupEnabled.Value) return "Grupos estao desligados neste servidor.";
      nome = (nome ?? "").Trim();
      if (nome.Length == 0) return "Uso: /party NomeDoJogador";

      // An exact, case-insensitive match on a pending inviter takes precedence over inviting
      // someone new.
      Invite pend = Invites.Find(i => string.Equals(i.FromName, nome, StringComparison.OrdinalIgnoreCase));
      if (pend != null) { Accept(pend); return "Aceitando o convite de " + pend.FromName + "..."; }

      long uid = 0;
      string found = null;
      int matches = 0;
      // An exact name wins and resets matches to 1; otherwise prefix hits are counted, e.g. "Bj"
      // against Bjorn and Bjarne gives 2 and an ambiguity message.
      foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
      {
        if (pi.m_characterID == ZDOID.None || pi.m_characterID.UserID == MyUid) continue;
        if (string.Equals(pi.m_name, nome, StringComparison.OrdinalIgnoreCase)) { uid = pi.m_characterID.UserID; found = pi.m_name; matches = 1; break; }
        if (pi.m_name != null && pi.m_name.StartsWith(nome, StringComparison.OrdinalIgnoreCase)) { matches++; uid = pi.m_characterID.UserID; found = pi.m_name; }
      }
      if (found == null) return "Nenhum jogador online chamado \"" + nome + "\".";
      if (matches > 1) return "Mais de um jogador comeca com \"" + nome + "\"; digite o nome completo.";
      return SendInvite(uid, found);
    }

    /// <summary>
    /// Leave runs Reset, which clears every pending invite; membership only appears when the
    /// inviter's state package arrives.
    /// </summary>
    public static void Accept(Invite inv)
    {
      Player me = Player.m_localPlayer;
      if (me == null || inv == null) return;
      if (InGroup) Leave();
      Invites.Remove(inv);
      _joining = inv.FromUid;
      ZRoutedRpc.instance.InvokeRoutedRPC(inv.FromUid, RpcAccept, MyUid, me.GetPlayerName());
    }

    public static void Decline(Invite inv) { Invites.Remove(inv); }

    /// <summary>
    /// The leader sends each other member an empty package, which their OnState reads as
    /// disbanding; a member only tells the leader, and local state resets whether or not delivery
    /// succeeds.
    /// </summary>
    public static void Leave()
    {
      if (!InGroup) return;
      if (IsLeader)
      {
        foreach (Member m in Members)
          if (m.Uid != MyUid)
            ZRoutedRpc.instance.InvokeRoutedRPC(m.Uid, RpcState, new ZPackage());
      }
      else ZRoutedRpc.instance.InvokeRoutedRPC(LeaderUid, RpcLeave, MyUid);
      Reset();
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Voce saiu do grupo.");
    }

    /// <summary>
    /// The kicked player gets an empty package, then the remaining members get the new list.
    /// </summary>
    public static void Kick(Member m)
    {
      if (!IsLeader || m == null || m.Uid == MyUid) return;
      Members.Remove(m);
      ZRoutedRpc.instance.InvokeRoutedRPC(m.Uid, RpcState, new ZPackage());
      Broadcast();
    }

    // ---------- RPCs ----------
    private static void OnInvite(long sender, long fromUid, string fromName)
    {
      if (!ModConfig.GroupEnabled.Value || Player.m_localPlayer == null) return;
      // Keeps one entry per inviter, so a repeat invite refreshes its time instead of piling up.
      Invites.RemoveAll(i => i.FromUid == fromUid);
      Invites.Add(new Invite { FromUid = fromUid, FromName = fromName, Time = Time.time });
      Player.m_localPlayer.Message(MessageHud.MessageType.Center,
        fromName + " convidou voce para o grupo. Aceite no inventario ou digite /party " + fromName + " no chat.");
    }

    private static void OnAccept(long sender, long uid, string name)
    {
      Player me = Player.m_localPlayer;
      if (me == null) return;
      // The record is removed whether or not it is valid, so each sent invite yields at most one
      // join.
      bool wasValid = _sent.TryGetValue(uid, out float sentAt) && Time.time - sentAt <= InviteTtl;
      _sent.Remove(uid);
      // Refusals are empty packages; the accepter's _joining equals our uid, so its OnState shows
      // the could-not-join message.
      if (!wasValid) { ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcState, new ZPackage()); return; }
      if (InGroup && !IsLeader) { ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcState, new ZPackage()); return; }
      if (Members.Count >= Mathf.Max(2, ModConfig.GroupMaxSize.Value))
      {
        ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcState, new ZPackage());
        me.Message(MessageHud.MessageType.TopLeft, name + " aceitou, mas o grupo esta cheio.");
        return;
      }
      // A first accept makes us leader and puts us first in the list.
      if (!InGroup) { LeaderUid = MyUid; Members.Add(new Member { Uid = MyUid, Name = me.GetPlayerName() }); }
      if (!IsMember(uid)) Members.Add(new Member { Uid = uid, Name = name });
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, name + " entrou no grupo.");
      Broadcast();
    }

    /// <summary>
    /// Only the leader acts, and the uid comes from the payload; if only the leader remains the
    /// group dissolves locally with nothing to broadcast.
    /// </summary>
    private static void OnLeave(long sender, long uid)
    {
      if (!IsLeader) return;
      Member m = Members.Find(x => x.Uid == uid);
      if (m == null) return;
      Members.Remove(m);
      Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, m.Name + " saiu do grupo.");
      if (Members.Count <= 1) { Reset(); return; }
      Broadcast();
    }

    private static void OnState(long sender, ZPackage pkg)
    {
      // While grouped only the leader is heard; while joining only the player we accepted;
      // otherwise everything is ignored.
      long expected = InGroup ? LeaderUid : _joining;
      if (expected == 0 || sender != expected) return;
      if (pkg == null || pkg.Size() == 0)
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          InGroup ? "O grupo foi desfeito." : "Nao foi possivel entrar no grupo (cheio ou convite vencido).");
        Reset();
        return;
      }
      pkg.SetPos(0);
      long leader = pkg.ReadLong();
      int n = pkg.ReadInt();
      // The leader field must equal the actual sender, so a package cannot name someone else as
      // leader.
      if (leader != sender) return;
      // cada membro ocupa ao menos 8 bytes do uid + 1 do tamanho do nome
      if (n < 0 || n > (pkg.Size() - pkg.GetPos()) / 9) return;
      List<Member> received = new List<Member>(n);
      // Reading into a separate list means a read that throws midway leaves Members unchanged.
      for (int i = 0; i < n; i++) received.Add(new Member { Uid = pkg.ReadLong(), Name = pkg.ReadString() });
      Members.Clear();
      Members.AddRange(received);
      LeaderUid = leader;
      // A non-empty list without us means we were removed, so local state resets.
      if (!IsMember(MyUid)) Reset();
    }

    /// <summary>
    /// Layout is leader uid, count, then uid and name pairs, the same order OnState reads; the same
    /// package is sent to each other member.
    /// </summary>
    private static void Broadcast()
    {
      if (!IsLeader) return;
      ZPackage pkg = new ZPackage();
      pkg.Write(LeaderUid);
      pkg.Write(Members.Count);
      foreach (Member m in Members) { pkg.Write(m.Uid); pkg.Write(m.Name ?? ""); }
      foreach (Member m in Members)
        if (m.Uid != MyUid)
          ZRoutedRpc.instance.InvokeRoutedRPC(m.Uid, RpcState, pkg);
    }

    // ---------- manutencao (so local) ----------
    private static float _tick;
    /// <summary>
    /// Governs both received invites and the _sent records.
    /// </summary>
    private const float InviteTtl = 60f;
    private static readonly Dictionary<long, float> _sent = new Dictionary<long, float>();
    /// <summary>
    /// Last Time.time each uid was seen online; entries are refreshed but never removed here.
    /// </summary>
    private static readonly Dictionary<long, float> _lastSeen = new Dictionary<long, float>();

    internal static void Tick(float dt)
    {
      // Accumulates frame time and does the work about every 5 seconds, e.g. roughly every 300
      // frames at 60 fps.
      _tick += dt;
      if (_tick < 5f) return;
      _tick = 0f;
      Invites.RemoveAll(i => Time.time - i.Time > InviteTtl);
      if (_sent.Count > 0)
      {
        List<long> dead = new List<long>();
        foreach (KeyValuePair<long, float> kv in _sent)
          if (Time.time - kv.Value > InviteTtl) dead.Add(kv.Key);
        foreach (long u in dead) _sent.Remove(u);
      }
      if (!InGroup || ZNet.instance == null) return;

      // Unions the local uid, peer uids and character user ids, so a member counts as online if
      // found by either route.
      HashSet<long> online = new HashSet<long> { MyUid };
      foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        if (peer != null) online.Add(peer.m_uid);
      foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
        if (pi.m_characterID != ZDOID.None) online.Add(pi.m_characterID.UserID);
      float now = Time.time;
      foreach (long u in online) _lastSeen[u] = now;

      if (IsLeader)
      {
        int before = Members.Count;
        // A uid never recorded is stale at once; otherwise removal comes 15 to 20 seconds after
        // last sighting, given the 5-second tick.
        Members.RemoveAll(m => m.Uid != MyUid && Stale(m.Uid));
        // A leader left alone dissolves the group.
        if (Members.Count <= 1) { Reset(); return; }
        if (Members.Count != before) Broadcast();
      }
      else if (Stale(LeaderUid))
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "O lider desconectou; grupo desfeito.");
        Reset();
      }

      // Local function capturing now, shared by both branches above.
      bool Stale(long uid) => !_lastSeen.TryGetValue(uid, out float t) || now - t > 15f;
    }

    // ---------- helpers para a HUD ----------
    public static Player FindPlayer(long uid)
    {
      List<Player> all = Player.GetAllPlayers();
      for (int i = 0; i < all.Count; i++)
        if (all[i] != null && all[i].GetZDOID().UserID == uid) return all[i];
      return null;
    }

    /// <summary>
    /// Lists nearby candidates within the configured range, floored at 5 metres, skipping self,
    /// faction bots and current members.
    /// </summary>
    public static List<Player> Invitable()
    {
      List<Player> list = new List<Player>();
      Player me = Player.m_localPlayer;
      if (me == null) return list;
      float range = Mathf.Max(5f, ModConfig.GroupInviteRange.Value);
      List<Player> all = Player.GetAllPlayers();
      for (int i = 0; i < all.Count; i++)
      {
        Player p = all[i];
        if (p == null || p == me || Factions.FactionBots.IsBot(p)) continue;
        if (IsMember(p.GetZDOID().UserID)) continue;
        if (Vector3.Distance(p.transform.position, me.transform.position) > range) continue;
        list.Add(p);
      }
      return list;
    }

    /// <summary>Algum contribuidor e membro do meu grupo e nao sou eu.</summary>
    public static bool AnyMemberAmong(List<ZDOID> contributors)
    {
      if (!InGroup || contributors == null) return false;
      long me = MyUid;
      foreach (ZDOID z in contributors)
        if (z.UserID != me && IsMember(z.UserID)) return true;
      return false;
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Start))]
  internal static class Game_Start_GroupPatch
  {
    /// <summary>
    /// Each game session starts with empty party state and a cleared sent-invite record, then
    /// registers the handlers.
    /// </summary>
    private static void Postfix()
    {
      Group.Reset();
      Group.ClearSent();
      Group.Register();
    }
  }

  [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new Type[] { typeof(float) })]
  internal static class Player_UpdateStats_GroupPatch
  {
    private static void Postfix(Player __instance, float dt)
    {
      // Only the local player's update drives Tick, so dt is that player's frame time.
      if (__instance == Player.m_localPlayer) Group.Tick(dt);
    }
  }

  /// <summary>HUD de grupo: barras de vida dos membros.</summary>
  public class GroupHud : MonoBehaviour
  {
    private GameObject _root;
    private RectTransform _content;
    private Hud _hud;
    /// <summary>
    /// Signature of the last drawn member list; null forces a rebuild on the next frame.
    /// </summary>
    private string _sig;
    private const float W = 210f;
    private readonly List<(long uid, UnityEngine.UI.Image fill, TMPro.TMP_Text lbl)> _bars = new List<(long, UnityEngine.UI.Image, TMPro.TMP_Text)>();

    private void Update()
    {
      Player me = Player.m_localPlayer;
      Hud hud = Hud.instance;
      bool show = ModConfig.GroupEnabled.Value && ModConfig.GroupHudEnabled.Value && me != null && hud != null && Group.InGroup;
      // Hidden rather than destroyed, so it reappears without a rebuild when the conditions
      // return.
      if (!show) { if (_root != null) _root.SetActive(false); return; }

      // A new Hud instance means the old root's parent is gone, so the root is rebuilt.
      if (_hud != hud || _root == null) BuildRoot(hud);
      if (_root == null) return;

      bool covered = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible();
      _root.SetActive(!covered);
      if (covered) return;

      // reconstroi se a lista de membros mudou
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      // For example "11:Ana*|22:Bo-|"; any join, leave, rename or leader change alters it and
      // triggers Rebuild.
      foreach (Group.Member mb in Group.Members) sb.Append(mb.Uid).Append(':').Append(mb.Name).Append(mb.Uid == Group.LeaderUid ? '*' : '-').Append('|');
      string sig = sb.ToString();
      if (sig != _sig) { _sig = sig; Rebuild(); }

      // atualiza barras
      foreach (var e in _bars)
      {
        Player p = Group.FindPlayer(e.uid);
        if (p != null)
        {
          // Max health is floored at 1 to avoid dividing by zero; e.g. 45 of 90 sets anchorMax.x
          // to 0.5, a half-width bar.
          float frac = Mathf.Clamp01(p.GetHealth() / Mathf.Max(1f, p.GetMaxHealth()));
          e.fill.rectTransform.anchorMax = new Vector2(frac, 1f);
          e.fill.enabled = true;
          // Reads the level from the player's ZDO; 0 leaves the level text empty.
          int lvl = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO().GetInt("mmo_level", 0) : 0;
          e.lbl.text = $"<color=#{UI.GameUi.H(UI.GameUi.Gold)}>{(lvl > 0 ? $"Lv {lvl}" : "")}</color> <color=#{UI.GameUi.H(UI.GameUi.Muted)}>{p.GetHealth():0}/{p.GetMaxHealth():0}</color>";
        }
        else
        {
          e.fill.enabled = false;
          e.lbl.text = "<color=#" + UI.GameUi.H(UI.GameUi.Muted) + ">longe</color>";
        }
      }
    }

    /// <summary>
    /// Anchored top-left with config offsets; Y is negated so a positive offset moves the panel
    /// down.
    /// </summary>
    private void BuildRoot(Hud hud)
    {
      _hud = hud;
      if (_root != null) Destroy(_root);
      _root = new GameObject("MmoGroupHud", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.VerticalLayoutGroup), typeof(UnityEngine.UI.ContentSizeFitter));
      _root.transform.SetParent(hud.m_rootObject.transform, false);
      RectTransform rt = _root.GetComponent<RectTransform>();
      rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
      rt.pivot = new Vector2(0f, 1f);
      rt.sizeDelta = new Vector2(W, 0f);
      rt.anchoredPosition = new Vector2(ModConfig.GroupHudOffsetX.Value, -ModConfig.GroupHudOffsetY.Value);
      var bg = _root.GetComponent<UnityEngine.UI.Image>();
      bg.color = new Color(0f, 0f, 0f, 0.35f);
      bg.raycastTarget = false;
      var vlg = _root.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
      vlg.padding = new RectOffset(8, 8, 6, 8);
      vlg.spacing = 3f;
      vlg.childControlWidth = true;
      vlg.childControlHeight = true;
      vlg.childForceExpandWidth = true;
      vlg.childForceExpandHeight = false;
      _root.GetComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
      _content = rt;
      // Clearing the signature makes Update call Rebuild into the fresh root.
      _sig = null;
    }

    /// <summary>
    /// Destroys old rows immediately so the layout rebuild sees only the new ones; the header count
    /// includes the local player, who gets no row.
    /// </summary>
    private void Rebuild()
    {
      _bars.Clear();
      for (int i = _content.childCount - 1; i >= 0; i--)
        DestroyImmediate(_content.GetChild(i).gameObject);

      UI.GameUi.Text(_content, $"<b>GRUPO</b> <color=#{UI.GameUi.H(UI.GameUi.Muted)}>{Group.Members.Count}</color>", 13f, UI.GameUi.Gold);
      foreach (Group.Member mb in Group.Members)
      {
        if (mb.Uid == Group.MyUid) continue;
        RectTransform row = UI.GameUi.Row(_content, 16f, 4f, TextAnchor.MiddleLeft);
        UI.GameUi.Text(row, (mb.Uid == Group.LeaderUid ? "★ " : "") + mb.Name, 12f, UI.GameUi.TextC);
        TMPro.TMP_Text lbl = UI.GameUi.Text(row, "", 10f, UI.GameUi.TextC, TMPro.TextAlignmentOptions.Right, 90f);
        UnityEngine.UI.Image bar = UI.GameUi.Image(_content, "Bar");
        bar.color = new Color(0f, 0f, 0f, 0.6f);
        var le = bar.gameObject.AddComponent<UnityEngine.UI.LayoutElement>(); le.preferredHeight = 6f; le.minHeight = 6f; le.flexibleWidth = 1f;
        UnityEngine.UI.Image fill = UI.GameUi.Image(bar.transform, "Fill");
        fill.color = new Color(0.75f, 0.15f, 0.15f, 0.95f);
        RectTransform fr = fill.rectTransform;
        fr.anchorMin = Vector2.zero;
        // The fill starts full width, and Update narrows it by setting anchorMax.x to the health
        // fraction.
        fr.anchorMax = new Vector2(1f, 1f);
        fr.offsetMin = Vector2.zero;
        fr.offsetMax = Vector2.zero;
        _bars.Add((mb.Uid, fill, lbl));
      }
      // Forces layout now so the panel has its correct size on the same frame.
      UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
    }
  }
}
