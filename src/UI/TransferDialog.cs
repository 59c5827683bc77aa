/*
 * Runs a modal window that moves a character to another realm. Open resets the shared static state
 * and asks the lobby for a preview. Send does each request on a thread-pool worker over TCP and
 * queues the reply handler in Results. Tick, on the caller's thread, drains that queue, copies the
 * input fields' text, and calls Build whenever _built lags _version. Build draws the preview and
 * enables the move button only for an eligible destination with nothing blocking. Start and
 * CancelMove commit or cancel, then refresh the roster and ask again for the preview.
 */
namespace ValheimMMO.UI;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Server;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Moves a character from one realm to another. Point of no return.</summary>
public static class TransferDialog
{
  const float W = 660f, H = 720f;
  static UiWindow _win;
  static LobbyClient.Realm _realm;
  static string _name, _status = "";
  static string _target;                 // chosen destination id
  static JObject _preview;
  static bool _busy;
  /// <summary>
  /// Build runs whenever _built differs from _version, and any state change bumps _version; _built
  /// starts at -1, so the first Tick after opening always builds.
  /// </summary>
  static int _built = -1, _version;
  /// <summary>
  /// The typed text lives here because Build destroys and recreates the input fields, so what the
  /// player typed survives each rebuild.
  /// </summary>
  static string _typedNew = "", _typedConfirm = "";
  static InputField _confirm, _newName;

  /// <summary>
  /// Reply handlers are produced on worker threads but run only inside Tick, so UI state and Unity
  /// objects are changed on the thread that calls Tick.
  /// </summary>
  static readonly ConcurrentQueue<Action> Results = new();

  public static bool IsOpen => _win != null && _win.Alive && _win.IsOpen;

  public static void Open(LobbyClient.Realm realm, string name)
  {
    // Without a realm token and a character name, the dialog does not open at all.
    if (realm == null || realm.Token == null || string.IsNullOrEmpty(name))
      return;
    _realm = realm;
    _name = name;
    _target = null;
    _preview = null;
    _status = "";
    _typedNew = _typedConfirm = "";
    if (_win == null || !_win.Alive)
      _win = UiWindow.Create("TransferDialog", W, H, Close,
          modal: true);
    _win.BlocksInput = false;
    _win.Open();
    _win.Raise();
    // The first preview has no destination chosen; Ask sends the target as an empty string.
    Ask(null);
  }

  public static void Close()
  {
    if (_win != null && _win.Alive)
      _win.Close();
    // Dropping the preview means a later Open shows the waiting note rather than stale data.
    _preview = null;
  }

  public static void Tick()
  {
    // The version bumps even when a handler throws, so the window still rebuilds with whatever
    // state changed before the exception.
    while (Results.TryDequeue(out var apply))
    {
      try { apply(); }
      catch (Exception e) { Plugin.Log.LogWarning("Move character: " + e.Message); }
      _version++;
    }
    // The queue is drained even while closed, so late replies still land in the shared state.
    if (!IsOpen) return;
    // Build sets these references to null and makes new fields, so their text must be read before
    // any rebuild.
    if (_newName != null) _typedNew = _newName.text;
    if (_confirm != null) _typedConfirm = _confirm.text;
    if (_built != _version) Build();
  }

  static void Ask(string target)
  {
    // The target is stored before the reply arrives, so the chosen row is highlighted at once; the
    // typed new name goes along so the server can check it.
    _target = target;
    Send(new JObject
    {
      ["op"] = "transfer_preview",
      ["name"] = _name,
      ["target"] = target ?? "",
      ["newName"] = NewName(),
    }, r => _preview = r, e => _status = e);
  }

  static string NewName() => (_typedNew ?? "").Trim();

  static void Send(JObject request, Action<JObject> done, Action<string> failed)
  {
    // The realm is captured here, so the worker talks to the realm chosen at send time even if
    // Open later replaces _realm.
    LobbyClient.Realm realm = _realm;
    if (realm?.Token == null)
    {
      _status = "Please sign in again.";
      _version++;
      return;
    }
    request["token"] = realm.Token;
    _busy = true;
    // Bumping the version makes the next Tick rebuild with _busy set, which disables the action
    // buttons.
    _version++;
    ThreadPool.QueueUserWorkItem(_ =>
    {
      JObject reply = null;
      string error = null;
      try
      {
        using (var client = new TcpClient())
        {
          var start = client.BeginConnect(realm.ConnectHost, realm.Lobby, null, null);
          // Connection gets five seconds; a timeout or a failed connect becomes a local error, and
          // the using block disposes the client.
          if (!start.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) || !client.Connected)
            error = "Can't reach the realm.";
          else
          {
            client.EndConnect(start);
            client.ReceiveTimeout = 30000;  // transferring a corpse can take a few seconds
            client.SendTimeout = 10000;
            NetworkStream stream = client.GetStream();
            LobbyProtocol.Write(stream, request);
            // An empty read is turned into an end-of-stream exception, which the filter below maps
            // to the generic no-answer message.
            reply = LobbyProtocol.Read(stream) ?? throw new System.IO.EndOfStreamException();
          }
        }
      }
      catch (Exception e) when (e is System.IO.IOException
          || e is SocketException || e is System.IO.InvalidDataException
          || e is ObjectDisposedException || e is JsonException)
      {
        error = "The realm didn't answer.";
      }
      // The completion goes through the queue. A reply counts as success only when "ok" is true.
      // Otherwise the message is the local error, then the server's "error" string, then the
      // generic text.
      Results.Enqueue(() =>
      {
        _busy = false;
        if (reply != null && reply["ok"]?.Value<bool>() == true)
        {
          _status = "";
          done(reply);
        }
        else
          failed(error ?? (string)reply?["error"] ?? "The realm didn't answer.");
      });
    });
  }

  static void Start()
  {
    // The confirmation is sent trimmed, matching the check the Move button performs.
    string typed = (_typedConfirm ?? "").Trim();
    Send(new JObject
    {
      ["op"] = "transfer_start",
      ["name"] = _name,
      ["target"] = _target,
      ["newName"] = NewName(),
      ["confirm"] = typed,
    }, r =>
    {
      _status = (string)r["message"] ?? "The move has begun.";
      LobbyClient.List(_realm);          // the roster no longer shows it
      // Asking again for the same target brings back a preview that now reports the move in
      // progress.
      Ask(_target);
    }, e => _status = e);
  }

  static void CancelMove()
  {
    Send(new JObject { ["op"] = "transfer_cancel", ["name"] = _name }, r =>
    {
      _status = (string)r["message"] ?? "The move was cancelled.";
      LobbyClient.List(_realm);
      Ask(_target);
    }, e => _status = e);
  }

  static float Lines(string s, float perLine = 74f)
      => Mathf.Max(1, Mathf.Ceil((s ?? "").Length / perLine)) * 20f + 4f;
  static void Para(Flow f, string text, Color? color = null, TextStyle style = TextStyle.Small)
  {
    // Rich text is off so server-supplied strings show literally.
    f.Text(text, style, color ?? Theme.Text, TextAnchor.UpperLeft, Lines(text))
        .supportRichText = false;
  }

  static void Build()
  {
    // Marked built first, so a version bump caused by a button press schedules a fresh build.
    _built = _version;
    _win.SetTitle("Move " + _name, "to another realm");
    RectTransform content = _win.NewContent();
    _win.NewFooter();
    // Cleared so Tick never reads fields from an earlier layout when this build makes none.
    _newName = null;
    _confirm = null;
    var flow = new Flow(content, 0, 0);

    if (_preview == null)
    {
      flow.Note(_busy ? "Asking the realms..." : _status.Length > 0
          ? _status : "Nothing to show.", 40f, TextAnchor.MiddleCenter);
      _win.FooterButton("Close", ButtonKind.Secondary, Close, true, 130f);
      return;
    }

    JObject p = _preview;
    string hereName = (string)p["hereName"] ?? _realm?.Name ?? "this realm";

    // ----- Already moving: only cancelling makes sense here -----
    var moving = p["moving"] as JObject;
    // While a move is under way, only a cancel button is offered, and only when the server sets
    // canCancel.
    if (moving != null)
    {
      Para(flow, _name + " is moving to " + (string)moving["to"]
          + ". Stay logged out of both realms until the move is done; it then "
          + "shows up in that realm's character list.", Theme.GoldBright, TextStyle.Body);
      if (_status.Length > 0) Para(flow, _status, Theme.Warn);
      _win.FooterButton("Close", ButtonKind.Secondary, Close, true, 130f);
      if (moving["canCancel"]?.Value<bool>() == true)
        _win.FooterButton("Cancel the move", ButtonKind.Danger, CancelMove, !_busy, 200f);
      return;
    }

    // ----- Where to -----
    flow.Header("Where to");
    var targets = p["targets"] as JArray ?? new JArray();
    if (targets.Count == 0)
      Para(flow, ((string)p["hubError"] != null
          ? "The realm directory can't be reached right now. Try again later."
          : "There is no other live realm to move to."), Theme.TextDim);
    // Shows at most five destinations; ineligible rows get no click action and show the server's
    // reason instead of a player count.
    foreach (JObject tgt in targets.OfType<JObject>().Take(5))
    {
      string id = (string)tgt["id"];
      bool eligible = tgt["eligible"]?.Value<bool>() == true;
      RectTransform row = flow.Row(44f, id == _target, eligible ? (Action)(() => Ask(id)) : null,
          4f, eligible ? Theme.Good : (Color?)null);
      // A missing measure becomes -1, which leaves the player count blank.
      double measure = tgt["measure"]?.Value<double>() ?? -1;
      UiKit.RowText(row, (string)tgt["name"], TextStyle.BodyBold, 16, 200f,
          eligible ? Theme.Text : Theme.TextMuted).supportRichText = false;
      UiKit.RowText(row, eligible
          ? (measure >= 0 ? string.Format("about {0:0} active players", measure) : "")
          : (string)tgt["why"] ?? "",
          TextStyle.Caption, 220f, 372f, eligible ? Theme.TextDim : Theme.TextMuted).supportRichText = false;
    }

    // ----- What happens -----
    string destName = targets.OfType<JObject>().FirstOrDefault(t => (string)t["id"] == _target)?["name"]?.ToString()
        ?? "the realm you choose";
    flow.Header("What happens");
    int cooldown = p["cooldownDays"]?.Value<int>() ?? 0;
    Para(flow, _name + " moves to " + destName + " with its level, class, gear, bags, "
        + "bank, quests, reputation, achievements and collections.");
    Para(flow, "It can never move back to a realm with more players, so it can't return "
        + "to " + hereName + " while " + hereName + " is busier."
        + (cooldown > 0 ? string.Format(" This account can move a character again after "
            + "{0} days.", cooldown) : ""));
    Para(flow, "Friends, mail and dungeon lockouts stay on " + hereName + ". Your account's "
        + "achievements and other characters there stay too.");
    foreach (string b in (p["handovers"] as JArray ?? new JArray()).Select(x => (string)x).Take(8))
      Para(flow, b, Theme.Warn);
    // Counts the handovers past the eight shown: 11 entries gives "...and 3 more"; when the array
    // is missing, the null falls through to 0.
    int extra = (p["handovers"] as JArray)?.Count - 8 ?? 0;
    if (extra > 0) Para(flow, string.Format("...and {0} more.", extra), Theme.Warn);

    // ----- Problems / confirmation -----
    JObject check = p["check"] as JObject;
    // Only an explicit nameFree of false counts as taken; a missing check or field does not.
    bool nameTaken = check != null && check["nameFree"]?.Value<bool>() == false;
    var blockers = (p["blockers"] as JArray ?? new JArray()).Select(x => (string)x).ToList();
    // When the name is taken, blockers about the name are left out of the move check, because the
    // new-name field deals with them; they are still listed for the player.
    var shown = blockers.Where(b => !nameTaken || !b.StartsWith("The name ", StringComparison.Ordinal)).ToList();
    if (blockers.Count > 0)
    {
      flow.Header("Before you can move");
      foreach (string b in blockers) Para(flow, b, Theme.Bad);
    }
    float fieldW = 612f;
    if (nameTaken)
    {
      Para(flow, "New name on " + destName + " (names are unique on each realm):", Theme.Text);
      _newName = UiKit.Input(content, "A new name, 3-16 letters", _typedNew, new Vector2(0, 1), Vector2.zero,
          fieldW, InputField.ContentType.Alphanumeric, 16, 36f);
      UiKit.PlaceBox((RectTransform)_newName.transform, 0f, flow.Y, fieldW, 36f);
      flow.Space(44f);
    }
    // The confirmation field appears only after a destination has been picked.
    if (_target != null)
    {
      Para(flow, "Type " + _name + " to confirm:", Theme.Text);
      _confirm = UiKit.Input(content, _name, _typedConfirm, new Vector2(0, 1), Vector2.zero,
          fieldW, InputField.ContentType.Alphanumeric, 16, 36f);
      UiKit.PlaceBox((RectTransform)_confirm.transform, 0f, flow.Y, fieldW, 36f);
      flow.Space(44f);
    }
    if (_status.Length > 0) Para(flow, _status, Theme.Warn);

    // Moving needs the chosen target listed as eligible, a name check present, no remaining
    // blockers and no request in flight.
    bool canMove = targets.OfType<JObject>().Any(t => (string)t["id"] == _target
            && t["eligible"]?.Value<bool>() == true)
        && check != null && shown.Count == 0 && !_busy;
    _win.FooterButton("Close", ButtonKind.Secondary, Close, true, 130f);
    _win.FooterButton("Check again", ButtonKind.Secondary, () => Ask(_target), !_busy, 170f);
    _win.FooterButton("Move character", ButtonKind.Danger, () =>
    {
      string typed = (_typedConfirm ?? "").Trim();
      // The name is compared ignoring case. A mismatch or an empty new name only sets a status and
      // rebuilds; no request is sent.
      if (!string.Equals(typed, _name, StringComparison.OrdinalIgnoreCase))
      {
        _status = "Type " + _name + " to confirm.";
        _version++;
        return;
      }
      if (nameTaken && NewName().Length == 0)
      {
        _status = "Choose a new name first.";
        _version++;
        return;
      }
      Start();
    }, canMove, 210f);
  }

  // ----- Diagnostics & tests -----
  public static object State() => new
  {
    open = IsOpen,
    busy = _busy,
    name = _name,
    target = _target,
    status = _status,
    preview = _preview?.ToString(Formatting.None),
  };

  public static void TestAsk(string target) => Ask(target);

  /// <summary>
  /// Sets the typed values directly and skips the Move button's own checks, leaving them to the
  /// server.
  /// </summary>
  public static void TestStart(string confirm, string newName)
  {
    _typedConfirm = confirm ?? "";
    _typedNew = newName ?? "";
    Start();
  }

  public static void TestCancel() => CancelMove();
}
