// Stand-in for the game's items (ItemDrop and its data, Inventory, ObjectDB): stacks kept in slots, items dropped into the world.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19
        }

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
    }

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        }
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// Puts a stack of the item on the ground.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        if (drop.m_nview != null && drop.m_nview.IsValid())
        {
            drop.m_nview.GetZDO().Set(ZDOVars.s_stack, amount);
        }
        return drop;
    }
}

/// A grid of width x height slots; each slot holds one stack of up to the item's max stack size.
public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The bkg sprite is ignored in this stub, while the game's Inventory keeps it as the
    /// background its grid is drawn on.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData data = drop.m_itemData;
        if (stack <= 0)
        {
            stack = data.m_stack;
        }
        return FreeSpaceFor(data) >= stack;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        if (amount <= 0 || !CanAddItem(prefab, amount))
        {
            return false;
        }
        ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = Math.Max(1, template.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name == template.m_shared.m_name && item.m_stack < max)
            {
                int put = Math.Min(max - item.m_stack, amount);
                item.m_stack += put;
                amount -= put;
            }
        }
        while (amount > 0)
        {
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(max, amount);
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    private int FreeSpaceFor(ItemDrop.ItemData data)
    {
        int max = Math.Max(1, data.m_shared.m_maxStackSize);
        int free = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == data.m_shared.m_name)
            {
                free += Math.Max(0, max - item.m_stack);
            }
        }
        return free;
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
            {
                return item;
            }
        }
        return null;
    }
}
