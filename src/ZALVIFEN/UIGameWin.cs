/*
 * Fills the win screen texts from the numbers passed to Open and fades the screen in. It also
 * pushes itself onto the input focus stack, focuses the continue button, and plays the open sound
 * if an audio manager service is found. Close, called by the continue button or from outside,
 * fades the screen out, leaves the focus stack and closes the in-game background overlay.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The screen after a quota is met: the quota reached, the next one, the gold reward and whether the hub key was won.
    public class UIGameWin : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private UIFader uiFader;
        [SerializeField] private TMP_Text quotaText;
        [SerializeField] private TMP_Text nextQuotaText;
        [SerializeField] private TMP_Text goldRewardText;
        [SerializeField] private GameObject hubKeyUnlockedObj;
        [SerializeField] private Button continueButton;
        [SerializeField] private EventReference openSfx;

        public bool IsOpen { get; private set; }

        private void Awake()
        {
            if (continueButton != null)
            {
                continueButton.onClick.AddListener(Close);
            }
        }

        public void Open(int quotaReached, int nextQuota, int goldReward, bool unlockedHubKey)
        {
            if (quotaText != null)
            {
                quotaText.text = quotaReached.ToString();
            }
            if (nextQuotaText != null)
            {
                nextQuotaText.text = nextQuota.ToString();
            }
            if (goldRewardText != null)
            {
                // The reward is shown with a leading plus, so 250 becomes "+250".
                goldRewardText.text = $"+{goldReward}";
            }
            if (hubKeyUnlockedObj != null)
            {
                // The hub key indicator stays hidden unless this quota unlocked the key.
                hubKeyUnlockedObj.SetActive(unlockedHubKey);
            }

            IsOpen = true;
            uiFader.FadeIn();
            InputManager.Instance?.AddToInputFocusStack(this);

            if (continueButton != null)
            {
                UIManager.Focus(continueButton.gameObject);
            }

            // The sound is optional and is skipped when no audio manager is registered.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(openSfx);
            }
        }

        public void Close()
        {
            // The guard stops a second close from popping the focus stack or closing the overlay
            // twice.
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            uiFader.FadeOut();
            InputManager.Instance?.RemoveFromInputFocusStack(this);
            UIManager.Instance.uiGame.CloseInGameBgOverlay();
        }
    }
}
