/*
 * Builds a small scripted world and drives it with text commands, the way a player would. The
 * constructor creates the network object and registers the silent peer. It then makes the local
 * player and the inventory screen, and loads the plug-in last, after those exist. Execute parses
 * one command, changes the world or the simulated input, and then advances the engine by one 0.1 s
 * frame. Wait, show, help and bad input skip that frame. Chests are kept in placement order, so a
 * chest's 1-based number in commands and output is its list index plus one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace NearbyStore.Example;

/// <summary>
/// Does the host's part: makes the network, the local player and the inventory screen, loads the
/// plug-in as the mod loader does, runs frames and carries out the player's commands.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Every Execute that does not return early steps exactly one frame of this length, and Wait
    /// converts seconds into a count of these frames.
    /// </summary>
    public const float FrameSeconds = .1f;
    /// <summary>
    /// Only SilentPeer is added to ZNet.m_silentPeers, in the constructor; AnsweringPeer is not,
    /// and OtherPlayer is only written to a chest's m_privateFor by the private flag.
    /// </summary>
    private const long AnsweringPeer = 2, SilentPeer = 3, OtherPlayer = 99;
    private const string Help = """
        Commands:
          give <item> <count> <max stack>        a stack for the player
          chest <metres> <me|peer|silent> [private] [inuse] [<item> <count> <max stack>]...
                                                 a chest owned by this player, a peer that answers or a
                                                 silent peer; private to another player; in use
          open | close                           the inventory screen
          point <x> <y>                          the pointer over an inventory slot
          press <key>...                         keys down for one frame, such as: press F LeftAlt
          click                                  the stack-nearby button
          stackall <chest number>                the game's own Stack All on a chest
          wait <seconds>                         frames of 0.1 s
          show                                   the inventory ([padlock] where one is shown) and chests
        """;
    public readonly Player player;
    public readonly InventoryGui gui;
    public readonly List<Container> chests = new();
    /// <summary>
    /// Stays unassigned until the constructor calls LoadPlugin, and is replaced on every later
    /// LoadPlugin call.
    /// </summary>
    public Plugin plugin = null!;

    public Host()
    {
        new GameObject("ZNet", typeof(ZNet));
        ZNet.m_silentPeers.Add(SilentPeer);
        player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        // Set before LoadPlugin runs, so the plug-in is created with a local player already in
        // place.
        Player.m_localPlayer = player;
        gui = new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).GetComponent<InventoryGui>();
        LoadPlugin();
    }

    /// <summary>Creates the plug-in as the mod loader does; it reads its config file.</summary>
    public void LoadPlugin() => plugin = new GameObject("BepInEx_Manager", typeof(Plugin)).GetComponent<Plugin>();

    /// <summary>Carries out one command, then runs a frame.</summary>
    public void Execute(string line)
    {
        // Empty entries are dropped, so repeated spaces are harmless; a blank line or one starting
        // with '#' returns without stepping a frame.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        try
        {
            switch (words[0])
            {
                case "give": player.GetInventory().AddItem(Item(words, 1)); break;
                case "chest": PlaceChest(words); break;
                case "open": gui.Show(null); break;
                case "close": gui.Hide(); break;
                case "point": Point(int.Parse(words[1]), int.Parse(words[2])); break;
                // Key names are parsed case-insensitively, and all of them go into Input.keysDown
                // before the single frame below runs.
                case "press": foreach (string key in words.Skip(1)) Input.keysDown.Add(Enum.Parse<KeyCode>(key, true)); break;
                case "click": Click(); break;
                // Chest numbers are 1-based; 0 or a number past the end throws
                // ArgumentOutOfRangeException, an ArgumentException, so the help text is printed.
                case "stackall": chests[int.Parse(words[1]) - 1].StackAll(); break;
                // These return, so no extra frame is stepped: "wait 1" runs exactly ten frames,
                // not eleven.
                case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); return;
                case "show": Show(); return;
                default: System.Console.WriteLine(Help); return;
            }
        }
        catch (Exception error) when (error is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            System.Console.WriteLine(Help);
            return;
        }
        Engine.Step(FrameSeconds);
    }

    public void Wait(float seconds)
    {
        // Rounds to whole frames with a minimum of one: "wait 4.5" gives 45 frames, and "wait
        // 0.01" rounds to 0 and is raised to 1.
        for (int frame = 0; frame < Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); frame++) Engine.Step(FrameSeconds);
    }

    /// <summary>
    /// Reads three words starting at index at, as name, count and max stack: for "give Wood 10 50"
    /// with at = 1 this gives Wood, stack 10, max 50.
    /// </summary>
    private static ItemDrop.ItemData Item(string[] words, int at) => new()
    {
        m_stack = int.Parse(words[at + 1]),
        m_shared = new ItemDrop.ItemData.SharedData { m_name = words[at], m_maxStackSize = int.Parse(words[at + 2]) }
    };

    private void PlaceChest(string[] words)
    {
        Container chest = new GameObject("Chest", typeof(ZNetView), typeof(Piece), typeof(Container)).GetComponent<Container>();
        // Only the x coordinate comes from the command, so every chest lies on one line, and
        // "metres" is its x position.
        chest.transform.position = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, 0f);
        chest.GetComponent<ZNetView>().m_owner = words[2] switch
        {
            "me" => ZNet.m_localID,
            "peer" => AnsweringPeer,
            "silent" => SilentPeer,
            _ => throw new ArgumentException(words[2])
        };
        // Flags and item triples may come in any order after the owner word. An item consumes
        // three words: for "chest 3 me private Wood 1 50", index 4 reads words 4 to 6, at becomes
        // 6, and the loop ends at 7.
        for (int at = 3; at < words.Length; at++)
        {
            if (words[at] == "private") chest.m_privateFor = OtherPlayer;
            else if (words[at] == "inuse") chest.m_inUse = true;
            else
            {
                chest.GetInventory().AddItem(Item(words, at));
                at += 2;
            }
        }
        // Added only after every word has parsed, so the number printed below always matches the
        // chest's index in the list.
        chests.Add(chest);
        System.Console.WriteLine($"Chest {chests.Count} placed.");
    }

    private void Point(int x, int y)
    {
        // Searches every InventoryElement in the scene for the first one whose grid Position
        // matches.
        InventoryElement? slot = UnityEngine.Object.FindObjectsByType<InventoryElement>(FindObjectsSortMode.None)
            .FirstOrDefault(element => element.Position.x == x && element.Position.y == y);
        if (slot) ZInput.pointerPosition = slot.transform.position;
        else System.Console.WriteLine("No such slot on the screen.");
    }

    private void Click()
    {
        Button? button = gui.m_player.Find("NearbyStore")?.Find("StoreButton")?.GetComponent<Button>();
        // A missing or inactive button counts as hidden, and an active but non-interactable one as
        // disabled; only a button that is both active and interactable has its listeners invoked.
        if (!button || !button.gameObject.activeInHierarchy) System.Console.WriteLine("The stack-nearby button is hidden.");
        else if (!button.interactable) System.Console.WriteLine("The stack-nearby button is disabled.");
        else button.onClick.Invoke();
    }

    private void Show()
    {
        // Any Graphic that has built a mesh with vertices, and whose parent is a slot, marks that
        // slot position as showing a padlock; only the player's inventory is checked, and chests
        // get an empty set.
        HashSet<Vector2i> padlocks = new();
        foreach (Graphic graphic in UnityEngine.Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            if (graphic.mesh is { currentVertCount: > 0 } && graphic.transform.parent?.GetComponent<InventoryElement>() is { } slot)
                padlocks.Add(slot.Position);
        System.Console.WriteLine("Inventory: " + Describe(player.GetInventory(), padlocks));
        for (int index = 0; index < chests.Count; index++)
            System.Console.WriteLine($"Chest {index + 1}: " + Describe(chests[index].GetInventory(), new HashSet<Vector2i>()));
    }

    /// <summary>
    /// Lists stacks row by row, then by column, as "Wood 11/50 at 0,0".
    /// </summary>
    private static string Describe(Inventory inventory, HashSet<Vector2i> padlocks) =>
        inventory.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inventory.GetAllItems()
            .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x)
            .Select(item => $"{item.m_shared.m_name} {item.m_stack}/{item.m_shared.m_maxStackSize} at {item.m_gridPos.x},{item.m_gridPos.y}"
                + (padlocks.Contains(item.m_gridPos) ? " [padlock]" : "")));
}
