/*
 * Shows a spectated player's name in their costume color, plus a speaker icon that fades in while
 * their voice reports speaking.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
	public class UIPlayerSpectatorEntry : MonoBehaviour
	{
		[Header("References")]
		[SerializeField] private TMP_Text playerNameText;

		[SerializeField] private UIFader speakerIconFader;
		[SerializeField] private Image speakerIcon;

		/// <summary>
		/// Captures the pawn so the unsubscribe in OnDestroy targets the same voice that was
		/// subscribed.
		/// </summary>
		private System.Action _onDestroy;

		public void Initialize(Pawn pawn)
		{
			playerNameText.text = pawn.PlayerName;
			playerNameText.color = pawn.GetPawnCostumeColor();

			if(pawn.Voice != null)
			{
				pawn.Voice.OnIsSpeakingChanged += SetSpeakerEnabled;
				// The icon starts hidden until the first speaking event.
				SetSpeakerEnabled(false);

				_onDestroy = () =>
				{
					// Only unsubscribe if still valid - PV object may already be destroyed
					if(pawn.Voice != null)
					{
						pawn.Voice.OnIsSpeakingChanged -= SetSpeakerEnabled;
					}
				};
			}
		}

		public void OnDestroy()
		{
			_onDestroy?.Invoke();
		}
		
		private void SetSpeakerEnabled(bool isEnabled)
		{
			if(speakerIconFader == null) return;
			
			if(isEnabled)
			{
				speakerIconFader.FadeIn();
			}
			else
			{
				speakerIconFader.FadeOut();
			}
		}
	}
}
