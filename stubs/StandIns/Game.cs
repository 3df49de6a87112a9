// Stand-in for the game's own types (global namespace, as in the game): plain data with the
// fields the plug-in reads and writes. The methods that Harmony patches are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // This only sets instance here. The game's Awake also builds the item lookup its
        // GetItemPrefab reads, while this GetItemPrefab searches m_items by name on each call.
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class CookingStation : MonoBehaviour
{
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    /// <summary>Shows the item as a plain child named after it, kept when the slot already shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlotVisual(int slot, string itemName)
    {
        Transform slotTransform = m_slots[slot];
        if (slotTransform.childCount > 0 && slotTransform.GetChild(0).name == itemName)
        {
            return;
        }

        while (slotTransform.childCount > 0)
        {
            GameObject shown = slotTransform.GetChild(0).gameObject;
            shown.transform.parent = null;
            Destroy(shown);
        }

        if (!string.IsNullOrEmpty(itemName))
        {
            new GameObject(itemName).transform.parent = slotTransform;
        }
    }
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
    }
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new List<DropData>();

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
}
