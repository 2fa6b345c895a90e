// Stand-ins for the game's own classes that the plug-in uses: the player, items and inventories, the
// inventory screen with its player grid, chests with their access checks and Stack All, wards, and
// the network that carries RPCs between peers. Screens the plug-in only asks about stay closed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new();

        public bool IsSameType(ItemData other) => m_shared.m_name == other.m_shared.m_name;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_questItem;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;
    public Action? m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The live list: an item moved out whole drops out of it.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData? GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    /// <summary>Puts the stack in the first empty slot; false when the inventory is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (FindEmptySlot() is not { } slot) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Moves up to amount of the item from the other inventory into slot (x, y), which must be
    /// empty or hold the same item with room.
    /// </summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y) =>
        Move(fromInventory, item, amount, x, y) > 0;

    /// <summary>
    /// The game's Stack All: items this inventory already holds move in from the other one, onto
    /// their stacks first, then into an empty slot. Equipped items stay.
    /// </summary>
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.m_inventory.ToArray())
        {
            if (item.m_equipped || !m_inventory.Exists(stack => stack.IsSameType(item))) continue;
            foreach (ItemDrop.ItemData stack in m_inventory.ToArray())
                moved += Move(fromInventory, item, item.m_stack, stack.m_gridPos.x, stack.m_gridPos.y);
            if (item.m_stack > 0 && FindEmptySlot() is { } slot)
                moved += Move(fromInventory, item, item.m_stack, slot.x, slot.y);
        }
        return moved;
    }

    private int Move(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return 0;
        ItemDrop.ItemData? target = GetItemAt(x, y);
        if (target == item || (target is not null && !target.IsSameType(item))) return 0;
        int room = target is null ? item.m_shared.m_maxStackSize : target.m_shared.m_maxStackSize - target.m_stack;
        amount = Math.Min(Math.Min(amount, item.m_stack), room);
        if (amount <= 0) return 0;
        if (target is null)
        {
            target = item.Clone();
            target.m_stack = 0;
            target.m_equipped = false;
            target.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(target);
        }
        target.m_stack += amount;
        item.m_stack -= amount;
        if (item.m_stack == 0) fromInventory.m_inventory.Remove(item);
        fromInventory.m_onChanged?.Invoke();
        m_onChanged?.Invoke();
        return amount;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) is null) return new Vector2i(x, y);
        return null;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer = null!;
    private readonly Inventory m_inventory = new(8, 4);
    public long m_playerID = 1;
    public CraftingStation m_currentStation = null!;
    public readonly List<ItemDrop.ItemData> m_equipQueue = new();

    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Contains(item);

    /// <summary>Shows a message to the player: here it is printed.</summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type}] {msg}");
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static Localization instance = new();

    /// <summary>No translations are loaded, so text comes back as it is.</summary>
    public string Localize(string text) => text;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance = null!;
    public RectTransform m_player = null!;
    public Button m_craftButton = null!;
    public InventoryGrid m_playerGrid = null!;
    public VariantDialog m_variantDialog = null!;
    public SplitDialog m_splitDialog = new();
    public bool IsSkillsPanelOpen, IsTextPanelOpen, IsTrophisPanelOpen, IsAchievementsPanelOpen;
#pragma warning disable CS0169, CS0414 // read by name
    private ItemDrop.ItemData? m_dragItem;
    private float m_craftTimer = -1f;
#pragma warning restore CS0169, CS0414
    private Container? m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_player = (RectTransform)new GameObject("Player", typeof(RectTransform)).transform;
        m_player.SetParent(transform, false);
        m_craftButton = new GameObject("Craft", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
        m_craftButton.transform.SetParent(transform, false);
        Image craftImage = m_craftButton.GetComponent<Image>();
        craftImage.sprite = new Sprite();
        craftImage.type = Image.Type.Sliced;
        m_craftButton.targetGraphic = craftImage;
        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(m_player, false);
        m_variantDialog = new GameObject("VariantDialog", typeof(VariantDialog)).GetComponent<VariantDialog>();
        m_variantDialog.transform.SetParent(transform, false);
        m_variantDialog.gameObject.SetActive(false);
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public bool IsContainerOpen() => m_currentContainer;

    /// <summary>Opens the screen, with a chest beside the player's inventory when one is given.</summary>
    public void Show(Container? container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}

public class SplitDialog
{
    public bool IsActive;
}

public class VariantDialog : MonoBehaviour
{
}

public class InventoryGrid : MonoBehaviour
{
    /// <summary>Screen size of one slot.</summary>
    public float m_elementSpace = 64f;
    private readonly List<InventoryElement> m_elements = new();
    private Inventory? m_inventory;

    public Inventory GetInventory() => m_inventory!;

    /// <summary>Shows an inventory, with one element a slot laid out on screen from (0, 0).</summary>
    public void UpdateInventory(Inventory inventory)
    {
        if (inventory == m_inventory) return;
        m_inventory = inventory;
        foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < inventory.GetHeight(); y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
            {
                InventoryElement element = new GameObject("Element", typeof(RectTransform), typeof(InventoryElement))
                    .GetComponent<InventoryElement>();
                element.transform.SetParent(transform, false);
                element.transform.position = new Vector3((x + .5f) * m_elementSpace, (y + .5f) * m_elementSpace, 0f);
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }

    /// <summary>The item in the slot under a screen position, if any.</summary>
    public ItemDrop.ItemData? GetItem(Vector2i cursorPosition)
    {
        foreach (InventoryElement element in m_elements)
        {
            Vector3 centre = element.transform.position;
            if (Math.Abs(cursorPosition.x - centre.x) < m_elementSpace / 2f && Math.Abs(cursorPosition.y - centre.y) < m_elementSpace / 2f)
                return m_inventory?.GetItemAt(element.Position.x, element.Position.y);
        }
        return null;
    }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class Container : MonoBehaviour
{
    public bool m_autoDestroyEmpty;
    public bool m_checkGuardStone = true;
    public bool m_inUse;
    /// <summary>The one player a private chest opens for; 0 for a public chest.</summary>
    public long m_privateFor;
    public Vagon m_wagon = null!;
    private readonly Inventory m_inventory = new(5, 2);
    private ZNetView m_nview = null!;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_RequestStack", (sender, args) => RPC_RequestStack(sender, (long)args[0]));
        m_nview.Register("RPC_StackResponse", (sender, args) => RPC_StackResponse(sender, (bool)args[0]));
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview.IsOwner();

    private bool CheckAccess(long playerID) => m_privateFor == 0 || m_privateFor == playerID;

    /// <summary>The inventory lives in this object, so loading only needs the network object.</summary>
    private bool Load() => m_nview.IsValid();

    /// <summary>The Stack All button of an open chest: asks the owner, who answers with RPC_StackResponse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll() => m_nview.InvokeRPC("RPC_RequestStack", Player.m_localPlayer.GetPlayerID());

    /// <summary>Runs on the owner: grants a chest not in use to a player with access, handing over ownership.</summary>
    private void RPC_RequestStack(long uid, long playerID)
    {
        bool granted = !IsInUse() && CheckAccess(playerID);
        if (granted) m_nview.m_owner = uid;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        string message = granted ? "Stack All moved " + m_inventory.StackAll(Player.m_localPlayer.GetInventory()) + " items."
            : "This chest is in use.";
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }
}

public class Piece : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

public class CraftingStation : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;

    public bool InUse() => m_inUse;
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public readonly List<long> m_permitted = new();

    /// <summary>False when the point lies in a ward that doesn't permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            if ((area.transform.position - point).sqrMagnitude <= (area.m_radius + radius) * (area.m_radius + radius)
                && !area.m_permitted.Contains(Player.m_localPlayer.GetPlayerID()))
                return false;
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The peer that owns the object; the local peer unless set.</summary>
    public long m_owner = ZNet.m_localID;
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new();

    public void Register(string name, Action<long, object[]> handler) => m_handlers[name] = handler;
    public bool IsValid() => this;
    public bool IsOwner() => m_owner == ZNet.m_localID;

    /// <summary>Sends to the owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_owner, method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters) => ZNet.Send(this, target, method, parameters);

    internal void Receive(long sender, string method, object[] parameters) => m_handlers[method](sender, parameters);
}

/// <summary>
/// The network between this peer and the others, all in this process: an RPC reaches its target in
/// the next frame's Update, and the target's answer comes back a frame later. Silent peers never
/// receive or answer.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static long m_localID = 1;
    public static readonly HashSet<long> m_silentPeers = new();
    private static readonly List<(ZNetView view, long sender, long target, string method, object[] parameters)> m_queue = new();
    private static long m_running = m_localID;

    internal static void Send(ZNetView view, long target, string method, object[] parameters)
    {
        if (!m_silentPeers.Contains(target)) m_queue.Add((view, m_running, target, method, parameters));
    }

    private void Update()
    {
        var due = m_queue.ToArray();
        m_queue.Clear();
        foreach (var message in due)
        {
            if (!message.view) continue;
            // The handler runs as the target peer, so what it sends comes from that peer.
            m_running = message.target;
            message.view.Receive(message.sender, message.method, message.parameters);
            m_running = m_localID;
        }
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance = null!;

    public bool HasFocus() => false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance = null!;

    public bool IsVisible() => false;
}

public static class ZInput
{
    /// <summary>The pointer's screen position.</summary>
    public static Vector3 pointerPosition;
}

public static class Menu
{
    public static bool IsVisible() => false;
}

public static class Console
{
    public static bool IsVisible() => false;
}

public static class Minimap
{
    public static bool IsOpen() => false;
}

public static class TextInput
{
    public static bool IsVisible() => false;
}

public static class StoreGui
{
    public static bool IsVisible() => false;
}

public static class PlayerCustomizaton
{
    public static bool IsBarberGuiVisible() => false;
}

public static class Hud
{
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;
}

public static class GameCamera
{
    public static bool InFreeFly() => false;
}
