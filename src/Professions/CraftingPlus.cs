/*
 * Lets crafting draw stackable materials from nearby chests, and lets one press repeat a craft a
 * chosen number of times. On the client, Harmony patches make requirement checks and the
 * requirement list count chest contents. When only the chests cover a craft, the press is held
 * back and a ChestPull routed RPC asks the server for the shortfall. The server claims the chests
 * around the player, waits for ownership to settle through the Later queue, removes the items and
 * answers with ChestPulled. The reply handler fills the bags, then presses craft again or runs a
 * caller's callback. Tick must run every frame: it registers both RPCs, runs the server work and
 * releases queued crafts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.UI;

namespace ValheimMMO.Professions
{
    [HarmonyPatch]
    public static class CraftingPlus
    {
        /// <summary>
        /// Request payload: a count, then prefab name and amount pairs; the server reads at most 16
        /// pairs.
        /// </summary>
        internal const string PullRpc = "ValheimMMO_ChestPull";
        /// <summary>
        /// Reply to the requesting peer: prefab name and amount-taken pairs, then the long returned
        /// by TrackPull.
        /// </summary>
        const string PulledRpc = "ValheimMMO_ChestPulled";
        static ConfigEntry<bool> _fromChests;
        static ConfigEntry<float> _range;
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Callback of the one outstanding RequestPull. While it is set, RequestPull refuses and a
        /// craft press that needs chests is swallowed. RPC_Pulled clears it before calling it.
        /// </summary>
        internal static Action<int> PullDone;
        /// <summary>
        /// Seconds a freshly claimed container is left alone before its inventory is read; the
        /// retry is scheduled 0.1 s after this.
        /// </summary>
        const float ClaimSettle = 1f;
        /// <summary>
        /// Callback of the one outstanding PullFor; it is cleared when it runs or when the session
        /// ends in Tick.
        /// </summary>
        static Action<int> _afterPull;

        /// <summary>
        /// Crafts per press, kept in 1..99 by SetAmount.
        /// </summary>
        public static int Amount { get; private set; } = 1;
        // Chest containers in the world, kept by the Awake/OnDestroyed hooks.
        static readonly List<Container> Containers = new List<Container>();

        // Containers we claimed ownership of, by time of the claim: ownership
        // arrives later, so a pull waits before reading them.
        static readonly Dictionary<ZDOID,float> ClaimedAt = new Dictionary<ZDOID,float>();
        // Work the server runs once its time has come.
        static readonly List<KeyValuePair<float,Action>> Later = new List<KeyValuePair<float,Action>>();

        // A container can be open by another player.
        static bool InUse(Container c,ZNetView view)
            => c.IsInUse()||(view.GetZDO().GetInt(ZDOVars.s_inUse,0)==1);
        // InventoryGui keeps the selected recipe and its item data in the
        // private m_selectedRecipe; it is read by name.
        static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui),"m_selectedRecipe");
        /// <summary>
        /// The selected entry is read as an untyped object, and its ItemData and Recipe properties
        /// are read through Traverse; a non-null ItemData means the selection is an upgrade of that
        /// item.
        /// </summary>
        static Recipe Selected(InventoryGui gui,out ItemDrop.ItemData upgrading)
        {
            object sel=SelectedField.GetValue(gui);
            upgrading=Traverse.Create(sel).Property("ItemData").GetValue<ItemDrop.ItemData>();
            return Traverse.Create(sel).Property("Recipe").GetValue<Recipe>();
        }
        /// <summary>
        /// Counts as on until Bind has created the setting, then follows it.
        /// </summary>
        public static bool Enabled => _fromChests==null||_fromChests.Value;
        public static void Bind(ConfigFile config)
        {
            _fromChests=ServerConfig.Bind<bool>(config,"Crafting","FromChests",true,
                "Craft with materials from nearby chests too (your bags first)");
            _range=ServerConfig.Bind<float>(config,"Crafting","ChestRange",20f,
                "How far (metres) crafting reaches into chests around the player");
        }
        /// <summary>
        /// Asks the server for specific items outside a craft; done receives the number of item
        /// kinds in the reply. Returns false without sending when any pull is outstanding or
        /// nothing is wanted.
        /// </summary>
        internal static bool RequestPull(Dictionary<string,int> wants,Action<int> done)
        {
            if(_pending||PullDone!=null||_afterPull!=null||ZRoutedRpc.instance==null||wants.Count==0) { return false; }
            var pkg=new ZPackage();
            // Only the first 16 entries are sent, which matches the server's read limit.
            pkg.Write(Mathf.Min(wants.Count,16));
            foreach(var kv in wants.Take(16)) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            PullDone=done;
            ZRoutedRpc.instance.InvokeRoutedRPC(PullRpc,pkg);
            return true;
        }
        /// <summary>
        /// Sums pullable stacks per shared item name over every usable chest near the player, e.g.
        /// 30 wood in one chest and 12 in another give 42. Returns an empty map when chest crafting
        /// is off.
        /// </summary>
        internal static Dictionary<string,int> ChestTotals(Player p)
        {
            var totals=new Dictionary<string,int>();
            if(!Enabled||p==null) { return totals; }
            foreach(Container c in Usable(p.transform.position,p.GetPlayerID()))
            {
                foreach(ItemDrop.ItemData item in c.GetInventory().GetAllItems())
                {
                    if(!Pullable(item)) { continue; }
                    totals[item.m_shared.m_name]=(totals.TryGetValue(item.m_shared.m_name,out int had)?had:0)+item.m_stack;
                }
            }
            return totals;
        }
        /// <summary>
        /// Private game members reached by name; these lookups run once, when the class is first
        /// used.
        /// </summary>
        static readonly MethodInfo CheckAccessMethod=AccessTools.Method(typeof(Container),"CheckAccess",new[]{typeof(long)});
        static readonly MethodInfo CraftPressed=AccessTools.Method(typeof(InventoryGui),"OnCraftPressed");
        static readonly AccessTools.FieldRef<InventoryGui,float> CraftTimer=
            AccessTools.FieldRefAccess<InventoryGui,float>("m_craftTimer");
        static readonly AccessTools.FieldRef<InventoryGui,ItemDrop.ItemData> UpgradeItem=
            AccessTools.FieldRefAccess<InventoryGui,ItemDrop.ItemData>("m_craftUpgradeItem");
        static readonly AccessTools.FieldRef<InventoryGui,Recipe> CraftRecipe=
            AccessTools.FieldRefAccess<InventoryGui,Recipe>("m_craftRecipe");
        static readonly AccessTools.FieldRef<Container,ZNetView> ContainerView=
            AccessTools.FieldRefAccess<Container,ZNetView>("m_nview");
        static readonly MethodInfo LoadMethod=AccessTools.Method(typeof(Container),"Load");
        /// <summary>
        /// The configured reach, clamped to 0..50 m, with 20 m when unbound; Usable adds a guild
        /// hall bonus on top.
        /// </summary>
        static float Range=>Mathf.Clamp(_range?.Value??20f,0f,50f);

        /// <summary>
        /// Every container registers itself here on Awake, so the list holds all loaded containers,
        /// not only chests near the player.
        /// </summary>
        [HarmonyPatch(typeof(Container),"Awake"),HarmonyPostfix]
        static void Container_Awake(Container __instance) { Containers.Add(__instance); }
        /// <summary>
        /// Containers destroyed without OnDestroyed leave Unity-null entries, which Loaded and
        /// Usable strip.
        /// </summary>
        [HarmonyPatch(typeof(Container),"OnDestroyed"),HarmonyPostfix]
        static void Container_OnDestroyed(Container __instance) { Containers.Remove(__instance); }
        public static List<Container> Loaded { get { Containers.RemoveAll(c=>c==null); return Containers; } }
        /// <summary>
        /// Lazily yields the containers a player at this position may draw from. Each one is
        /// checked in order: valid view, not open, within range, not on a player, not a tombstone,
        /// CheckAccess passes and, on a client only, the local ward allows Containers.
        /// </summary>
        static IEnumerable<Container> Usable(Vector3 at,long playerId)
        {
            Containers.RemoveAll(c=>c==null);
            float range=Range+GuildHalls.ChestRangeBonus(at,playerId);
            foreach(Container c in Containers)
            {
                ZNetView nview=ContainerView(c);
                if(nview==null||!nview.IsValid()||InUse(c,nview)
                    ||Vector3.Distance(c.transform.position,at)>range
                    // A dropped body's container belongs to its player.
                    ||c.GetComponentInParent<Player>()!=null
                    // Tombstones are never used as crafting chests.
                    ||c.GetComponent<TombStone>()!=null)
                    continue;
                // The server skips the client ward test here; Pull applies its own strict ward
                // check instead.
                if((bool)CheckAccessMethod.Invoke(c,new object[]{playerId}))
                    // On clients a foreign ward's Containers flag hides the chest.
                    if(ZNet.instance==null||ZNet.instance.IsServer()
                       ||Territory.TerritoryClient.AllowedHere(c.transform.position,Territory.WardPerm.Containers,
                           out string refusalContainers))
                        yield return c;
            }
        }
        // Only plain stackables are taken from chests.
        static bool Pullable(ItemDrop.ItemData item)
            => item.m_shared.m_maxStackSize>1&&item.m_customData.Count==0;
        /// <summary>
        /// Upgrade-only resources count only at quality 2 and above, i.e. when upgrading.
        /// </summary>
        static bool Counts(Piece.Requirement req,int quality)
            => req.m_resItem!=null&&(!req.m_upgraderResource||quality>1);
        /// <summary>
        /// Total pullable units of one shared name in usable chests, or 0 when chest crafting is
        /// off.
        /// </summary>
        static int InChests(Player p,string sharedName)
        {
            if(!Enabled) { return 0; }
            return Usable(p.transform.position,p.GetPlayerID()).SelectMany(c=>c.GetInventory().GetAllItems())
                .Where(i=>i.m_shared.m_name==sharedName&&Pullable(i)).Sum(i=>i.m_stack);
        }
        // When the bags fall short for the local player, nearby chests count too.
        [HarmonyPatch(typeof(Player),"HaveRequirementItems")]
        [HarmonyPostfix]
        static void Player_HaveRequirementItems(Player __instance,Recipe piece,bool discover,
                                                int qualityLevel,int amount,ref bool __result)
        {
            // Only a failed check for the local player changes. A discovery check, or one made
            // inside BagsSuffice, keeps the game's answer.
            if(__result||discover||_inventoryOnly||!Enabled
               ||__instance!=Player.m_localPlayer||piece==null) { return; }
            // The result becomes true when bags plus chests cover every counted requirement for
            // the requested amount.
            __result=Missing(__instance,piece,qualityLevel,amount,true).Count==0;
        }
        /// <summary>
        /// Maps each short requirement to how much is lacking. Need is the per-level amount times
        /// amount, e.g. 4 hide × 3 crafts = 12; with 5 in bags and 4 in chests, 3 is missing. Keys
        /// are prefab names so the server can look the items up.
        /// </summary>
        static Dictionary<string,int> Missing(Player p,Recipe recipe,int quality,int amount,bool countChests)
        {
            var missing=new Dictionary<string,int>();
            foreach(Piece.Requirement req in recipe.m_resources)
            {
                if(!Counts(req,quality)) { continue; }
                int need=req.GetAmount(quality)*amount;
                if(need<=0) { continue; }
                string shared=req.m_resItem.m_itemData.m_shared.m_name;
                int have=p.GetInventory().CountItems(shared)+(countChests?InChests(p,shared):0);
                if(have<need) { missing[req.m_resItem.name]=need-have; }
            }
            return missing;
        }
        // What the game says about the bags alone, with the chest count
        // switched off.
        static bool BagsSuffice(Player p,Recipe recipe,int quality)
        {
            // While the flag is set, the HaveRequirementItems postfix returns early, so this gives
            // the bags-only verdict; finally clears it even if the call throws.
            _inventoryOnly=true;
            try { return p.HaveRequirements(recipe,false,quality,1); }
            finally { _inventoryOnly=false; }
        }
        // A requirement the bags can't meet but the chests can shows its
        // count in the FromChests colour.
        [HarmonyPatch(typeof(InventoryGui),"SetupRequirement")]
        [HarmonyPostfix]
        static void InventoryGui_SetupRequirement(Transform elementRoot,Piece.Requirement req,
                                                  Player player,bool craft,int quality,int craftMultiplier)
        {
            // Only craft lists are recoloured, and only when chest crafting is on.
            if(!craft||!Enabled||elementRoot==null||req?.m_resItem==null||player==null) { return; }
            string shared=req.m_resItem.m_itemData.m_shared.m_name;
            int amount=req.GetAmount(quality)*craftMultiplier;
            int have=player.GetInventory().CountItems(shared);
            // The colour marks exactly the case where the bags are short but bags plus chests are
            // enough.
            if(amount<=0||have>=amount||have+InChests(player,shared)<amount) { return; }
            TMPro.TMP_Text count=elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
            if(count!=null) { count.color=FromChests; }
        }
        static readonly Color FromChests=new Color(0.56f,0.83f,1f);
        /// <summary>
        /// _pending is true while a craft press waits for a ChestPulled reply. _inventoryOnly is
        /// true inside BagsSuffice, and _fromQueue is true inside Press.
        /// </summary>
        static bool _pending,_inventoryOnly,_fromQueue;
        static float _pendingSince;
        // Consecutive crafts remaining; every abort path zeroes it.
        static int _left;
        /// <summary>
        /// Set after a queued craft finishes; Tick presses craft again once the game's craft timer
        /// is below zero.
        /// </summary>
        static bool _startNext;
        /// <summary>
        /// The recipe the queue belongs to; changing the selection ends the queue.
        /// </summary>
        static Recipe _queuedRecipe;
        // Presses craft for a queued craft without restarting the queue.
        static void Press(InventoryGui gui)
        {
            // The flag stops the OnCraftPressed prefix from resetting _left and _queuedRecipe.
            _fromQueue=true;
            try { CraftPressed.Invoke(gui,null); }
            finally { _fromQueue=false; }
        }
        /// <summary>
        /// Runs before the game's craft press. It returns true to let the game proceed and false to
        /// hold the press while chests are pulled from. A user press starts a new queue.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui),"OnCraftPressed"),HarmonyPrefix]
        static bool InventoryGui_OnCraftPressed(InventoryGui __instance)
        {
            Player p=Player.m_localPlayer;
            Recipe recipe=Selected(__instance,out ItemDrop.ItemData upgrade);
            if(p==null||recipe==null) { return true; }
            bool upgrading=upgrade!=null;
            if(!_fromQueue)
            {
                // Upgrades never repeat; a new craft of Amount 5 leaves 4 crafts queued after this
                // one.
                _left=upgrading?0:Amount-1;
                _queuedRecipe=recipe;
            }
            if(!Enabled) { return true; }
            // An upgrade checks the requirements of the next quality level.
            int quality=upgrading?upgrade.m_quality+1:1;
            if(BagsSuffice(p,recipe,quality)) { return true; }
            Dictionary<string,int> missing=Missing(p,recipe,quality,1,false);
            // Proceeds normally when the bags suffice, or when even bags plus chests fall short,
            // which leaves the game's own failure handling.
            if(missing.Count==0||Missing(p,recipe,quality,1,true).Count>0) { return true; }
            // A pull is already under way.
            if(PullDone!=null||(_pending&&Time.time-_pendingSince<5f)) { return false; }
            var pkg=new ZPackage();
            pkg.Write(missing.Count);
            foreach(var kv in missing) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // Only the shortfall is requested, not the full recipe amount, and one unit of the
            // craft is requested, not the whole queue.
            ZRoutedRpc.instance.InvokeRoutedRPC(PullRpc,pkg);
            _pending=true; _pendingSince=Time.time;
            return false;
        }
        /// <summary>
        /// Runs first among DoCrafting prefixes. Chests were only pulled into the bags, so the bags
        /// must now hold everything. Otherwise the craft is refused and the queue is cleared.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui),"DoCrafting"),HarmonyPrefix,HarmonyPriority(Priority.First)]
        static bool InventoryGui_DoCrafting(InventoryGui __instance,Player player)
        {
            Recipe recipe=CraftRecipe(__instance);
            ItemDrop.ItemData upgrade=UpgradeItem(__instance);
            if(recipe==null||player.NoCostCheat()
               ||BagsSuffice(player,recipe,upgrade!=null?upgrade.m_quality+1:1))
            {
                return true;
            }
            // Still short when the craft finishes: the game's missing message.
            player.Message(MessageHud.MessageType.Center,"$msg_missingrequirement");
            // Zeroing _left here also keeps the postfix from queuing another craft, since Harmony
            // postfixes run even after a prefix skips the original.
            _left=0;
            return false;
        }
        [HarmonyPatch(typeof(InventoryGui),"DoCrafting"),HarmonyPostfix]
        static void InventoryGui_DoCrafting_Post()
        {
            // One craft done: the next is released once the craft timer allows.
            if(_left>0) { _left--; _startNext=true; }
        }
        [HarmonyPatch(typeof(InventoryGui),"OnCraftCancelPressed"),HarmonyPostfix]
        static void InventoryGui_OnCraftCancelPressed()
        {
            // Cancelling also forgets a pending pull, so its reply fills the bags without pressing
            // craft.
            _left=0; _startNext=false; _pending=false;
        }
        public static void Tick()
        {
            // With no network session there is nothing to register or tick.
            if(ZRoutedRpc.instance==null||ZNet.instance==null)
            {
                // Forget the old instance so the next session registers afresh. A PullFor of the
                // old session gets no reply, so it no longer holds back the next pull.
                _registeredOn=null;
                _afterPull=null;
                return;
            }
            // A new session brings a new ZRoutedRpc instance, so both handlers are registered once
            // per instance.
            if(!ReferenceEquals(_registeredOn,ZRoutedRpc.instance))
            {
                _registeredOn=ZRoutedRpc.instance;
                // Pull requests are only served on the server; on clients the request is ignored.
                _registeredOn.Register<ZPackage>(PullRpc,(sender,pkg) =>
                { if(ZNet.instance!=null&&ZNet.instance.IsServer()) { RPC_Pull(sender,pkg); } });
                _registeredOn.Register<ZPackage>(PulledRpc,RPC_Pulled);
            }
            if(ZNet.instance.IsServer()) { ServerTick(); }
            InventoryGui gui=InventoryGui.instance;
            if(gui==null||Player.m_localPlayer==null) { return; }
            // Closing the inventory ends the queue.
            if(!InventoryGui.IsVisible()) { _left=0; _startNext=false; _pending=false; return; }
            AmountControl.Tick(gui);
            CraftingFilter.Tick(gui);
            // A negative craft timer means no craft is in progress.
            if(_startNext&&CraftTimer(gui)<0f)
            {
                _startNext=false;
                Recipe sel=Selected(gui,out _);
                if(sel!=_queuedRecipe) { _left=0; return; }
                Press(gui);
                // Nothing started and no pull pending: the queue ends.
                if(CraftTimer(gui)<0f&&!_pending) { _left=0; }
            }
        }
        static void RPC_Pull(long sender,ZPackage pkg)
        {
            // The count is capped at 16 and each amount is clamped to 0..9999 before any work is
            // done.
            int count=Mathf.Min(pkg.ReadInt(),16);
            var wants=new List<KeyValuePair<string,int>>();
            for(int i=0;i<count;i++)
            {
                wants.Add(new KeyValuePair<string,int>(pkg.ReadString(),Mathf.Clamp(pkg.ReadInt(),0,9999)));
            }
            Pull(sender,wants,false);
        }
        /// <summary>
        /// Runs due Later entries and trims ClaimedAt; called from Tick only on the server.
        /// </summary>
        static void ServerTick()
        {
            // Walking backwards lets RemoveAt run without skipping entries. Each entry is removed
            // before it runs, so a throwing action is logged and never retried.
            for(int i=Later.Count-1;i>=0;i--)
            {
                if(Time.time<Later[i].Key) { continue; }
                Action run=Later[i].Value;
                Later.RemoveAt(i);
                try { run(); }
                catch(Exception e) { Plugin.Log.LogWarning("Chest crafting: "+e.Message); }
            }
            // Entries older than 60 s are pruned once the map exceeds 200.
            if(ClaimedAt.Count>200)
            {
                foreach(ZDOID id in ClaimedAt.Where(kv=>Time.time-kv.Value>60f).Select(kv=>kv.Key).ToList())
                {
                    ClaimedAt.Remove(id);
                }
            }
        }
        // Server side: takes what the player asked for out of the chests
        // around them, nearest first. Chests owned elsewhere are claimed
        // and the pull runs again once ownership has settled.
        static void Pull(long sender,List<KeyValuePair<string,int>> wants,bool retried)
        {
            ZNetPeer peer=ZNet.instance.GetPeer(sender);
            long playerId=Territory.TerritoryServer.PlayerIdOfPeer(sender);
            // Unknown peers or peers without a player id get no reply.
            if(peer==null||playerId==0) { return; }
            Vector3 at=peer.GetRefPos();
            long session=ZDOMan.GetSessionID();
            float now=Time.time;
            // The candidates are the chests usable from the peer's reference position that the
            // strict ward check allows, nearest first, so closer chests are emptied before farther
            // ones.
            List<Container> near=Usable(at,playerId)
                .Where(c=>Territory.TerritoryServer.AllowedForStrict(sender,c.transform.position,Territory.WardPerm.Containers))
                .OrderBy(c=>Vector3.Distance(c.transform.position,at)).ToList();
            bool waiting=false;
            var ready=new List<Container>();
            foreach(Container c in near)
            {
                ZNetView view=ContainerView(c);
                ZDO zdo=view.GetZDO();
                long owner=zdo.GetOwner();
                // An unowned chest is claimed and read at once, unless it was claimed within the
                // last second.
                if(owner==0) { view.ClaimOwnership(); }
                else if(owner!=session)
                {
                    // On the retry, chests still owned by another session are skipped rather than
                    // claimed again.
                    if(retried) { continue; }
                    view.ClaimOwnership();
                    ClaimedAt[zdo.m_uid]=now;
                    waiting=true;
                    continue;
                }
                // A chest claimed under a second ago is not read yet; on the first pass this
                // forces a retry, while on the retry it is left out.
                if(ClaimedAt.TryGetValue(zdo.m_uid,out float claimed)&&now-claimed<ClaimSettle)
                {
                    if(!retried) { waiting=true; }
                }
                else { ready.Add(c); }
            }
            // Any chest that is still settling defers the whole pull, so every chest is read in
            // one pass 1.1 s later.
            if(waiting&&!retried)
            {
                Later.Add(new KeyValuePair<float,Action>(now+ClaimSettle+0.1f,()=>Pull(sender,wants,true)));
                return;
            }
            // Each ready chest reloads its inventory before items are removed.
            foreach(Container c in ready) { LoadMethod?.Invoke(c,null); }
            var reply=new ZPackage();
            var taken=new List<KeyValuePair<string,int>>();
            var items=new List<KeyValuePair<ZDOID,ItemDrop.ItemData>>();
            var changed=new HashSet<Container>();
            foreach(var want in wants)
            {
                GameObject prefab=ObjectDB.instance.GetItemPrefab(want.Key);
                ItemDrop drop=prefab!=null?prefab.GetComponent<ItemDrop>():null;
                // Unknown prefab names and unstackable items are skipped.
                if(drop==null||drop.m_itemData.m_shared.m_maxStackSize<=1) { continue; }
                string name=drop.m_itemData.m_shared.m_name;
                int got=0;
                ZDOID from=ZDOID.None;
                foreach(Container c in ready)
                {
                    if(got>=want.Value) { break; }
                    Inventory inv=c.GetInventory();
                    // Take from this chest is the lesser of its pullable units and what is still
                    // wanted. For example, 10 wanted with 6 here and 8 in the next chest takes 6
                    // here, then 4 there.
                    int take=Mathf.Min(inv.GetAllItems().Where(x=>x.m_shared.m_name==name&&Pullable(x)).Sum(x=>x.m_stack),
                        want.Value-got);
                    if(take<=0) { continue; }
                    int rest=take;
                    // The matches are copied to a list first because RemoveItem changes the
                    // inventory being enumerated.
                    foreach(ItemDrop.ItemData stack in inv.GetAllItems().Where(x=>x.m_shared.m_name==name&&Pullable(x)).ToList())
                    {
                        if(rest<=0) { break; }
                        int n=Mathf.Min(stack.m_stack,rest);
                        inv.RemoveItem(stack,n);
                        rest-=n;
                    }
                    got+=take;
                    changed.Add(c);
                    // The first chest that supplied the item is recorded with it for TrackPull.
                    if(from==ZDOID.None) { from=ContainerView(c).GetZDO().m_uid; }
                }
                if(got>0)
                {
                    taken.Add(new KeyValuePair<string,int>(want.Key,got));
                    // One fresh stack of the whole amount taken stands for the item, built from
                    // the prefab's own data.
                    ItemDrop.ItemData item=drop.m_itemData.Clone();
                    item.m_dropPrefab=prefab;
                    item.m_stack=got;
                    item.m_worldLevel=(byte)Game.m_worldLevel;
                    items.Add(new KeyValuePair<ZDOID,ItemDrop.ItemData>(from,item));
                }
            }
            // Every chest whose inventory changed is reported to the shared chest server.
            foreach(Container c in changed) { InventoryExt.SharedChestServer.Changed(c); }
            reply.Write(taken.Count);
            foreach(var kv in taken) { reply.Write(kv.Key); reply.Write(kv.Value); }
            // The pull id written here is the value the client acknowledges leftovers against; 0
            // means none.
            reply.Write(InventoryExt.SharedChestServer.TrackPull(sender,items));
            if(taken.Count>0)
            {
                Plugin.Log.LogInfo("Chest crafting: "+peer.m_playerName+" took "
                    +string.Join(", ",taken.Select(kv=>kv.Value.ToString()+" "+kv.Key).ToArray())
                    +(retried?" (after taking chests back)":""));
            }
            // The reply goes only to the requesting peer, even when nothing was taken.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender,PulledRpc,reply);
        }
        // Client side: puts the pulled items in the bags; what doesn't fit
        // is acknowledged back or dropped at the player's feet.
        static void RPC_Pulled(long sender,ZPackage pkg)
        {
            Player p=Player.m_localPlayer;
            if(p==null) { return; }
            // The count is item kinds, not units; 0 means nothing could be taken.
            int count=pkg.ReadInt();
            var leftover=new List<KeyValuePair<int,int>>();
            var items=new List<ItemDrop.ItemData>();
            for(int i=0;i<count;i++)
            {
                string prefabName=pkg.ReadString();
                int stack=pkg.ReadInt();
                GameObject prefab=ObjectDB.instance.GetItemPrefab(prefabName);
                // Index i of items matches reply entry i, with null for an unknown prefab, so
                // leftover indices line up.
                ItemDrop.ItemData item=prefab!=null?prefab.GetComponent<ItemDrop>().m_itemData.Clone():null;
                items.Add(item);
                if(item==null) { leftover.Add(new KeyValuePair<int,int>(i,stack)); continue; }
                item.m_dropPrefab=prefab;
                item.m_stack=stack;
                item.m_worldLevel=(byte)Game.m_worldLevel;
                // An invalid grid position of -1,-1 is passed; whatever is not placed becomes
                // leftover.
                int placed=InventoryExt.SharedChestClient.PlaceInBags(p,item,new Vector2i(-1,-1));
                if(placed<stack) { leftover.Add(new KeyValuePair<int,int>(i,stack-placed)); }
            }
            // The pull id is read only if the package still has bytes left; otherwise it is 0.
            long pullId=pkg.GetPos()<pkg.Size()?pkg.ReadLong():0L;
            // With a pull id, leftovers are acknowledged back; without one, known leftover items
            // are dropped in front of the player.
            if(pullId!=0) { InventoryExt.SharedChestClient.Ack(pullId,leftover); }
            else
            {
                foreach(var kv in leftover)
                {
                    if(items[kv.Key]!=null)
                    {
                        ItemDrop.DropItem(items[kv.Key],kv.Value,
                            p.transform.position+p.transform.forward+Vector3.up,Quaternion.identity);
                    }
                }
            }
            // A RequestPull callback has priority and consumes the reply, so a pending craft press
            // is not continued.
            if(PullDone!=null)
            {
                Action<int> done=PullDone;
                PullDone=null;
                done(count);
                return;
            }
            Action<int> after=_afterPull;
            _afterPull=null;
            // A PullFor callback runs only when no craft press is waiting; otherwise the reply is
            // used for the craft and the callback is dropped.
            if(after!=null&&!_pending) { after(count); return; }
            bool pending=_pending;
            _pending=false;
            InventoryGui gui=InventoryGui.instance;
            // The craft is pressed again as a queued press, so _left is kept, and the bags now
            // hold the pulled items.
            if(pending&&count>0&&gui!=null&&InventoryGui.IsVisible()) { Press(gui); return; }
            if(pending&&count==0)
            {
                p.Message(MessageHud.MessageType.Center,"The chests around can't spare that right now");
            }
        }
        public static bool PullFor(Dictionary<string,int> wants,Action<int> after)
        {
            // Refuses while a craft pull or another PullFor is outstanding; an outstanding
            // RequestPull is not checked.
            if(!Enabled||ZRoutedRpc.instance==null||wants==null||wants.Count==0||_pending||_afterPull!=null) { return false; }
            var pkg=new ZPackage();
            pkg.Write(wants.Count);
            foreach(var kv in wants) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            _afterPull=after;
            ZRoutedRpc.instance.InvokeRoutedRPC(PullRpc,pkg);
            return true;
        }
        public static void SetAmount(int n)
        { Amount=Mathf.Clamp(n,1,99); }
        // The amount row, for other panels to line up with.
        public static RectTransform AmountRow => AmountControl.Root;

        // How many crafts bags plus nearby chests cover, from 1 to 99.
        public static int MaxCrafts(Player p,Recipe recipe)
        {
            // Starts at the cap of 99, so a recipe with no counted requirements gives 99.
            int max=99;
            foreach(Piece.Requirement req in recipe.m_resources)
            {
                if(!Counts(req,1)||req.GetAmount(1)<=0) { continue; }
                string shared=req.m_resItem.m_itemData.m_shared.m_name;
                int have=p.GetInventory().CountItems(shared)+InChests(p,shared);
                // Integer division gives the crafts each requirement allows; for example, 3 wood
                // each with 10 in bags and 5 in chests gives 5.
                max=Mathf.Min(max,have/req.GetAmount(1));
            }
            // Never below 1, even when a requirement is entirely missing.
            return Mathf.Max(1,max);
        }
        // Shrinks the recipe list so it ends above the amount row.
        static readonly Vector3[] Corners=new Vector3[4];
        /// <summary>
        /// Each hook whose bottom edge lies below the floor is shortened by the overlap, converted
        /// to local units by its scale.
        /// </summary>
        static void KeepListAbove(InventoryGui gui)
        {
            RectTransform row=AmountControl.Root;
            if(row==null||gui.m_recipeListRoot==null) { return; }
            row.GetWorldCorners(Corners);
            // Corners[1] is the top-left corner, so the floor is the row's top edge plus a 4-unit
            // scaled gap.
            float floor=Corners[1].y+4f*row.lossyScale.y;
            foreach(RectTransform hook in new[]
            {
                gui.m_recipeListRoot.parent as RectTransform,
                gui.m_recipeListScroll!=null?gui.m_recipeListScroll.transform as RectTransform:null})
            {
                if(hook==null) { continue; }
                hook.GetWorldCorners(Corners);
                // Differences under half a unit and collapsed scales are ignored.
                if(Corners[0].y>=floor-0.5f||hook.lossyScale.y<=0.0001f) { continue; }
                float offset=(floor-Corners[0].y)/hook.lossyScale.y;
                hook.sizeDelta-=new Vector2(0f,offset);
                // Moving by offset times (1 − pivot.y) keeps the top edge fixed; with pivot 0.5
                // and offset 20, height drops 20 and the centre rises 10.
                hook.anchoredPosition+=new Vector2(0f,offset*(1f-hook.pivot.y));
            }
        }

        /// <summary>
        /// Builds a snapshot of the chest-crafting state as an anonymous object. It holds the flags
        /// and queue, the selected recipe, usable chest count, max crafts, and per-requirement bag
        /// and chest counts. Each usable chest is listed as "id: name×stack/customDataCount"
        /// entries.
        /// </summary>
        public static object State(Player p)
        {
            ItemDrop.ItemData _;
            Recipe recipe=InventoryGui.instance!=null?Selected(InventoryGui.instance,out _):null;
            return new
            {
                enabled=Enabled,amount=Amount,left=_left,pending=_pending,
                recipe=recipe?.name,chests=p!=null?Usable(p.transform.position,p.GetPlayerID()).Count():0,
                maxCrafts=p!=null&&recipe!=null?MaxCrafts(p,recipe):0,
                needs=p==null||recipe==null?null:recipe.m_resources.Where(q=>Counts(q,1))
                    .Select(q=>new { item=q.m_resItem.name,need=q.GetAmount(1),
                        bags=p.GetInventory().CountItems(q.m_resItem.m_itemData.m_shared.m_name),
                        chest=InChests(p,q.m_resItem.m_itemData.m_shared.m_name) }).ToArray(),
                sources=p==null?null:Usable(p.transform.position,p.GetPlayerID()).Select(c=>
                    string.Format("{0}: ",ContainerView(c).GetZDO()?.m_uid)+string.Join(",",
                        c.GetInventory().GetAllItems().Select(i=>string.Format("{0}x{1}/{2}",i.m_shared.m_name,i.m_stack,i.m_customData.Count)).ToArray())).ToArray()
            };
        }
        /// <summary>
        /// Draws and updates the minus, count, plus and Max row beside the craft button; it is
        /// built once and repositioned every tick.
        /// </summary>
        static class AmountControl
        {
            public static RectTransform Root => _root;
            static RectTransform _root;
            static Text _count;
            /// <summary>
            /// The last drawn state; -1 forces the first draw.
            /// </summary>
            static int _shown=-1;
            public static void Tick(InventoryGui gui)
            {
                if(gui==null||gui.m_craftButton==null) { return; }
                if(!UiMode.Owns(Feature.CraftAmount))
                {
                    if(_root!=null&&_root.gameObject.activeSelf) { _root.gameObject.SetActive(false); }
                    // Turning the row off also resets Amount to 1.
                    Amount=1; // The remembered multi-craft count would silently apply while off.
                    return;
                }
                // The row sits beside the craft button.
                if(_root==null)
                {
                    // The row is parented to the craft button's parent so they share layout space.
                    var ctRoot=(RectTransform)gui.m_craftButton.transform.parent;
                    _root=UiKit.Rect("ValheimMMO_CraftAmount",ctRoot,new Vector2(0.5f,0.5f),
                        Vector2.zero,new Vector2(200f,34f),new Vector2(1f,0.5f));
                    UiKit.Button(_root,"-",ButtonKind.Secondary,new Vector2(0f,0.5f),new Vector2(18f,0f),36f,
                        ()=>SetAmount(Amount-1),true,true);
                    _count=UiKit.Label(_root,"1",TextStyle.BodyBold,Theme.GoldBright,TextAnchor.MiddleCenter,
                        new Vector2(0f,0.5f),new Vector2(62f,0f),new Vector2(44f,30f));
                    UiKit.Button(_root,"+",ButtonKind.Secondary,new Vector2(0f,0.5f),new Vector2(106f,0f),36f,
                        ()=>SetAmount(Amount+1),true,true);
                    UiKit.Button(_root,"Max",ButtonKind.Secondary,new Vector2(0f,0.5f),new Vector2(166f,0f),60f,
                        ()=>{
                            Recipe sel=InventoryGui.instance!=null?Selected(InventoryGui.instance,out _):null;
                            if(sel!=null&&Player.m_localPlayer!=null) { SetAmount(MaxCrafts(Player.m_localPlayer,sel)); }
                        },true,true);
                }
                // Keep a small gap from the button's drawn edge.
                UiFit.Box fit=UiFit.Drawn(gui.m_craftButton.transform);
                if(!fit.Empty)
                {
                    // The row's pivot is its right middle, so its right edge sits 10 scaled units
                    // left of the button's drawn left edge, centred vertically.
                    Vector3 want=new Vector3(fit.X0-10f*_root.lossyScale.x,
                        (fit.Y0+fit.Y1)/2f,_root.position.z);
                    // Moves of under about 0.7 units are ignored, which avoids rewriting the
                    // position every frame.
                    if((_root.position-want).sqrMagnitude>0.5f) { _root.position=want; }
                }
                // Shown for a new craft (not an upgrade) while the craft button is.
                Recipe selected=Selected(gui,out ItemDrop.ItemData upgrade);
                bool show=selected!=null&&upgrade==null&&gui.m_craftButton.gameObject.activeInHierarchy;
                if(_root.gameObject.activeSelf!=show) { _root.gameObject.SetActive(show); }
                if(show) { KeepListAbove(gui); }
                // Redraw only when the amount or the queue changes.
                int state=Amount*100+Mathf.Min(_left,99);
                if(state==_shown) { return; }
                _shown=state;
                // While a queue runs the label shows the amount with the crafts still to go,
                // counting the one in progress, e.g. "5 (4)".
                _count.text=_left>0?string.Format("{0} ({1})",Amount,_left+1):Amount.ToString();
            }
        }
    }
}
