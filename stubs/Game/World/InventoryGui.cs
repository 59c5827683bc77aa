// Stand-in for the game's InventoryGui (the inventory, container and crafting window). Awake sets
// instance; the window state (shown, open container, selected recipe, dragged item) is kept, and
// the crafting panel lists the current station's recipes, a row each; nothing is drawn.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public struct RecipeDataPair
    {
        public Recipe Recipe { get; set; }
        public ItemDrop.ItemData ItemData { get; set; }
        public GameObject InterfaceElement { get; set; }
        public bool CanCraft { get; set; }

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = data;
            InterfaceElement = element;
            CanCraft = canCraft;
        }
    }

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public RectTransform m_recipeListRoot;
    public SplitDialog m_splitDialog;
    public Scrollbar m_recipeListScroll;
    public TMP_Text m_containerName;
    public TMP_Text m_weight;
    public TMP_Text m_armor;
    public TMP_Text m_itemCraftType;
    public TMP_Text m_recipeDecription;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Button m_repairButton;
    public Image m_repairButtonGlow;
    public Toggle m_pvp;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TextsDialog m_textsDialog;
    public SkillsDialog m_skillsDialog;
    public GameObject m_recipeElementPrefab;
    public GameObject m_achievementsElementPrefab;
    public GameObject m_trophieElementPrefab;
    public EffectList m_moveItemEffects = new EffectList();
    public Animator m_animator;
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public float m_autoCloseDistance = 4f;
    public float m_craftDuration = 2f;

    public bool m_visible;
    public Container m_currentContainer;
    public bool m_firstContainerUpdate = true;
    public bool m_waitForContainerStack;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftTimer = -1f;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public int m_activeGroup;

    public InventoryGrid ContainerGrid => m_containerGrid;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        UpdateInventory(player);
        UpdateContainer(player);
        UpdateCharacterStats(player);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>The window animates in (the animator's "visible" bool); the container panel shows with a container.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != container) CloseContainer();
        m_visible = true;
        if (m_animator != null) m_animator.SetBool("visible", true);
        m_currentContainer = container;
        m_firstContainerUpdate = true;
        m_activeGroup = activeGroup;
        if (m_container != null) m_container.gameObject.SetActive(container != null);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_animator != null) m_animator.SetBool("visible", false);
        CloseContainer();
        SetupDragItem(null, null, 1);
    }

    /// <summary>Closing the container panel ends the chest's use.</summary>
    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (m_container != null) m_container.gameObject.SetActive(false);
    }

    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || m_containerGrid == null) return;
        // The container screen acts only for the container's owner.
        if (!m_currentContainer.IsOwner()) return;
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        if (m_firstContainerUpdate)
        {
            m_containerGrid.ResetView();
            m_firstContainerUpdate = false;
        }
    }

    public void UpdateCharacterStats(Player player)
    {
    }

    public void UpdateInventory(Player player)
    {
        m_playerGrid?.UpdateInventory(player.GetInventory(), player, m_dragItem);
    }

    /// <summary>The recipe rows anew: one for each recipe, craftable or not (a plain row when the bags fall short).</summary>
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair pair in m_availableRecipes) if (pair.InterfaceElement != null) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        foreach (Recipe recipe in recipes) AddRecipeToList(player, recipe, null, player != null && player.HaveRequirements(recipe, false, 1));
    }

    /// <summary>A row under the list root: the item's name in its "name" label; a click selects it.</summary>
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int index = m_availableRecipes.Count;
        GameObject row = null;
        if (m_recipeElementPrefab != null && m_recipeListRoot != null && recipe.m_item != null)
        {
            row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            var rt = (RectTransform)row.transform;
            rt.anchoredPosition = new Vector2(0f, -index * rt.sizeDelta.y);
            TMP_Text label = row.transform.Find("name")?.GetComponent<TMP_Text>();
            if (label != null)
            {
                label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
                label.color = canCraft ? Color.white : Color.gray;
            }
            row.GetComponent<Button>()?.onClick.AddListener(() => SetRecipe(index, false));
        }
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, row, canCraft));
    }

    public void SetRecipe(int index, bool center)
    {
        if (index < 0 || index >= m_availableRecipes.Count)
        {
            m_selectedRecipe = default;
            return;
        }
        m_selectedRecipe = m_availableRecipes[index];
    }

    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || m_craftRecipe == null) return;
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1f;
        }
    }

    /// <summary>The recipes of the player's station (without one, those made by hand) that the player knows;
    /// a recipe whose materials are all in the bags becomes known here, as the game learns it once its
    /// materials are found. The selected recipe stays selected.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        var recipes = new List<Recipe>();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            CraftingStation need = recipe.GetRequiredStation(1);
            if (need == null ? station != null : station == null || need.m_name != station.m_name || recipe.GetRequiredStationLevel(1) > station.GetLevel()) continue;
            if (!player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && !player.NoCostCheat())
            {
                if (!player.HaveRequirements(recipe, true, 1)) continue;
                player.AddKnownRecipe(recipe);
            }
            recipes.Add(recipe);
        }
        Recipe selected = m_selectedRecipe.Recipe;
        UpdateRecipeList(recipes);
        SetRecipe(m_availableRecipes.FindIndex(p => p.Recipe == selected), false);
    }

    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    public void OnCraftCancelPressed()
    {
        m_craftTimer = -1f;
    }

    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null) return;
        // A station placed through cheats crafts nothing.
        CraftingStation station = player.GetCurrentCraftingStation();
        if (station != null && ZNetView.IsCheated(station.GetComponent<ZNetView>().GetZDO())) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality);
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality++;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else if (m_craftRecipe.m_item != null)
        {
            player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        }
        m_craftUpgradeItem = null;
    }

    public void SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
    }

    public bool CanRepair(ItemDrop.ItemData item) => item != null && item.m_shared.m_canBeReparied;

    public void UpdateRepair()
    {
    }

    public void RepairOneItem()
    {
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
    }

    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void OnDropOutside()
    {
        SetupDragItem(null, null, 1);
    }

    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void OnStackAll()
    {
    }

    public void OnOpenSkills()
    {
    }

    public void OnOpenTexts()
    {
    }

    public void OnOpenTrophies()
    {
    }

    /// <summary>The item in hand: a slot's look (m_dragGo) follows the cursor while one is held.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        if (item != null)
        {
            GameObject prefab = m_playerGrid != null ? m_playerGrid.m_elementPrefab : null;
            m_dragGo = prefab != null ? Instantiate(prefab, transform) : new GameObject("DragItem", typeof(RectTransform));
            if (prefab == null) m_dragGo.transform.SetParent(transform, false);
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void SetInventorySize(int height)
    {
    }
}

/// <summary>Stand-in for the game's TextsDialog (the lore texts page of the inventory).</summary>
public class TextsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

/// <summary>Stand-in for the game's SkillsDialog (the skills page of the inventory).</summary>
public class SkillsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_listRoot;
}

/// <summary>The split-stack dialog: the plug-in only asks whether it is showing.</summary>
public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}
