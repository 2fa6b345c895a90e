/*
 * Each test drives the plug-in through the host's text commands, as a player would, and asserts on
 * the printed output, the objects on screen and Harmony's patch records. The tests use host, Run,
 * Output and Count from the World base class.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NearbyStore.Tests;

/// <summary>One test for each job of the plug-in, driven as a player would.</summary>
public class JobTests : World
{
    /// <summary>
    /// Looks up Harmony's patch record for a Container method by name; the record is null when
    /// nothing patches it, which is why the unload test falls back with ?. and an empty list.
    /// </summary>
    private static Patches? PatchesOf(string method) => Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), method));

    [Fact]
    public void Load_ReadsConfigFileAndPatchesTheGame()
    {
        // The current config path is saved and restored right after the reload, so only this one
        // load reads the temporary file.
        string folder = Directory.CreateTempSubdirectory().FullName, previous = Paths.ConfigPath;
        File.WriteAllText(Path.Combine(folder, "minetix.nearbystore.cfg"),
            "[Storage]\nRadius = 80\n\n[Controls]\nFavoriteShortcut = G + LeftControl\n");
        Paths.ConfigPath = folder;
        // The running plug-in is destroyed first, so the reload replaces it instead of running
        // beside it.
        UnityEngine.Object.Destroy(host.plugin);
        host.LoadPlugin();
        Paths.ConfigPath = previous;

        // Wood sits at slot 0,0 and Stone at 1,0, and the pointer rests on Stone. F with LeftAlt
        // must do nothing, because the config moved the favourite shortcut to G with LeftControl.
        // So Stone is favourited and kept, and all 10 Wood go to chest 1, the nearer chest at 50
        // m: 1 + 10 = 11.
        Run("give Wood 10 50", "give Stone 5 50", "chest 50 me Wood 1 50 Stone 1 50", "chest 51 me Wood 1 50",
            "open", "point 1 0", "press F LeftAlt", "press G LeftControl", "click", "wait 1", "show");

        Assert.Contains("[Center] Favorited: Stone", Output);
        Assert.DoesNotContain("Unfavorited", Output);
        Assert.Contains("[Center] Stacked 10 items nearby.", Output);
        Assert.Contains("Chest 1: Wood 11/50 at 0,0, Stone 1/50 at 1,0\nChest 2: Wood 1/50", Output);
        Assert.Contains("minetix.nearbystore", PatchesOf("StackAll")!.Owners);
        Assert.Contains("minetix.nearbystore", PatchesOf("RPC_StackResponse")!.Owners);
    }

    [Fact]
    public void Button_CopiesCraftButtonBesideInventory()
    {
        Run("open");

        RectTransform panel = (RectTransform)host.gui.m_player.Find("NearbyStore")!;
        Button button = panel.Find("StoreButton")!.GetComponent<Button>();
        Image craft = (Image)host.gui.m_craftButton.targetGraphic;
        // The panel is 56 by 56, and the button reuses the craft button's sprite and image type.
        Assert.Equal((56f, 56f), (panel.sizeDelta.x, panel.sizeDelta.y));
        Assert.Same(craft.sprite, ((Image)button.targetGraphic).sprite);
        Assert.Equal(craft.type, ((Image)button.targetGraphic).type);
        Assert.NotNull(button.transform.Find("Wand"));
        Assert.True(button.gameObject.activeInHierarchy && button.interactable);
    }

    [Fact]
    public void StackNearby_FillsPartialStacksInOwnAndRemoteChestsNearestFirst()
    {
        // Nearest first: chest 3 at 3 m takes 5 Wood (45 to 50), chest 2 at 5 m, on an answering
        // peer, takes 10 Stone (40 to 50), and chest 1 at 8 m takes the last 3 Wood (40 to 43).
        // That is 18 moved, leaving Stone 10.
        Run("give Wood 8 50", "give Stone 20 50", "chest 8 me Wood 40 50", "chest 5 peer Stone 40 50",
            "chest 3 me Wood 45 50", "open", "click", "wait 1", "show");

        Assert.Contains("[Center] Stacked 18 items nearby.", Output);
        Assert.Contains("Inventory: Stone 10/50 at 1,0\n", Output);
        Assert.Contains("Chest 1: Wood 43/50 at 0,0\nChest 2: Stone 50/50 at 0,0\nChest 3: Wood 50/50 at 0,0\n", Output);
    }

    [Fact]
    public void Favourite_ShortcutTogglesMarkAndPadlock()
    {
        Run("give Wood 5 50", "open", "point 0 0", "press F LeftAlt", "show");
        Assert.Contains("[Center] Favorited: Wood", Output);
        Assert.Contains("Inventory: Wood 5/50 at 0,0 [padlock]\n", Output);

        // A second press on the same slot unfavourites it, while pressing over the empty slot 3,3
        // prints nothing, so "avorited: " matches exactly two messages.
        Run("press F LeftAlt", "point 3 3", "press F LeftAlt", "show");
        Assert.Contains("[Center] Unfavorited: Wood", Output);
        Assert.EndsWith("Inventory: Wood 5/50 at 0,0\n", Output);
        Assert.Equal(2, Count("avorited: "));
    }

    [Fact]
    public void GameStackAll_RefusedWhileWaitingOnChestOtherwiseReachesGame()
    {
        // The click leaves the run waiting on the silent chest, so the game's own Stack All on
        // that chest is refused.
        Run("give Wood 10 50", "chest 3 silent Wood 1 50", "chest 4 me Stone 1 50", "open", "click", "stackall 1");
        Assert.Contains("[Center] Waiting for this chest's previous stack response.", Output);

        // Stack All on the player's own chest still goes through, twice; the trailing newline
        // checks that each count is exact.
        Run("give Stone 5 50", "stackall 2", "wait 0.5", "give Stone 3 50", "stackall 2", "wait 0.5");
        Assert.Contains("[Center] Stack All moved 5 items.\n", Output);
        Assert.Contains("[Center] Stack All moved 3 items.\n", Output);
    }

    [Fact]
    public void GameStackAll_NeverGetsRepliesToPluginRequests()
    {
        // The peer's reply arrives after closing has ended the run, so it must neither reach the
        // game's Stack All nor move any items.
        Run("give Wood 10 50", "chest 3 peer Wood 1 50", "open", "click", "close", "wait 1", "show");

        Assert.DoesNotContain("Stack All", Output);
        Assert.Contains("Inventory: Wood 10/50 at 0,0\nChest 1: Wood 1/50", Output);
    }

    [Fact]
    public void Unload_EndsRunAndRemovesPatchesButtonAndPadlocks()
    {
        // The plug-in is unloaded while a stack is favourited and the run is waiting on a silent
        // chest.
        Run("give Wood 5 50", "give Stone 5 50", "chest 3 silent Stone 1 50", "open", "point 0 0", "press F LeftAlt", "click");

        UnityEngine.Object.Destroy(host.plugin);
        // Stack All on the silent chest must now go through without a waiting refusal, and no
        // padlock may remain.
        Run("stackall 1", "show");

        Assert.Contains("[Center] Nothing stacked", Output);
        Assert.DoesNotContain("Waiting", Output);
        Assert.DoesNotContain("[padlock]", Output);
        Assert.Null(host.gui.m_player.Find("NearbyStore"));
        Assert.DoesNotContain("minetix.nearbystore", PatchesOf("StackAll")?.Owners ?? []);
        Assert.DoesNotContain("minetix.nearbystore", PatchesOf("RPC_StackResponse")?.Owners ?? []);
    }
}
