// Stand-in for the game's networked objects (ZNetView, ZDO, ZDOVars, Container,
// PrivateArea). The peers share one process: a call sent to another peer runs at once on the
// same object, as that peer's copy would run it. It holds real state for the plug-in's calls;
// the game and its server are not rebuilt. Not the game.
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOVars
{
    public static readonly int s_inUse = 1;
    public static readonly int s_items = 2;
}

/// <summary>An object's networked data and the peer that owns it.</summary>
public class ZDO
{
    private readonly Dictionary<int, int> m_ints = [];
    private readonly Dictionary<int, byte[]> m_bytes = [];
    private long m_owner;

    public int GetInt(int hash, int defaultValue) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public byte[] GetByteArray(int hash, byte[] defaultValue) => m_bytes.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, byte[] value) => m_bytes[hash] = value;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This peer's id.</summary>
    public static long LocalPeer { get; set; } = 1;

    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); m_zdo.SetOwner(LocalPeer); }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == LocalPeer;

    /// <summary>Runs <paramref name="method"/> of this object's components as peer
    /// <paramref name="target"/> receives it from this peer.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        foreach (var component in gameObject.Components)
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, [LocalPeer, .. parameters]);
    }
}

/// <summary>A chest: its items, saved into its network data on each change, and the open
/// handshake with the peer that owns it.</summary>
public class Container : MonoBehaviour
{
    /// <summary>Only this player may open the chest; 0 lets anyone.</summary>
    public long m_privateTo;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(5, 2) { m_onChanged = Save };
        Save();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private bool CheckAccess(long playerID) => m_privateTo == 0 || m_privateTo == playerID;

    /// <summary>The player opens the chest: at once when this peer owns it, else by asking the owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player player || !CheckAccess(player.GetPlayerID())) return false;
        if (m_nview.IsOwner()) InventoryGui.Show(this);
        else m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestOpen", player.GetPlayerID());
        return true;
    }

    /// <summary>On the owner: a free chest that the player may open is handed to the asking peer.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        long owner = m_nview.GetZDO().GetOwner();
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        RPC_OpenResponse(owner, granted);
    }

    /// <summary>On the asking peer: a granted chest opens on screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted) InventoryGui.Show(this);
    }

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

/// <summary>A ward: inside its radius only permitted players may use things.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_permitted;

    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        FindObjectsOfType<PrivateArea>().All(a => a.m_permitted ||
            (a.transform.position - point).sqrMagnitude > (a.m_radius + radius) * (a.m_radius + radius));
}
