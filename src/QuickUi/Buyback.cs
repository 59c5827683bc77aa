namespace ValheimMMO.QuickUi;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using global::ValheimMMO.Core;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>One item a vendor bought from a player, with the price that player was paid for it.</summary>
public class BuybackEntry
{
  public int Id;
  public Bank.BankItem Item;
  public long Price;
}

/// <summary>The outcome of a buy-back request.</summary>
public class BuybackResult
{
  public bool Ok;
  public string Reason = "";
  public BuybackEntry Entry;
}

/// <summary>
/// The last items each player sold to a vendor, which that player can buy back at the price they were paid.
/// </summary>
/// <remarks>
/// The list lives on the server and is kept per player name. A recorded sale is priced again on the server, and it
/// is refused unless the offered price matches. A buy-back must name the listed price.
/// </remarks>
public static class BuybackServer
{
  /// <summary>How many sold items each player can buy back.</summary>
  public const int Max = 12;

  public const string SoldRpc = "ValheimMMO_BbSold";
  public const string BuyRpc = "ValheimMMO_BbBuy";
  public const string ListReqRpc = "ValheimMMO_BbReq";
  public const string ListRpc = "ValheimMMO_BbList";
  public const string ResultRpc = "ValheimMMO_BbResult";

  private const int MaxRequestLength = 65536;

  private static readonly Dictionary<string, List<BuybackEntry>> Lists =
    new(StringComparer.OrdinalIgnoreCase);

  /// <summary>The id given to the next recorded sale.</summary>
  private static int _nextId = 1;

  private static ZRoutedRpc _registeredOn;

  /// <summary>The last 40 sales and buy-backs handled.</summary>
  public static readonly List<string> Log = new();

  private static ConfigEntry<bool> _enabled;
  public static bool Enabled => _enabled is null || _enabled.Value;

  public static void Bind(ConfigFile config) =>
    _enabled = ServerConfig.Bind(config, "Buyback", "Enabled", true,
      "Vendors keep the last 12 items you sold so you can buy them back at the price you were paid. Off: no buyback list or tab");

  /// <summary>Hooks the three buy-back RPCs on the host. Safe to call every frame; binds once per session.</summary>
  public static void Tick()
  {
    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
    {
      // Only clear the lists once the session is gone, not while ZRoutedRpc is not ready yet.
      if (ZNet.instance == null)
      {
        _registeredOn = null;
        Lists.Clear();
      }
      return;
    }
    if (ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
    {
      return;
    }

    _registeredOn = ZRoutedRpc.instance;
    _registeredOn.Register<string>(SoldRpc, RPC_Sold);
    _registeredOn.Register<int, long>(BuyRpc, RPC_Buy);
    _registeredOn.Register(ListReqRpc, (long sender) => SendList(sender));
  }

  /// <summary>The name of whoever sent the request. A request from the host itself carries the host's own id.</summary>
  private static string NameOf(long sender) =>
    sender == ZNet.GetUID() ? Game.instance?.GetPlayerProfile()?.GetName() : ZNet.instance.GetPeer(sender)?.m_playerName;

  public static List<BuybackEntry> ListOf(string name)
  {
    if (string.IsNullOrEmpty(name))
    {
      return new List<BuybackEntry>();
    }
    if (!Lists.TryGetValue(name, out var list))
    {
      Lists[name] = list = new List<BuybackEntry>();
    }
    return list;
  }

  private static void Note(string line)
  {
    Log.Add(line);
    if (Log.Count > 40)
    {
      Log.RemoveAt(0);
    }
  }

  /// <summary>The price of what a player sold, priced again on the server, or -1 when it cannot be priced.</summary>
  public static long PriceOf(Bank.BankItem stored)
  {
    try
    {
      var probe = stored?.ToItem();
      return probe != null ? Loot.LootRoller.SellPrice(probe) : -1;
    }
    catch (Exception e)
    {
      Plugin.Log.LogWarning($"Buyback: could not price {stored?.Prefab}: {e.Message}");
      return -1;
    }
  }

  /// <summary>Records a sale for a player after checking the offered price against a fresh one. Returns the reason
  /// for a refusal, or null.</summary>
  public static string Record(string name, BuybackEntry sold)
  {
    if (string.IsNullOrEmpty(name) || sold?.Item == null || string.IsNullOrEmpty(sold.Item.Prefab))
    {
      return "bad request";
    }
    var price = PriceOf(sold.Item);
    if (price < 0)
    {
      return "unknown item";
    }
    if (price <= 0 || sold.Price != price)
    {
      return $"price {sold.Price} is not {price}";
    }

    var list = ListOf(name);
    list.Add(new BuybackEntry { Id = _nextId++, Item = sold.Item, Price = price });
    while (list.Count > Max)
    {
      list.RemoveAt(0);
    }
    return null;
  }

  /// <summary>Takes a sold item back out of the list, checking that the price is still the listed one.</summary>
  public static BuybackResult Take(string name, int id, long price)
  {
    var list = ListOf(name);
    var e = list.FirstOrDefault(x => x.Id == id);
    if (e is null)
    {
      return new BuybackResult { Reason = "no longer for sale" };
    }
    if (e.Price != price)
    {
      return new BuybackResult { Reason = "wrong price" };
    }

    list.Remove(e);
    return new BuybackResult { Ok = true, Entry = e };
  }

  private static void RPC_Sold(long sender, string json)
  {
    if (!Enabled)
    {
      return;
    }
    var name = NameOf(sender);
    if (string.IsNullOrEmpty(name) || json == null || json.Length > MaxRequestLength)
    {
      return;
    }
    BuybackEntry sold;
    try
    {
      sold = JsonConvert.DeserializeObject<BuybackEntry>(json);
    }
    catch
    {
      Note($"{name}: unreadable sale");
      return;
    }

    var refused = Record(name, sold);
    Note(refused == null
      ? $"{name}: sold {sold.Item.Prefab} for {sold.Price}"
      : $"{name}: sale of {sold?.Item?.Prefab} not recorded: {refused}");
    SendList(sender);
  }

  private static void RPC_Buy(long sender, int id, long price)
  {
    if (!Enabled)
    {
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc,
        JsonConvert.SerializeObject(new BuybackResult { Reason = "buyback is off" }));
      return;
    }
    var name = NameOf(sender);
    if (string.IsNullOrEmpty(name))
    {
      return;
    }
    var r = Take(name, id, price);
    Note(r.Ok ? $"{name}: bought back #{id} for {price}" : $"{name}: buyback #{id} at {price} refused: {r.Reason}");
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, JsonConvert.SerializeObject(r));
    SendList(sender);
  }

  private static void SendList(long sender)
  {
    if (!Enabled)
    {
      return;
    }
    var name = NameOf(sender);
    if (string.IsNullOrEmpty(name))
    {
      return;
    }
    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, JsonConvert.SerializeObject(ListOf(name)));
  }

  public static object Describe() => new
  {
    buyback = Lists.ToDictionary(kv => kv.Key, kv =>
      kv.Value.Select(e => new { id = e.Id, prefab = e.Item.Prefab, price = e.Price, kind = e.Item.KindKey() }).ToArray()),
    log = Log.ToArray()
  };
}
