/*
 * Adds a button beside the player inventory that hands carried items to StorageTransfer.Deposit
 * for nearby chests. It also adds a shortcut that toggles a favorite flag on the hovered stack,
 * shown by a padlock drawn on its cell. A click runs Begin, which snapshots the inventory and
 * lists eligible chests nearest first; LateUpdate then calls Advance each frame, which works
 * through four request slots within a small time budget until Finish ends the run. Chests this
 * client owns are granted at once; others are asked through RPC_RequestStack, and the
 * StackResponse prefix routes the reply into the matching slot. The outstanding and
 * vanillaOutstanding sets, shared with the StackAll prefix, stop this code and the game's own
 * stack action from awaiting the same chest together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NearbyStore;

/// <summary>
/// Draws the favorite padlock as raw mesh geometry inside a 16 by 20 box whose origin is its
/// bottom-left corner; each shape is drawn over the ones added before it.
/// </summary>
internal sealed class FavoritePadlock : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // Clearing first matters because the graphic rebuilds the whole mesh on every repopulate.
        mesh.Clear();
        Color32 outline = new(49, 38, 24, 255);
        Color32 highlight = new(225, 193, 125, 255);
        Color32 brass = new(145, 105, 49, 255);
        Color32 steel = new(193, 190, 161, 255);

        // Shackle ring: dark from radius 2.1 to 5.1, then steel from 3 to 4.2, leaving a 0.9
        // outline on each side of the steel.
        AddArch(mesh, 5.1f, 2.1f, outline);
        AddArch(mesh, 4.2f, 3f, steel);
        // Shackle legs line up with the ring ends: the arch centre is x 8, so its left end spans 8
        // - 5.1 = 2.9 to 8 - 2.1 = 5.9, exactly this 3-wide bar from y 9 up to the centre height
        // 14.
        AddBar(mesh, 2.9f, 9f, 3f, 5f, outline);
        AddBar(mesh, 10.1f, 9f, 3f, 5f, outline);
        // Steel legs span 3.8 to 5.0 and 11.0 to 12.2, matching the steel ring's ends at 8 ± 4.2
        // and 8 ± 3.
        AddBar(mesh, 3.8f, 10f, 1.2f, 4f, steel);
        AddBar(mesh, 11f, 10f, 1.2f, 4f, steel);
        // Body outline covers 1 to 15 by 0 to 12; the fill is inset by 0.8 and shades from brass
        // at the bottom to the highlight colour at the top.
        AddBody(mesh, 1f, 0f, 14f, 12f, 2f, outline, outline);
        AddBody(mesh, 1.8f, .8f, 12.4f, 10.4f, 1.5f, brass, highlight);
        AddBar(mesh, 3.2f, 9.5f, 9.6f, .65f, new Color32(244, 220, 164, 255));
        // Dark square with a narrower slot under it, centred on x 8, forms the keyhole.
        AddBar(mesh, 6.8f, 5.7f, 2.4f, 2.4f, outline);
        AddBar(mesh, 7.4f, 3.8f, 1.2f, 2.6f, outline);
    }

    /// <summary>
    /// Builds a half-ring around (8, 14) as a strip of quads between the outer and inner radius,
    /// one quad per pair of neighbouring Arch points.
    /// </summary>
    private static void AddArch(VertexHelper mesh, float outer, float inner, Color32 tint)
    {
        // Indices are offset from the current count because every shape shares one VertexHelper.
        int first = mesh.currentVertCount;
        for (int i = 0; i < Arch.Length; i++)
        {
            Vector2 point = Arch[i];
            // Each Arch point adds two vertices, outer then inner, so point i owns indices first +
            // 2i and first + 2i + 1.
            mesh.AddVert(new Vector2(8, 14) + point * outer, tint, Vector2.zero);
            mesh.AddVert(new Vector2(8, 14) + point * inner, tint, Vector2.zero);
            // A quad needs the previous point's pair, so the first point only contributes
            // vertices.
            if (i == 0) continue;
            // For i = 3, left = first + 4: vertices 4 and 5 are point 2's outer and inner, 6 and 7
            // are point 3's, and the two triangles cover that quad.
            int left = first + (i - 1) * 2;
            mesh.AddTriangle(left, left + 2, left + 3);
            mesh.AddTriangle(left, left + 3, left + 1);
        }
    }

    /// <summary>
    /// Builds a rectangle with its four corners cut by bevel, giving a convex octagon; the four
    /// lower vertices take the bottom colour and the upper four the top colour, so the fill shades
    /// vertically.
    /// </summary>
    private static void AddBody(VertexHelper mesh, float x, float y, float width,
        float height, float bevel, Color32 bottom, Color32 top)
    {
        int first = mesh.currentVertCount;
        // Vertices run clockwise from the bottom edge's left end, so a fan from the first vertex
        // covers the convex shape.
        mesh.AddVert(new Vector2(x + bevel, y), bottom, Vector2.zero);
        mesh.AddVert(new Vector2(x, y + bevel), bottom, Vector2.zero);
        mesh.AddVert(new Vector2(x, y + height - bevel), top, Vector2.zero);
        mesh.AddVert(new Vector2(x + bevel, y + height), top, Vector2.zero);
        mesh.AddVert(new Vector2(x + width - bevel, y + height), top, Vector2.zero);
        mesh.AddVert(new Vector2(x + width, y + height - bevel), top, Vector2.zero);
        mesh.AddVert(new Vector2(x + width, y + bevel), bottom, Vector2.zero);
        mesh.AddVert(new Vector2(x + width - bevel, y), bottom, Vector2.zero);
        // Eight vertices give six fan triangles, i from 1 to 6, each joining first with two
        // neighbours.
        for (int i = 1; i < 7; i++) mesh.AddTriangle(first, first + i, first + i + 1);
    }

    /// <summary>
    /// Axis-aligned rectangle of one colour split into two triangles along the first-to-third
    /// diagonal.
    /// </summary>
    private static void AddBar(VertexHelper mesh, float x, float y, float width, float height, Color32 tint)
    {
        int first = mesh.currentVertCount;
        mesh.AddVert(new Vector2(x, y), tint, Vector2.zero);
        mesh.AddVert(new Vector2(x, y + height), tint, Vector2.zero);
        mesh.AddVert(new Vector2(x + width, y + height), tint, Vector2.zero);
        mesh.AddVert(new Vector2(x + width, y), tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>
    /// Nine points on the upper half of the unit circle in 22.5 degree steps from left to right,
    /// giving eight arch segments.
    /// </summary>
    private static readonly Vector2[] Arch =
    {
        new(-1f, 0f),
        new(-.924f, .383f),
        new(-.707f, .707f),
        new(-.383f, .924f),
        new(0f, 1f),
        new(.383f, .924f),
        new(.707f, .707f),
        new(.924f, .383f),
        new(1f, 0f)
    };
}

[BepInPlugin("minetix.nearbystore", "NearbyStore", "1.1.5")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake so the static Harmony prefixes can reach this plugin's state; when it is unset
    /// they let the game's method run unchanged.
    /// </summary>
    private static Plugin? instance;
    /// <summary>
    /// Number of chests handled at once; Advance cycles through these slots round-robin.
    /// </summary>
    private const int MaxRequests = 4;
    /// <summary>
    /// Caps the counted steps per frame; a step is taking a chest from the list or a deposit that
    /// moved something.
    /// </summary>
    private const int MaxStepsPerFrame = 32;
    /// <summary>
    /// Seconds a slot waits for a chest's reply before Advance drops it and marks the run as partly
    /// timed out.
    /// </summary>
    private const float RequestTimeout = 5f;
    /// <summary>
    /// Seconds the whole run may last from Begin before Advance finishes it as timed out.
    /// </summary>
    private const float OperationTimeout = 15f;
    private ConfigEntry<float> radius = null!;
    private ConfigEntry<KeyboardShortcut> favoriteKey = null!;
    private Harmony? harmony;
    private GameObject? panel;
    private Button? storeButton;
    /// <summary>
    /// Eligible chests found by Begin, sorted nearest first and consumed in order through index.
    /// </summary>
    private readonly List<Container> chests = new();
    /// <summary>
    /// Chests sent RPC_RequestStack whose reply has not yet been consumed; entries survive Finish
    /// so a late reply is still recognized and swallowed.
    /// </summary>
    private readonly HashSet<Container> outstanding = new();
    /// <summary>
    /// Chests for which the game's own StackAll is waiting on a reply; such chests are skipped
    /// until that reply arrives.
    /// </summary>
    private readonly HashSet<Container> vanillaOutstanding = new();
    /// <summary>
    /// A slot whose Chest is null or destroyed is free.
    /// </summary>
    private readonly TransferRequest[] requests = new TransferRequest[MaxRequests];
    /// <summary>
    /// Snapshot of the inventory taken in Begin; each slot walks it by ItemIndex.
    /// </summary>
    private readonly List<ItemDrop.ItemData> transferItems = new();
    /// <summary>
    /// Padlock per grid cell, created only when a cell first shows a favorite and hidden rather
    /// than destroyed afterwards.
    /// </summary>
    private readonly Dictionary<InventoryElement, FavoritePadlock> markers = new();
    /// <summary>
    /// Player the current run acts for; null outside a run, which also limits IsProtected to quest
    /// items.
    /// </summary>
    private Player? actor;
    private bool running, skippedTimeout;
    /// <summary>
    /// index is the next chest to take, moved the running count reported by Finish, nextRequest the
    /// slot Advance checks next.
    /// </summary>
    private int index, moved, nextRequest;
    /// <summary>
    /// nextPrune throttles the removal of destroyed chests from the pending sets to once per
    /// second.
    /// </summary>
    private float deadline, nextPrune;
    /// <summary>
    /// Identity of the grid the marker cache was built for; a change in grid, cell count or first
    /// cell discards the cache.
    /// </summary>
    private InventoryGrid? markerGrid;
    private InventoryElement? firstMarkerCell;
    private int markerCellCount;
    private static readonly AccessTools.FieldRef<Container, ZNetView> View =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, bool> LoadContainer = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static readonly Func<Container, long, bool> HasAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData?> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData?>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements =
        AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    /// <summary>
    /// Stopwatch ticks in 2 ms, one five-hundredth of a second, with a minimum of one tick for
    /// low-resolution timers.
    /// </summary>
    private static readonly long FrameBudgetTicks =
        Math.Max(1L, Stopwatch.Frequency / 500L);
    /// <summary>
    /// Relies on the Unity bool conversion, so destroyed containers count as missing and can be
    /// pruned from the sets.
    /// </summary>
    private static readonly Predicate<Container> DestroyedContainer =
        chest => !chest;
    /// <summary>
    /// Created once in Awake so every transfer call receives the same delegate.
    /// </summary>
    private Func<ItemDrop.ItemData, bool> protectedItem = null!;

    private void Awake()
    {
        instance = this;
        radius = Config.Bind("Storage", "Radius", 10f, new ConfigDescription("Nearby chest radius in metres.", new AcceptableValueRange<float>(1f, 50f)));
        favoriteKey = Config.Bind("Controls", "FavoriteShortcut",
            new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt),
            "Toggle favorite on the hovered player-inventory stack while inventory is open.");
        // Harmony patches only the attributed static methods of this class, which are the two
        // Container prefixes below.
        protectedItem = IsProtected;
        harmony = new Harmony("minetix.nearbystore");
        harmony.PatchAll(typeof(Plugin));
    }

    /// <summary>
    /// With storage false only the base checks apply, enough for the favorite shortcut; with
    /// storage true the inventory must also be free of any container, crafting, panel, dialog or
    /// build mode.
    /// </summary>
    private bool Ready(bool storage = true)
    {
        Player player = Player.m_localPlayer;
        InventoryGui gui = InventoryGui.instance;
        if (!player || player.IsDead() || player.IsTeleporting() || player.InCutscene()
            || !gui || !InventoryGui.IsVisible() || DragItem(gui) != null || gui.m_splitDialog.IsActive
            || Menu.IsVisible() || Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus())
            || Minimap.IsOpen() || TextInput.IsVisible())
        {
            return false;
        }

        if (!storage) return true;

        // A craft timer below zero means no craft is in progress.
        return !gui.IsContainerOpen() && !player.GetCurrentCraftingStation()
            && CraftTimer(gui) < 0f && !gui.IsSkillsPanelOpen && !gui.IsTextPanelOpen
            && !gui.IsTrophisPanelOpen && !gui.IsAchievementsPanelOpen
            && !gui.m_variantDialog.gameObject.activeInHierarchy && !StoreGui.IsVisible()
            && (!TextViewer.instance || !TextViewer.instance.IsVisible())
            && !PlayerCustomizaton.IsBarberGuiVisible() && !Hud.IsPieceSelectionVisible()
            && !Hud.InRadial() && !GameCamera.InFreeFly();
    }

    /// <summary>
    /// Quest items are never moved, nor items the actor has an equip action queued for.
    /// </summary>
    private bool IsProtected(ItemDrop.ItemData item) =>
        item.m_shared.m_questItem || (actor && actor!.IsEquipActionQueued(item));

    private void LateUpdate()
    {
        // Destroyed chests are pruned on a timer because a reply from them may never arrive.
        if (Time.unscaledTime >= nextPrune)
        {
            outstanding.RemoveWhere(DestroyedContainer);
            vanillaOutstanding.RemoveWhere(DestroyedContainer);
            nextPrune = Time.unscaledTime + 1f;
        }
        InventoryGui gui = InventoryGui.instance;
        // When the inventory closes the panel is hidden and an active run ends at once, so
        // transfers never continue with the inventory out of view.
        if (!gui || !InventoryGui.IsVisible())
        {
            if (panel && panel.activeSelf) panel.SetActive(false);
            if (running) Finish();
            return;
        }

        EnsurePanel(gui);
        // The button is shown only while a storage transfer would be allowed.
        bool visible = Ready();
        if (panel!.activeSelf != visible) panel.SetActive(visible);
        storeButton!.interactable = visible && !running;
        // A run ends if the inventory becomes busy or the local player changes; running is then
        // false, so Advance below does not run this frame.
        if (running && (!visible || actor != Player.m_localPlayer)) Finish();

        if (Ready(false) && favoriteKey.Value.IsDown())
        {
            Vector3 pointer = ZInput.pointerPosition;
            // The pointer's screen position is truncated to integers and given to the grid, which
            // finds the hovered cell's item.
            ItemDrop.ItemData? item = gui.m_playerGrid.GetItem(new Vector2i((int)pointer.x, (int)pointer.y));
            if (item != null)
            {
                bool favorite = StorageTransfer.ToggleFavorite(item);
                // Raising the inventory's change event makes listeners redraw after the favorite
                // flag changes.
                Player.m_localPlayer.GetInventory().m_onChanged?.Invoke();
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, (favorite ? "Favorited: " : "Unfavorited: ") +
                    Localization.instance.Localize(item.m_shared.m_name));
            }
        }

        // Transfers run before the markers update, so cells show the favorite state after this
        // frame's deposits.
        if (running) Advance();
        UpdateMarkers(gui.m_playerGrid);
    }

    /// <summary>
    /// Builds the panel and button once; it runs again only after Unity has destroyed the panel,
    /// for example with its parent.
    /// </summary>
    private void EnsurePanel(InventoryGui gui)
    {
        if (panel) return;
        // Markers built for the previous grid may belong to destroyed cells, so they are dropped
        // with the old panel.
        ClearMarkers();
        panel = new GameObject(nameof(NearbyStore), typeof(RectTransform));
        RectTransform rect = (RectTransform)panel.transform;
        rect.SetParent(gui.m_player, false);
        // Anchored to the right-middle of the player inventory with a left pivot, so the 56 by 56
        // panel sits 8 units to its right.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, .5f);
        rect.pivot = new Vector2(0f, .5f);
        rect.anchoredPosition = new Vector2(8f, 0f);
        rect.sizeDelta = new Vector2(56f, 56f);

        // The store button copies the craft button's sprite, material, colours and transition so
        // it matches the game's look.
        Button craft = gui.m_craftButton;
        Image craftImage = (Image)craft.targetGraphic;
        GameObject buttonObject = new("StoreButton", typeof(RectTransform), typeof(Image), typeof(Button));
        RectTransform buttonRect = (RectTransform)buttonObject.transform;
        buttonRect.SetParent(rect, false);
        buttonRect.anchorMin = Vector2.zero;
        buttonRect.anchorMax = Vector2.one;
        buttonRect.offsetMin = buttonRect.offsetMax = Vector2.zero;
        Image buttonImage = buttonObject.GetComponent<Image>();
        buttonImage.sprite = craftImage.sprite;
        buttonImage.type = craftImage.type;
        buttonImage.pixelsPerUnitMultiplier = craftImage.pixelsPerUnitMultiplier;
        buttonImage.material = craftImage.material;
        buttonImage.color = craftImage.color;
        storeButton = buttonObject.GetComponent<Button>();
        storeButton.targetGraphic = buttonImage;
        storeButton.spriteState = craft.spriteState;
        storeButton.colors = craft.colors;
        storeButton.transition = craft.transition;
        storeButton.onClick.AddListener(Begin);

        Color wood = new(1f, .73f, .30f);
        Color sparkle = new(1f, .94f, .72f);
        // The wand icon is made of rotated solid rectangles measured from the button's centre.
        MakeWandPart(buttonRect, "Wand", new Vector2(-3f, -3f), new Vector2(5f, 30f), -45f, wood);
        MakeWandPart(buttonRect, "Tip", new Vector2(8f, 8f), new Vector2(5f, 8f), -45f, sparkle);
        MakeWandPart(buttonRect, "SparkVertical", new Vector2(13f, 14f), new Vector2(2f, 11f), 0f, sparkle);
        MakeWandPart(buttonRect, "SparkHorizontal", new Vector2(13f, 14f), new Vector2(11f, 2f), 0f, sparkle);
        MakeWandPart(buttonRect, "SparkLeft", new Vector2(-13f, 9f), new Vector2(4f, 4f), 45f, wood);
        MakeWandPart(buttonRect, "SparkRight", new Vector2(14f, -10f), new Vector2(3f, 3f), 45f, wood);
    }

    private static void MakeWandPart(RectTransform parent, string name, Vector2 position,
        Vector2 size, float rotation, Color color)
    {
        GameObject part = new(name, typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)part.transform;
        rect.SetParent(parent, false);
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        rect.localRotation = Quaternion.Euler(0f, 0f, rotation);
        Image image = part.GetComponent<Image>();
        image.color = color;
        // Icon parts ignore raycasts so clicks reach the button underneath.
        image.raycastTarget = false;
    }

    private static FavoritePadlock MakePadlock(Transform parent)
    {
        FavoritePadlock padlock = new GameObject(nameof(NearbyStore) + "Favorite",
            typeof(RectTransform), typeof(FavoritePadlock)).GetComponent<FavoritePadlock>();
        RectTransform rect = padlock.rectTransform;
        rect.SetParent(parent, false);
        // Bottom-left anchor and pivot put the mesh's origin at the cell's corner plus (3, 12);
        // the 16 by 20 size holds the shackle top at 14 + 5.1 = 19.1.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0f);
        rect.anchoredPosition = new Vector2(3f, 12f);
        rect.sizeDelta = new Vector2(16f, 20f);
        padlock.raycastTarget = false;
        return padlock;
    }

    private void ClearMarkers()
    {
        foreach (FavoritePadlock padlock in markers.Values)
            if (padlock) Destroy(padlock.gameObject);
        markers.Clear();
    }

    /// <summary>
    /// Shows a padlock on each cell whose item is favorited, reusing cached markers while the
    /// grid's cells stay the same objects.
    /// </summary>
    private void UpdateMarkers(InventoryGrid grid)
    {
        Inventory inventory = grid.GetInventory();
        if (inventory is null) return;
        List<InventoryElement> elements = Elements(grid);
        InventoryElement? firstElement = elements.Count == 0 ? null : elements[0];
        if (grid != markerGrid || elements.Count != markerCellCount || firstElement != firstMarkerCell)
        {
            ClearMarkers();
            markerGrid = grid;
            firstMarkerCell = firstElement;
            markerCellCount = elements.Count;
        }

        foreach (InventoryElement element in elements)
        {
            ItemDrop.ItemData? item = inventory.GetItemAt(element.Position.x, element.Position.y);
            bool favorite = item is not null && StorageTransfer.IsFavorite(item);
            // A missing or destroyed marker is recreated only when the cell needs one, so plain
            // cells get no objects.
            if (!markers.TryGetValue(element, out FavoritePadlock? padlock) || !padlock)
            {
                if (!favorite) continue;
                padlock = MakePadlock(element.transform);
                markers[element] = padlock;
            }
            padlock.gameObject.SetActive(favorite);
        }
    }

    /// <summary>
    /// A chest qualifies only if it is alive, player-built, not a tombstone or flagged to destroy
    /// itself when empty, idle (including its wagon), within radius, networked, and accessible to
    /// the actor and any guard stone; the distance test compares squares, so radius 10 allows a
    /// squared distance up to 100.
    /// </summary>
    private bool Eligible(Container chest) => chest && actor && !chest.m_autoDestroyEmpty
        && chest.GetComponent<Piece>() && !chest.GetComponent<TombStone>()
        && chest.GetInventory() is not null && !chest.IsInUse()
        && (!chest.m_wagon || !chest.m_wagon.InUse())
        && (chest.transform.position - actor!.transform.position).sqrMagnitude <= radius.Value * radius.Value
        && View(chest) is { } view && view && view.IsValid() && HasAccess(chest, actor.GetPlayerID())
        && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position, 0f, false, false));

    /// <summary>
    /// Work remains while any snapshot item is still in the inventory and StorageTransfer still
    /// allows moving it.
    /// </summary>
    private bool HasWork()
    {
        List<ItemDrop.ItemData> current = actor!.GetInventory().GetAllItems();
        foreach (ItemDrop.ItemData item in transferItems)
            if (current.Contains(item) && StorageTransfer.CanTransfer(item, protectedItem)) return true;
        return false;
    }

    private void Begin()
    {
        // Starts a run; every counter and list is reset here because Finish leaves only the
        // pending sets behind.
        if (running || !Ready()) return;
        actor = Player.m_localPlayer;
        nextRequest = index = moved = 0;
        skippedTimeout = false;
        transferItems.Clear();
        // With nothing transferable the run finishes immediately, reporting that nothing was
        // stacked.
        if (!StorageTransfer.HasTransferableItems(actor.GetInventory(), protectedItem))
        {
            Finish();
            return;
        }
        transferItems.AddRange(actor.GetInventory().GetAllItems());
        chests.Clear();
        outstanding.RemoveWhere(DestroyedContainer);
        vanillaOutstanding.RemoveWhere(DestroyedContainer);
        foreach (Container chest in FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            // A chest still awaiting an earlier request of this code is retaken only if this
            // client now owns it, since then no reply is needed.
            if (Eligible(chest) && !vanillaOutstanding.Contains(chest) && (!outstanding.Contains(chest) || chest.IsOwner()))
                chests.Add(chest);
        }
        // Sorting by squared distance orders nearest first without square roots.
        chests.Sort((a, b) => (a.transform.position - actor!.transform.position).sqrMagnitude
            .CompareTo((b.transform.position - actor!.transform.position).sqrMagnitude));
        deadline = Time.unscaledTime + OperationTimeout;
        running = true;
    }

    /// <summary>
    /// Runs one frame of a transfer run: free slots take the next chest, waiting slots time out,
    /// granted owned slots deposit one snapshot item per visit.
    /// </summary>
    private void Advance()
    {
        if (Time.unscaledTime >= deadline)
        {
            Finish(timedOut: true);
            return;
        }
        if (!HasWork())
        {
            Finish();
            return;
        }
        // The loop stops at the step cap, the 2 ms budget, or when every slot has been idle in
        // turn.
        long frameDeadline = Stopwatch.GetTimestamp() + FrameBudgetTicks;
        int blocked = 0;
        for (int step = 0; step < MaxStepsPerFrame &&
            Stopwatch.GetTimestamp() < frameDeadline;)
        {
            int slot = nextRequest;
            // Advancing before the slot is handled means the next frame resumes at the following
            // slot.
            nextRequest = (nextRequest + 1) % requests.Length;
            ref TransferRequest request = ref requests[slot];
            bool acted = false;
            if (!request.Chest)
            {
                // Resetting also clears a slot whose chest was destroyed.
                request = default;
                if (index < chests.Count)
                {
                    Container chest = chests[index++];
                    step++;
                    acted = true;
                    if (Eligible(chest) && !vanillaOutstanding.Contains(chest))
                    {
                        // An owned chest needs no network reply, so its slot is marked answered
                        // and granted at once.
                        if (chest.IsOwner())
                        {
                            request.Chest = chest;
                            request.Answered = request.Granted = true;
                            request.Deadline = Time.unscaledTime + RequestTimeout;
                        }
                        else if (!outstanding.Contains(chest))
                        {
                            // Otherwise a reply is requested unless one is already outstanding; in
                            // that case the chest is skipped and the slot stays free.
                            request.Chest = chest;
                            request.Deadline = Time.unscaledTime + RequestTimeout;
                            outstanding.Add(chest);
                            View(chest)!.InvokeRPC("RPC_RequestStack", actor!.GetPlayerID());
                        }
                    }
                }
            }
            else if (!request.Loaded && Time.unscaledTime >= request.Deadline)
            {
                // Only slots that never loaded time out; once loading starts a slot may keep
                // depositing past its own deadline.
                skippedTimeout = true;
                request = default;
                acted = true;
            }
            else if (request.Answered)
            {
                Container chest = request.Chest!;
                // Denied replies, chests that lost eligibility and chests the game's StackAll now
                // awaits all free the slot.
                if (!request.Granted || !Eligible(chest) || vanillaOutstanding.Contains(chest))
                {
                    request = default;
                    acted = true;
                }
                else if (chest.IsOwner())
                {
                    if (!request.Loaded)
                    {
                        // The chest's inventory is loaded once before its first deposit.
                        LoadContainer(chest);
                        request.Loaded = true;
                    }
                    // One snapshot item per visit keeps the four slots taking turns; the step
                    // counts only when something moved.
                    if (request.ItemIndex < transferItems.Count)
                    {
                        ItemDrop.ItemData item = transferItems[request.ItemIndex++];
                        int changed = StorageTransfer.Deposit(actor!.GetInventory(), chest.GetInventory(),
                            item, protectedItem);
                        moved += changed;
                        if (changed > 0) step++;
                        if (changed > 0 && !HasWork())
                        {
                            Finish();
                            return;
                        }
                    }
                    // After the last snapshot item the chest is done and the slot is freed.
                    if (request.ItemIndex >= transferItems.Count) request = default;
                    acted = true;
                }
                else if (request.Loaded)
                {
                    // Ownership lost after loading ends this chest; if granted but not owned and
                    // not loaded, the slot waits until its timeout.
                    request = default;
                    acted = true;
                }
            }

            // Counts consecutive slots that did nothing; after all four in a row, for example all
            // awaiting replies, the loop breaks instead of spinning out the frame budget.
            blocked = acted ? 0 : blocked + 1;
            if (blocked >= requests.Length) break;
        }
        bool pending = false;
        foreach (TransferRequest request in requests)
            if (request.Chest)
            {
                pending = true;
                break;
            }
        // The run ends when no slot holds a chest and the list is used up, or when nothing is left
        // to move.
        if ((!pending && index >= chests.Count) || !HasWork()) Finish();
    }

    /// <summary>
    /// Ends a run and reports the count; the timed-out message appears when the whole run timed out
    /// or any chest was dropped waiting.
    /// </summary>
    private void Finish(bool timedOut = false)
    {
        running = false;
        // Clearing the slots leaves outstanding untouched, so a reply arriving later is still
        // consumed by StackResponse.
        Array.Clear(requests, 0, requests.Length);
        if (actor)
            actor.Message(MessageHud.MessageType.Center, timedOut || skippedTimeout
                ? "Stacked " + moved + " items nearby; some chests timed out. Retry to continue."
                : moved > 0
                ? "Stacked " + moved + " items nearby."
                : "Nothing stacked: no room in matching chests or eligible items.");
        actor = null;
        chests.Clear();
        transferItems.Clear();
    }

    /// <summary>
    /// Linear scan of the four slots, used by the StackAll prefix to see whether a run is using the
    /// chest.
    /// </summary>
    private bool HasRequest(Container chest)
    {
        foreach (TransferRequest request in requests)
            if (request.Chest == chest) return true;
        return false;
    }

    [HarmonyPatch(typeof(Container), "StackAll"), HarmonyPrefix]
    private static bool VanillaStack(Container __instance)
    {
        if (!instance) return true;
        if (instance.outstanding.Contains(__instance) || instance.HasRequest(__instance) ||
            instance.vanillaOutstanding.Contains(__instance))
        {
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Waiting for this chest's previous stack response.");
            return false;
        }
        instance.vanillaOutstanding.Add(__instance);
        return true;
    }

    [HarmonyPatch(typeof(Container), "RPC_StackResponse"), HarmonyPrefix]
    private static bool StackResponse(Container __instance, bool granted)
    {
        if (!instance) return true;
        // Checked first so a chest the game stacked is returned to the original method.
        if (instance.vanillaOutstanding.Remove(__instance)) return true;
        if (!instance.outstanding.Remove(__instance)) return true;
        if (instance.running)
            for (int index = 0; index < instance.requests.Length; index++)
            {
                ref TransferRequest request = ref instance.requests[index];
                if (request.Chest == __instance && !request.Answered)
                {
                    request.Answered = true;
                    request.Granted = granted;
                    break;
                }
            }
        // Returning false skips the original method, so the game does not act on a reply it never
        // requested.
        return false;
    }

    /// <summary>
    /// Finishes any run, removes the patches and destroys the created UI; the static instance is
    /// cleared only if it still points here.
    /// </summary>
    private void OnDestroy()
    {
        if (running) Finish();
        harmony?.UnpatchSelf();
        if (panel) Destroy(panel);
        ClearMarkers();
        if (instance == this) instance = null;
    }

    /// <summary>
    /// State of one request slot; Loaded marks that the chest's inventory was loaded, after which
    /// the slot no longer times out.
    /// </summary>
    private struct TransferRequest
    {
        public Container? Chest;
        public bool Answered, Granted, Loaded;
        public float Deadline;
        /// <summary>
        /// Position in transferItems of the next item to offer this chest.
        /// </summary>
        public int ItemIndex;
    }
}
