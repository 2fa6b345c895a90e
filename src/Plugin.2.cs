/*
 * Adds a "Stack nearby" button under the player inventory that tops up matching stacks in nearby
 * chests from the player's inventory, and a shortcut that marks stacks as favorites so they are
 * never moved. Begin gathers eligible chests within the configured radius and sorts them nearest
 * first; Advance then works through them, once from Begin and again on each LateUpdate while the
 * run lasts. Chests this client owns are filled at once. For any other chest it sends a stack
 * request and waits up to five seconds for the reply, which the Harmony prefix intercepts. Finish
 * ends a run, whether by completion, timeout, a closed inventory or a lost precondition.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace NearbyStore
{
	[BepInPlugin("minetix.nearbystore", "NearbyStore", "1.1.0")]
	public sealed class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Accessors for private Container members, bound once by name through Harmony reflection.
		/// </summary>
		private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
		private static readonly Func<Container, bool> LoadContainer = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"), null, true);
		private static readonly Func<Container, long, bool> HasAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"), null, true);

		private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
		private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

		/// <summary>
		/// Lets the static Harmony prefix reach the live plugin; cleared in OnDestroy.
		/// </summary>
		private static Plugin instance;
		private ConfigEntry<float> radius;
		private ConfigEntry<KeyboardShortcut> favoriteKey;
		private readonly List<Container> chests = new List<Container>();
		/// <summary>
		/// Chests sent a stack request whose reply has not been intercepted yet. Entries survive
		/// Finish and timeouts and are removed only by StackResponse, so Begin leaves a chest out
		/// of later runs until it replies or this client owns it.
		/// </summary>
		private readonly HashSet<Container> outstanding = new HashSet<Container>();
		private readonly Dictionary<InventoryElement, TMP_Text> markers = new Dictionary<InventoryElement, TMP_Text>();
		private Harmony harmony;
		private GameObject panel;
		private Button storeButton;
		private TMP_Text caption;
		private TMP_Text hint;
		private Player actor;
		/// <summary>
		/// The chest Advance is waiting on. StackResponse sets answered and granted, and deadline
		/// holds the unscaled time after which the wait gives up.
		/// </summary>
		private Container pending;
		private bool running;
		private bool answered;
		private bool granted;
		private int index;
		private int moved;
		private float deadline;
		/// <summary>
		/// Bound to IsProtected once in Awake and passed to every Deposit call.
		/// </summary>
		private Func<ItemDrop.ItemData, bool> protectedItem;
		private string shortcutLabel;

		private void Awake()
		{
			instance = this;
			radius = Config.Bind("Storage", "Radius", 10f, new ConfigDescription(
				"Nearby chest radius in metres.", new AcceptableValueRange<float>(1f, 50f)));
			favoriteKey = Config.Bind("Controls", "FavoriteShortcut",
				new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt),
				"Toggle favorite on the hovered player-inventory stack while inventory is open.");
			UpdateShortcutLabel(null, EventArgs.Empty);
			favoriteKey.SettingChanged += UpdateShortcutLabel;
			protectedItem = IsProtected;
			harmony = new Harmony("minetix.nearbystore");
			// Applies the Harmony attributes declared in this class, which means the StackResponse
			// prefix.
			harmony.PatchAll(typeof(Plugin));
		}

		private bool Ready(bool storage = true)
		{
			Player player = Player.m_localPlayer;
			InventoryGui gui = InventoryGui.instance;
			// With storage true it also requires that no container is open, which gates stacking.
			// The favorite shortcut passes false, so it still works while a chest is open.
			return player && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && gui && InventoryGui.IsVisible() && (!storage || !gui.IsContainerOpen()) && DragItem(gui) == null && !gui.m_splitDialog.IsActive && !Menu.IsVisible() && !Console.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !Minimap.IsOpen() && !TextInput.IsVisible();
		}

		private bool IsProtected(ItemDrop.ItemData item)
		{
			// Quest items and items the actor has queued to equip are never deposited. With no
			// actor set, only the quest check applies.
			return item.m_shared.m_questItem || (actor != null && actor.IsEquipActionQueued(item));
		}

		private void LateUpdate()
		{
			InventoryGui gui = InventoryGui.instance;
			if (!gui || !InventoryGui.IsVisible())
			{
				// Closing the inventory ends any run in progress.
				if (running) Finish();
				return;
			}
			EnsurePanel(gui);
			storeButton.interactable = Ready() && !running;
			// A run is aborted if a precondition fails mid-run or the local player is no longer
			// the one who started it.
			if (running && (!Ready() || actor != Player.m_localPlayer)) Finish();
			if (running) Advance();
			if (Ready(false) && favoriteKey.Value.IsDown())
			{
				Vector3 position = ZInput.pointerPosition;
				ItemDrop.ItemData item = gui.m_playerGrid.GetItem(new Vector2i((int)position.x, (int)position.y));
				if (item != null)
				{
					bool favorite = StorageTransfer.ToggleFavorite(item);
					// Raises the inventory's change event after the custom-data edit, which the
					// code does not do by itself.
					Player.m_localPlayer.GetInventory().m_onChanged?.Invoke();
					Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, (favorite ? "Favorited: " : "Unfavorited: ") + Localization.instance.Localize(item.m_shared.m_name));
				}
			}
			// Assigns only on change, so the text is not reset every frame.
			if (hint.text != shortcutLabel) hint.text = shortcutLabel;
			UpdateMarkers(gui.m_playerGrid);
		}

		private void UpdateShortcutLabel(object sender, EventArgs args)
		{
			shortcutLabel = favoriteKey.Value.ToString() + " : favorite hovered item";
		}

		private void EnsurePanel(InventoryGui gui)
		{
			// Unity's null check is also true for a destroyed panel, so the UI is rebuilt whenever
			// the inventory GUI has been recreated. The marker map is reset along with it.
			if (panel) return;
			markers.Clear();
			panel = new GameObject("NearbyStore", typeof(RectTransform));
			RectTransform root = (RectTransform)panel.transform;
			root.SetParent(gui.m_player, false);
			root.anchorMin = root.anchorMax = Vector2.zero;
			root.pivot = new Vector2(0f, 1f);
			// Anchored at the bottom-left of the player panel with a top-left pivot, so the 260x68
			// panel hangs 8 units below that edge.
			root.anchoredPosition = new Vector2(0f, -8f);
			root.sizeDelta = new Vector2(260f, 68f);

			GameObject button = new GameObject("StoreButton", typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform rect = (RectTransform)button.transform;
			rect.SetParent(root, false);
			// The button fills the upper 55% of the panel; the hint text fills the lower 40%.
			rect.anchorMin = new Vector2(0f, 0.45f);
			rect.anchorMax = Vector2.one;
			rect.offsetMin = rect.offsetMax = Vector2.zero;
			Image image = button.GetComponent<Image>();
			image.color = new Color(0.12f, 0.10f, 0.07f, 0.96f);
			storeButton = button.GetComponent<Button>();
			storeButton.targetGraphic = image;
			storeButton.onClick.AddListener(Begin);
			caption = MakeText(rect, gui.m_playerName, "Stack nearby", 18);
			hint = MakeText(root, gui.m_playerName, "", 13);
			hint.rectTransform.anchorMax = new Vector2(1f, 0.4f);
		}

		private static TMP_Text MakeText(Transform parent, TMP_Text template, string text, float size)
		{
			// Copies font and material from an existing game label so the new text matches its
			// style; stretched to fill its parent.
			GameObject go = new GameObject("NearbyStoreText", typeof(RectTransform));
			go.SetActive(false);
			TextMeshProUGUI value = go.AddComponent<TextMeshProUGUI>();
			value.transform.SetParent(parent, false);
			value.font = template.font;
			value.fontSharedMaterial = template.fontSharedMaterial;
			value.fontSize = size;
			value.color = new Color(1f, 0.84f, 0.45f);
			value.alignment = TextAlignmentOptions.Center;
			value.raycastTarget = false;
			value.text = text;
			RectTransform rect = value.rectTransform;
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = rect.offsetMax = Vector2.zero;
			go.SetActive(true);
			return value;
		}

		private void UpdateMarkers(InventoryGrid grid)
		{
			Inventory inventory = grid.GetInventory();
			if (inventory == null) return;
			foreach (InventoryElement element in Elements(grid))
			{
				ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
				bool favorite = item != null && StorageTransfer.IsFavorite(item);
				// Markers are created lazily, only for a favorite stack, and re-created if Unity
				// has destroyed them. An existing marker is then just shown or hidden.
				if (!markers.TryGetValue(element, out TMP_Text marker) || !marker)
				{
					if (!favorite) continue;
					marker = MakeText(element.transform, element.m_amount, "F", 16);
					marker.alignment = TextAlignmentOptions.TopLeft;
					marker.rectTransform.offsetMin = new Vector2(4f, 0f);
					marker.rectTransform.offsetMax = new Vector2(0f, -3f);
					markers[element] = marker;
				}
				marker.gameObject.SetActive(favorite);
			}
		}

		private bool Eligible(Container chest)
		{
			// Distances are compared squared: a radius of 10 allows a squared distance of up to
			// 100. Auto-destroying containers, non-piece containers, tombstones and chests or
			// wagons already in use are all rejected.
			if (!chest || actor == null || chest.m_autoDestroyEmpty || !chest.GetComponent<Piece>() || chest.GetComponent<TombStone>() || chest.GetInventory() == null || chest.IsInUse() || (chest.m_wagon && chest.m_wagon.InUse()) || (chest.transform.position - actor.transform.position).sqrMagnitude > radius.Value * radius.Value) return false;
			ZNetView view = View(chest);
			// Also requires a valid network view, container access for the actor's player ID and,
			// for guarded chests, access to the guard area.
			return view && view.IsValid() && HasAccess(chest, actor.GetPlayerID()) && (!chest.m_checkGuardStone || PrivateArea.CheckAccess(chest.transform.position));
		}

		private void Begin()
		{
			if (running || !Ready()) return;
			actor = Player.m_localPlayer;
			chests.Clear();
			foreach (Container chest in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
				if (Eligible(chest) && (!outstanding.Contains(chest) || chest.IsOwner())) chests.Add(chest);
			chests.Sort((left, right) => (left.transform.position - actor.transform.position).sqrMagnitude.CompareTo((right.transform.position - actor.transform.position).sqrMagnitude));
			running = true;
			index = moved = 0;
			caption.text = "Stacking...";
			Advance();
		}

		private void Advance()
		{
			// While a request is pending, it keeps waiting until an answer arrives. After a grant
			// it also waits until ownership reaches this client; if the chest stops being eligible
			// it stops waiting. Past the deadline the whole run ends as timed out.
			if (pending)
			{
				if (!answered || (granted && Eligible(pending) && !pending.IsOwner()))
				{
					if (Time.unscaledTime > deadline) Finish(true);
					return;
				}
				Container paired = pending;
				pending = null;
				if (granted && Eligible(paired) && paired.IsOwner())
				{
					// Load is called before each deposit, which works on the chest inventory.
					LoadContainer(paired);
					moved += StorageTransfer.Deposit(actor.GetInventory(), paired.GetInventory(), protectedItem);
				}
			}
			while (index < chests.Count)
			{
				// Each chest is re-checked here, since it may have changed since Begin collected
				// it.
				Container chest = chests[index++];
				if (!Eligible(chest)) continue;
				if (chest.IsOwner())
				{
					LoadContainer(chest);
					moved += StorageTransfer.Deposit(actor.GetInventory(), chest.GetInventory(), protectedItem);
					continue;
				}
				if (outstanding.Contains(chest)) continue;
				pending = chest;
				answered = granted = false;
				deadline = Time.unscaledTime + 5f;
				outstanding.Add(chest);
				// Only one remote request is in flight at a time: this returns, and LateUpdate
				// resumes the loop after the reply.
				View(chest).InvokeRPC("RPC_RequestStack", actor.GetPlayerID());
				return;
			}
			Finish();
		}

		private void Finish(bool timedOut = false)
		{
			running = false;
			pending = null;
			if (caption) caption.text = "Stack nearby";
			// The message counts moved items, not stacks.
			if (actor) actor.Message(MessageHud.MessageType.TopLeft, timedOut ? "Stacking timed out. Open the chest normally, close it, then retry." : moved > 0 ? "Stacked " + moved + " items nearby." : "Nothing stacked: no matching stack space or eligible items.");
			actor = null;
			chests.Clear();
		}

		[HarmonyPatch(typeof(Container), "RPC_StackResponse")]
		[HarmonyPrefix]
		private static bool StackResponse(Container __instance, bool granted)
		{
			if (!instance || !instance.outstanding.Remove(__instance)) return true;
			if (instance.running && instance.pending == __instance)
			{
				instance.answered = true;
				instance.granted = granted;
			}
			return false;
		}

		private void OnDestroy()
		{
			if (running) Finish();
			favoriteKey.SettingChanged -= UpdateShortcutLabel;
			harmony?.UnpatchSelf();
			if (panel) Destroy(panel);
			foreach (TMP_Text marker in markers.Values) if (marker) Destroy(marker.gameObject);
			if (instance == this) instance = null;
		}
	}
}
