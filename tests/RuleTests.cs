/*
 * Two groups of tests. StorageTransferTests call StorageTransfer directly on bare Inventory
 * objects. StackRuleTests run the host with text commands, each setting up one rule on chests,
 * items or the screen and checking that the plug-in obeys it.
 */
using System;
using System.Linq;
using HarmonyLib;
using NearbyStore.Example;
using UnityEngine;
using Xunit;

namespace NearbyStore.Tests;

public class StorageTransferTests
{
    /// <summary>
    /// Every stack gets a maximum of 50 and is added through AddItem; it is returned so a test can
    /// mark it afterwards.
    /// </summary>
    private static ItemDrop.ItemData Stack(Inventory inventory, string name, int count)
    {
        ItemDrop.ItemData item = new() { m_stack = count, m_shared = new() { m_name = name, m_maxStackSize = 50 } };
        inventory.AddItem(item);
        return item;
    }

    [Fact]
    public void Deposit_TopsUpMatchingPartialStacksOnly()
    {
        Inventory source = new(4, 1), destination = new(4, 1);
        Stack(source, "Wood", 30);
        Stack(source, "Stone", 5);
        Stack(destination, "Wood", 42);
        Stack(destination, "Wood", 50);
        Stack(destination, "Resin", 1);

        // Depositing an inventory into itself moves nothing.
        Assert.Equal(0, StorageTransfer.Deposit(source, source));
        // Only the Wood 42 stack has room for matching Wood: it takes 8, leaving 22 of 30 in the
        // source. The full Wood 50 and the Resin are untouched, and Stone has no matching stack.
        Assert.Equal(8, StorageTransfer.Deposit(source, destination));
        Assert.Equal(new[] { 22, 5 }, source.GetAllItems().Select(item => item.m_stack));
        Assert.Equal(new[] { 50, 50, 1 }, destination.GetAllItems().Select(item => item.m_stack));
    }

    [Fact]
    public void Deposit_LeavesEquippedFavouriteProtectedAndRemovedItems()
    {
        Inventory source = new(4, 1), destination = new(4, 1);
        Stack(destination, "Wood", 1);
        // Each of the three source stacks is held back by a different rule: equipped, favourite,
        // or matched by the isProtected predicate.
        Stack(source, "Wood", 5).m_equipped = true;
        StorageTransfer.ToggleFavorite(Stack(source, "Wood", 5));
        ItemDrop.ItemData guarded = Stack(source, "Wood", 5), removed = Stack(new Inventory(1, 1), "Wood", 5);
        Func<ItemDrop.ItemData, bool> isProtected = item => item == guarded;

        Assert.False(StorageTransfer.HasTransferableItems(source, isProtected));
        Assert.Equal(0, StorageTransfer.Deposit(source, destination, isProtected));
        // An item that is not in the source inventory moves nothing.
        Assert.Equal(0, StorageTransfer.Deposit(source, destination, removed, isProtected));
        Assert.Equal(1, destination.GetAllItems().Single().m_stack);
        // Without the predicate, the guarded stack counts as transferable again.
        Assert.True(StorageTransfer.HasTransferableItems(source));
    }
}

public class StackRuleTests : World
{
    [Fact]
    public void SkipsIneligibleChests()
    {
        // All seven chests hold a matching partial Wood stack, and each is made ineligible by one
        // rule. They are at 11 m, private, in use, under a ward at -3 m, a tombstone, without a
        // Piece, or on a wagon in use; the last four are set up below on chests 5 to 7.
        Run("give Wood 10 50", "chest 11 me Wood 1 50", "chest 3 me private Wood 1 50", "chest 3 me inuse Wood 1 50",
            "chest -3 me Wood 1 50", "chest 3 me Wood 1 50", "chest 3 me Wood 1 50", "chest 3 me Wood 1 50");
        new GameObject("Ward", typeof(PrivateArea)).transform.position = new Vector3(-3f, 0f, 0f);
        host.chests[4].gameObject.AddComponent<TombStone>();
        UnityEngine.Object.Destroy(host.chests[5].GetComponent<Piece>());
        host.chests[6].m_wagon = new GameObject("Wagon", typeof(Vagon)).GetComponent<Vagon>();
        host.chests[6].m_wagon.m_inUse = true;

        Run("open", "click", "wait 1", "show");

        Assert.Contains("[Center] Nothing stacked: no room in matching chests or eligible items.", Output);
        Assert.Equal(7, Count(": Wood 1/50 at 0,0\n"));
    }

    [Fact]
    public void KeepsQuestAndEquipQueuedItems()
    {
        Run("give Wood 5 50", "give Stone 5 50", "chest 3 me Wood 1 50 Stone 1 50");
        // The first stack becomes a quest item and the second is queued to be equipped, so neither
        // may be deposited.
        host.player.GetInventory().GetAllItems()[0].m_shared.m_questItem = true;
        host.player.m_equipQueue.Add(host.player.GetInventory().GetAllItems()[1]);

        Run("open", "click", "wait 1");

        Assert.Contains("[Center] Nothing stacked", Output);
    }

    [Fact]
    public void SkipsChestWhoseOwnerRefuses()
    {
        Run("give Wood 5 50", "chest 3 peer Wood 1 50", "open", "click");
        // The chest is in use for just one frame while the peer handles the request, so the owner
        // refuses; freeing it afterwards does not bring a retry.
        host.chests[0].m_inUse = true;
        host.Wait(Host.FrameSeconds);
        host.chests[0].m_inUse = false;
        Run("wait 1", "show");

        Assert.Contains("[Center] Nothing stacked", Output);
        Assert.Contains("Chest 1: Wood 1/50", Output);
    }

    [Fact]
    public void SilentChestTimesOutAfterFiveSeconds()
    {
        // After 4.5 s the silent chest has not answered and no summary is printed. Once another
        // second passes beyond five, the run finishes with the 5 Wood that topped up the own chest
        // at 4 m (45 to 50).
        Run("give Wood 10 50", "chest 3 silent Wood 1 50", "chest 4 me Wood 45 50", "open", "click", "wait 4.5");
        Assert.DoesNotContain("Stacked", Output);

        Run("wait 1");
        Assert.Contains("[Center] Stacked 5 items nearby; some chests timed out. Retry to continue.", Output);
    }

    [Fact]
    public void ClosingInventoryEndsRun()
    {
        Run("give Wood 10 50", "chest 3 silent Wood 1 50", "open", "click", "close");

        Assert.Contains("[Center] Nothing stacked", Output);
    }

    [Fact]
    public void ButtonHiddenUnlessReadyAndDisabledWhileRunning()
    {
        // The second click comes while the first run is still waiting on the silent chest, so the
        // button is disabled.
        Run("give Wood 5 50", "chest 3 silent Wood 1 50", "open", "click", "click");
        Assert.Contains("The stack-nearby button is disabled.", Output);

        // Each of three cases hides the button after a frame: a chest open on the screen, a
        // crafting station in use, and an item being dragged, set through the private m_dragItem
        // field.
        host.gui.Show(host.chests[0]);
        Run("wait 0.1", "click");
        host.gui.Show(null);
        host.player.m_currentStation = new GameObject("Workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
        Run("wait 0.1", "click");
        UnityEngine.Object.Destroy(host.player.m_currentStation.gameObject);
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData?>("m_dragItem")(host.gui) = new ItemDrop.ItemData();
        Run("wait 0.1", "click");

        Assert.Equal(3, Count("The stack-nearby button is hidden."));
    }
}
