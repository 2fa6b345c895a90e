/*
 * Stores the favorite flag in an item's custom data and moves player items into a chest only by
 * topping up existing stacks of the same type there, never into empty slots. Equipped items,
 * favorites and items matched by the caller's predicate are never moved.
 */
using System;
using System.Collections.Generic;

namespace NearbyStore
{
	internal static class StorageTransfer
	{
		internal const string FavoriteKey = "minetix.nearbystore.favorite";

		internal static bool IsFavorite(ItemDrop.ItemData item)
		{
			return item.m_customData.ContainsKey(FavoriteKey);
		}

		internal static bool ToggleFavorite(ItemDrop.ItemData item)
		{
			// A successful Remove means the item was a favorite, so the returned value is the new
			// state.
			if (item.m_customData.Remove(FavoriteKey)) return false;
			item.m_customData[FavoriteKey] = "1";
			return true;
		}

		internal static int Deposit(Inventory source, Inventory destination, Func<ItemDrop.ItemData, bool> protectedItem = null)
		{
			if (source == destination) return 0;
			int moved = 0;
			List<ItemDrop.ItemData> items = source.GetAllItems();
			// Walks from the end, so an item leaving the list as it moves does not shift entries
			// still to be visited.
			for (int index = items.Count - 1; index >= 0; --index)
				moved += Deposit(source, destination, items[index], protectedItem);
			return moved;
		}

		internal static bool CanTransfer(ItemDrop.ItemData item, Func<ItemDrop.ItemData, bool> protectedItem = null)
		{
			return !item.m_equipped && !IsFavorite(item) && (protectedItem == null || !protectedItem(item));
		}

		internal static bool HasTransferableItems(Inventory inventory, Func<ItemDrop.ItemData, bool> protectedItem = null)
		{
			foreach (ItemDrop.ItemData item in inventory.GetAllItems())
				if (CanTransfer(item, protectedItem)) return true;
			return false;
		}

		/// <summary>
		/// Tops one item's stack into destination; nothing moves for an item no longer in source.
		/// </summary>
		internal static int Deposit(Inventory source, Inventory destination, ItemDrop.ItemData item, Func<ItemDrop.ItemData, bool> protectedItem = null)
		{
			if (source == destination || !source.GetAllItems().Contains(item) || !CanTransfer(item, protectedItem)) return 0;
			int moved = 0;
			List<ItemDrop.ItemData> targets = destination.GetAllItems();
			// For example, a target stack of 42 with a max of 50 has room 8. An item of 20 moves 8
			// there and carries its remaining 12 on to later stacks; the loop stops once the
			// item's stack reaches zero.
			for (int target = 0; target < targets.Count && item.m_stack > 0; ++target)
			{
				ItemDrop.ItemData stack = targets[target];
				int room = stack.m_shared.m_maxStackSize - stack.m_stack;
				if (room <= 0 || !stack.IsSameType(item)) continue;
				moved += Move(source, destination, item, Math.Min(room, item.m_stack), stack.m_gridPos.x, stack.m_gridPos.y);
			}
			return moved;
		}

		private static int Move(Inventory source, Inventory destination, ItemDrop.ItemData item, int amount, int x, int y)
		{
			int original = item.m_stack;
			destination.MoveItemToThis(source, item, amount, x, y);
			// Counts the actual drop in the item's stack rather than the requested amount, so a
			// partial move is reported correctly.
			return original - item.m_stack;
		}
	}
}
