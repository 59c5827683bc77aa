// Stand-in for the game's building and crafting types: Piece (a buildable object and its
// requirements), PieceTable (a tool's build list), CraftingStation and StationExtension, Recipe.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum PieceCategory
    {
        Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6,
        Meads = 7, Max = 8, All = 100
    }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public static List<Piece> s_allPieces = new List<Piece>();
    public static int s_ghostLayer;
    public static int s_pieceRayMask;

    static readonly int s_creatorKey = ZDOVars.s_creator;

    public bool m_targetNonPlayerBuilt = true;
    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public bool m_isUpgrade;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public bool m_groundPiece;
    public bool m_allowAltGroundPlacement;
    public bool m_groundOnly;
    public bool m_cultivatedGroundOnly;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_clipEverything;
    public bool m_noInWater;
    public bool m_notOnWood;
    public bool m_notOnTiltingSurface;
    public bool m_inCeilingOnly;
    public bool m_notOnFloor;
    public bool m_noClipping;
    public bool m_onlyInTeleportArea;
    public bool m_allowedInDungeons;
    public float m_spaceRequirement;
    public bool m_repairPiece;
    public bool m_removePiece;
    public bool m_canRotate = true;
    public bool m_randomInitBuildRotation;
    public bool m_canBeRemoved = true;
    public bool m_allowRotatedOverlap;
    public bool m_vegetationGroundOnly;
    public List<Piece> m_blockingPieces = new List<Piece>();
    public float m_blockRadius;
    public ZNetView m_mustConnectTo;
    public float m_connectRadius;
    public bool m_mustBeAboveConnected;
    public bool m_noVines;
    public int m_extraPlacementDistance;
    public Heightmap.Biome m_onlyInBiome;
    public EffectList m_placeEffect = new EffectList();
    public string m_dlc = "";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_destroyedLootPrefab;
    public ZNetView m_nview;
    public long m_creator;
    public int m_myListIndex = -1;
    public static List<Piece> s_allComfortPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        if (!s_allPieces.Contains(this)) s_allPieces.Add(this);
        if (m_comfort > 0 && !s_allComfortPieces.Contains(this)) s_allComfortPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(s_creatorKey, 0L);
    }

    public virtual void OnDestroy()
    {
        s_allPieces.Remove(this);
        s_allComfortPieces.Remove(this);
    }

    public static List<Piece> GetAllPieces()
    {
        s_allPieces.RemoveAll(p => p == null);
        return s_allPieces;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in GetAllPieces())
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public static void GetAllComfortPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in GetAllPieces())
            if (piece.m_comfort > 0 && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSnapPoints(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
    {
        foreach (Piece piece in GetAllPieces())
        {
            if (Vector3.Distance(point, piece.transform.position) >= radius) continue;
            pieces?.Add(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSnapPoints(List<Transform> points) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid, PlatformUserID platformUserID)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_creatorKey, uid);
    }

    public long GetCreator()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetLong(s_creatorKey, m_creator);
        return m_creator;
    }

    public bool IsCreator()
    {
        long creator = GetCreator();
        return creator != 0L && Player.m_localPlayer != null && creator == Player.m_localPlayer.GetPlayerID();
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;
    public string FreeBuildKey() => "NoBuildCost";
    public void SetInvalidPlacementHeightlight(bool enabled) { }
    public string GetHoverName() => m_name;
    public bool IsUpgrade() => m_isUpgrade;
    public int GetComfort() => m_comfort;
    public void DropResources(HitData hitData = null) { }
    public void OnPlaced() { }
    public void SetPlaced(bool placed) { }
    public bool IsStatic() => false;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public bool m_useCategories = true;
    public bool m_canRemovePieces = true;
    public Skills.SkillType m_skill;
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[200];
    public Vector2Int[] m_lastSelectedPiece = new Vector2Int[200];
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();

    public List<Piece> GetPiecesInSelectedCategory()
    {
        var list = new List<Piece>();
        foreach (GameObject go in m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && (!m_useCategories || p.m_category == m_selectedCategory || p.m_category == Piece.PieceCategory.All)) list.Add(p);
        }
        return list;
    }

    public Piece GetSelectedPiece()
    {
        List<Piece> pieces = GetPiecesInSelectedCategory();
        Vector2Int sel = m_selectedPiece[(int)m_selectedCategory % m_selectedPiece.Length];
        int index = sel.y * 15 + sel.x;
        return index >= 0 && index < pieces.Count ? pieces[index] : null;
    }

    public void SetSelected(Vector2Int p) { m_selectedPiece[(int)m_selectedCategory % m_selectedPiece.Length] = p; }
    public void SetCategory(int index) { m_selectedCategory = (Piece.PieceCategory)index; }
    public Piece.PieceCategory GetSelectedCategory() => m_selectedCategory;

    public bool GetPieceIndex(Piece p, out Vector2Int index, out int category)
    {
        index = Vector2Int.zero;
        category = 0;
        if (p == null) return false;
        List<Piece> pieces = new List<Piece>();
        foreach (GameObject go in m_pieces)
        {
            Piece q = go != null ? go.GetComponent<Piece>() : null;
            if (q != null && q.m_category == p.m_category) pieces.Add(q);
        }
        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].m_name != p.m_name) continue;
            index = new Vector2Int(i % 15, i / 15);
            category = (int)p.m_category;
            return true;
        }
        return false;
    }

    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost) { }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public static List<CraftingStation> s_allStations => m_allStations;

    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public Transform m_roofCheckPoint;
    public Transform m_connectionPoint;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public GameObject m_areaMarker;
    public CircleProjector m_areaMarkerCircle;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public ZNetView m_nview;
    public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    public void OnDestroy() { m_allStations.Remove(this); }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
        {
            if (s == null || s.m_name != name) continue;
            if (Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange()) return s;
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDist = float.MaxValue;
        foreach (CraftingStation s in m_allStations)
        {
            if (s == null || s.m_name != name) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d < range && d < bestDist) { best = s; bestDist = d; }
        }
        return best;
    }

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < range) stations.Add(s);
    }

    public static CraftingStation GetCraftingStation(Vector3 point)
    {
        foreach (CraftingStation s in m_allStations)
            if (s != null && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStationBuildRange() => m_rangeBuild + (GetLevel() - 1) * m_extraRangePerLevel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? GetExtensions().Count : 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<StationExtension> GetExtensions()
    {
        m_attachedExtensions.Clear();
        foreach (StationExtension e in StationExtension.m_allExtensions)
            if (e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name &&
                Vector3.Distance(e.transform.position, transform.position) < e.m_maxStationDistance)
                m_attachedExtensions.Add(e);
        return m_attachedExtensions;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUsable(Player player, bool showMessage) => true;
    public bool InUseDistance(Humanoid human) => human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowAreaMarker() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerExtensionEffects() { }
    public void PokeInUse() { }
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;

    /// <summary>The player stands at this station: the inventory window opens with its crafting panel.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player p)) return false;
        p.SetCraftingStation(this);
        if (p == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class StationExtension : MonoBehaviour, Hoverable
{
    public static List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;
    public GameObject m_connectionPrefab;
    public Vector3 m_connectionOffset = Vector3.zero;
    public bool m_continousConnection;

    public void Awake() { if (!m_allExtensions.Contains(this)) m_allExtensions.Add(this); }
    public void OnDestroy() { m_allExtensions.Remove(this); }

    public string GetHoverText() => m_craftingStation != null ? m_craftingStation.m_name : "";
    public string GetHoverName() => GetHoverText();
    public CraftingStation FindClosestPrimaryStation(Vector3 point) =>
        m_craftingStation != null ? CraftingStation.FindClosestStationInRange(m_craftingStation.m_name, point, m_maxStationDistance) : null;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}
