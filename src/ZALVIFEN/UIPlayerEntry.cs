using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
	public class UIPlayerEntry : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] private TMP_Text playerNameText;
		[SerializeField] private UICustomSlider volumeSlider;
		[SerializeField] private Button kickButton;

		private Pawn _cachedPawn;
		
		/// <summary>
		/// Can run again on the same entry to rebind it; the kick button's listeners are reset on
		/// every call.
		/// </summary>
		public void Initialize(Pawn pawn, bool showVolumeSlider = false)
		{
			_cachedPawn = pawn;
			
			playerNameText.text = pawn.PlayerName;
			playerNameText.color = pawn.GetPawnCostumeColor();

			// Setup kick button
			if(kickButton != null)
			{
				// Only show kick button if:
				// 1. Player is the server/host
				// 2. This is not the local player
				bool showKickButton = Mirror.NetworkServer.active && !pawn.isLocalPlayer;
				kickButton.gameObject.SetActive(showKickButton);

				// Remove any existing listeners first to prevent double-invocation
				kickButton.onClick.RemoveAllListeners();

				if(showKickButton)
				{
					kickButton.onClick.AddListener(OnKickClicked);
				}
			}

			if(volumeSlider != null)
			{
				// Voice volume is a 0..1 factor and the slider works in whole percent, e.g. 0.75
				// becomes 75; the cast truncates, so 0.999 gives 99.
				int startingVolume = (int)(_cachedPawn.Voice.StartingVolume * 100f);
				volumeSlider.gameObject.SetActive(showVolumeSlider);
				volumeSlider.SetValue(startingVolume);
				// Pushing the slider's integer back to the voice keeps the two in agreement once
				// truncation has changed the value.
				SetPawnVoiceVolume(startingVolume);

				volumeSlider.OnSettingChanged.AddListener(SetPawnVoiceVolume);
			}
		}

		private void OnKickClicked()
		{
			// Safety check - client should never have these, but verify anyway
			if(_cachedPawn == null || Pawn.LocalInstance == null || GameManager.Instance == null)
				return;
			
			// Call GameManager to request kick (only works if we're the server)
			GameManager.Instance.RequestKickPlayer(
				Pawn.LocalInstance.PlayerNetId,  // requestingPlayerId
				_cachedPawn.PlayerNetId           // targetPlayerId
			);
		}

		private void SetPawnVoiceVolume(int value)
		{
			if(_cachedPawn == null) return;

			// Percent back to a factor, e.g. 75 becomes 0.75.
			_cachedPawn.Voice.SetVolume(value / 100f);
		}
	}
}
