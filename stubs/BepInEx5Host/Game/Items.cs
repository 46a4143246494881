// Stand-in for the game's items and inventories (ItemDrop.ItemData, Inventory, Vector2i,
// ZPackage): real stacks in a grid of slots, moved and saved as the plug-in asks. The game
// itself is not rebuilt. Not the game.
using UnityEngine;

public struct Vector2i(int x, int y)
{
    public int x = x, y = y;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared;
        public int m_stack = 1;
        public bool m_equipped;
        /// <summary>The prefab the item drops as; its name is the item's prefab name.</summary>
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        public int m_quality = 1;
        public int m_worldLevel;
        public int m_variant;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public float m_durability = 100f;
        public Dictionary<string, string> m_customData = [];

        /// <summary>A copy holding <paramref name="stack"/> of the same item.</summary>
        public ItemData Clone(int stack)
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_stack = stack;
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            /// <summary>The item's name token, such as "$item_wood".</summary>
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
            public float m_food, m_foodStamina, m_foodEitr;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Trophy, Tool, Misc }
    }
}

public class Inventory(int width, int height)
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    /// <summary>Called after the contents changed.</summary>
    public Action m_onChanged;

    public int GetWidth() => width;
    public int GetHeight() => height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Puts the item in the slot at x, y if that slot is in the grid and empty.</summary>
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= width || y >= height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Moves up to <paramref name="amount"/> of the item from <paramref name="from"/> to
    /// the slot at x, y: onto a stack of the same item there up to its stack size, or into the
    /// empty slot. A slot holding another item takes nothing.</summary>
    public void MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= width || y >= height) return;
        var there = GetItemAt(x, y);
        if (there == item) return;
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_worldLevel != item.m_worldLevel) return;
            amount = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return;
            there.m_stack += amount;
        }
        else if (amount < item.m_stack) AddItem(item.Clone(amount), x, y);
        else { from.m_inventory.Remove(item); AddItem(item, x, y); from.Changed(); return; }
        item.m_stack -= amount;
        if (item.m_stack == 0) from.m_inventory.Remove(item);
        Changed();
        from.Changed();
    }

    /// <summary>Writes every stack: name, count, slot, quality, variant and world level.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name); pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_worldLevel);
        }
    }

    private void Changed() => m_onChanged?.Invoke();
}

/// <summary>Bytes written for the network or a save.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;

    public ZPackage() => m_writer = new BinaryWriter(m_stream);

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}
