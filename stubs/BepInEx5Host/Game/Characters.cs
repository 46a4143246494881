// Stand-in for the game's player and its input and screen parts (Character, Humanoid, Player,
// PlayerController, GameCamera, Menu, InventoryGui, ZInput, ZCursor, MessageHud, Localization).
// They hold the state the plug-in reads and patches; the game itself is not rebuilt. Not the
// game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID = 1;
    public readonly List<Food> m_foods = [];

    /// <summary>The messages shown to the player, oldest first.</summary>
    public readonly List<string> m_messages = [];

    public class Food
    {
        public ItemDrop.ItemData m_item;
    }

    public long GetPlayerID() => m_playerID;

    public List<Food> GetFoods() => m_foods;

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);

    /// <summary>Whether the player's keys reach the character: not while a menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible();
}

/// <summary>Each frame the camera locks and hides the cursor unless a menu or the inventory is open.</summary>
public class GameCamera : MonoBehaviour
{
    private void Update() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

/// <summary>The game menu; Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, false)) s_visible = !s_visible;
    }
}

/// <summary>The inventory screen; opening a chest shows it.</summary>
public static class InventoryGui
{
    private static Container s_chest;

    public static bool IsVisible() => s_chest != null;

    internal static void Show(Container chest) { s_chest = chest; chest.SetInUse(true); }

    public static void Hide()
    {
        if (s_chest != null) s_chest.SetInUse(false);
        s_chest = null;
    }
}

/// <summary>The game's input layer over Unity's keys.</summary>
public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool flag) => Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key, bool flag) => Input.GetKey(key);
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }

    public static void Show() => Cursor.visible = true;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

/// <summary>Turns "$name" tokens into the player's language; unknown tokens stay as they are.</summary>
public class Localization
{
    private readonly Dictionary<string, string> m_words = [];

    public static Localization instance { get; } = new();

    public void AddWord(string token, string text) => m_words["$" + token] = text;

    public string Localize(string text) => m_words.TryGetValue(text ?? "", out var word) ? word : text;
}
