/*
 * Keeps the player list panel in sync with client-side connect, disconnect and rename events from
 * GameManager, keeping one UIPlayerEntry per player id bound to that player's Pawn. Initialize
 * must run to subscribe, and OnDestroy unsubscribes. The local player's entry sits first and has
 * no volume slider.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ZALVIFEN
{
	public class UIPlayerList : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] private Transform playersContainer;
		[SerializeField] private UIFader panelUIFader;
		[SerializeField] private UIPlayerEntry playerEntryPrefab;

		/// <summary>
		/// At most one entry per player id; the key guards against duplicate connect events.
		/// </summary>
		private readonly Dictionary<int, UIPlayerEntry> playerEntriesByPlayerId = new();

		public void Initialize()
		{
			//NOTE: Those are just for visual changes of the UI

			GameManager.ClOnPlayerConnected += AddPlayer;
			GameManager.ClOnPlayerDisconnected += RemovePlayer;
			GameManager.ClOnPlayerNameChanged += UpdatePlayerName;

			panelUIFader.FadeInInstant();
		}

		private void OnDestroy()
		{
			GameManager.ClOnPlayerConnected -= AddPlayer;
			GameManager.ClOnPlayerDisconnected -= RemovePlayer;
			GameManager.ClOnPlayerNameChanged -= UpdatePlayerName;
		}

		/// <summary>
		/// Ignores repeats and ids with no Pawn in GameManager.playersByPlayerId yet; such a player
		/// gets no entry, and later renames for it are ignored too.
		/// </summary>
		private void AddPlayer(int playerId)
		{
			if(playerEntriesByPlayerId.ContainsKey(playerId))
			{
				return;
			}

			bool isLocalPlayer = Pawn.LocalInstance != null && playerId == Pawn.LocalInstance.PlayerNetId;
			// Bind immediately to the in-scene Pawn so kick/volume reference the real instance.
			if(!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn pawn))
			{
				return;
			}
        
			UIPlayerEntry playerEntry = Instantiate(playerEntryPrefab, playersContainer);
			// The second argument shows the volume slider for everyone but the local player.
			playerEntry.Initialize(pawn, !isLocalPlayer);

			playerEntriesByPlayerId.Add(playerId, playerEntry);

			if(isLocalPlayer)
			{
				// Moves the local player's entry to the top of the container.
				playerEntry.transform.SetAsFirstSibling();
			}
		}

		private void RemovePlayer(int playerId)
		{
			// Removes and fetches in one step; unknown ids are ignored.
			if(!playerEntriesByPlayerId.Remove(playerId, out UIPlayerEntry playerEntry))
			{
				return;
			}

			// Skips an already destroyed object, which Unity reports as null.
			if(playerEntry != null)
				Destroy(playerEntry.gameObject);
		}

		private void UpdatePlayerName(int playerId, string playerName)
		{
			if(!playerEntriesByPlayerId.TryGetValue(playerId, out UIPlayerEntry playerEntry))
			{
				return ;
			}

			bool isLocalPlayer = Pawn.LocalInstance != null && playerId == Pawn.LocalInstance.PlayerNetId;
			// Rebind to the authoritative Pawn when the final name arrives.
			if(!GameManager.Instance.playersByPlayerId.TryGetValue(playerId, out Pawn pawn))
			{
				return;
			}

			// Reinitializing refreshes the name, color and controls from the current Pawn.
			playerEntry.Initialize(pawn, !isLocalPlayer);

			if(isLocalPlayer)
			{
				playerEntry.transform.SetAsFirstSibling();
			}
		}

		public void TogglePanel(bool isOpen)
		{
			if(isOpen)
			{
				panelUIFader.FadeIn();
			}
			else
			{
				panelUIFader.FadeOut();
			}
		}

		/// <summary>
		/// Destroys every entry object but keeps the event subscriptions.
		/// </summary>
		public void ClearPlayers()
		{
			foreach(UIPlayerEntry playerEntry in playerEntriesByPlayerId.Values)
			{
				Destroy(playerEntry.gameObject);
			}

			playerEntriesByPlayerId.Clear();
		}
	}
}
