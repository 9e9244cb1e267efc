/*
 * Shows a voice command's lines as text and fades them in while a collider on a trigger layer is
 * inside, then fades them out on exit. Awake finds the text, makes the collider a trigger and
 * starts the text transparent. Enter and exit share one coroutine handle, so each new fade stops
 * the running one.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using ZALVIFEN;

[RequireComponent(typeof(Collider))]
public class VoiceCommandKeyDisplay : MonoBehaviour
{
    [SerializeField]
    private string keyDisplay = "";
    [SerializeField]
    private TMP_Text textComponent;
    [SerializeField]
    private float fadeDuration = 1f;
    /// <summary>
    /// The default mask holds layer 8 only.
    /// </summary>
    [SerializeField]
    private LayerMask triggerLayers = 1 << 8;

    private Coroutine fadeCoroutine;
    /// <summary>
    /// This is a flag, not a count: a second collider entering while one is inside is ignored, and
    /// the first exit clears it.
    /// </summary>
    private bool isPlayerInside;
    private Collider triggerCollider;

    private void Awake()
    {
        if (textComponent == null)
        {
            textComponent = GetComponentInChildren<TMP_Text>();
        }

        triggerCollider = GetComponent<Collider>();
        if (triggerCollider != null)
        {
            triggerCollider.isTrigger = true;
        }

        if (textComponent != null)
        {
            Color color = textComponent.color;
            color.a = 0f;
            textComponent.color = color;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Shifts 1 by the entering object's layer and tests that bit; layer 3 gives 8, kept only
        // if the mask has bit 3.
        if ((triggerLayers.value & (1 << other.gameObject.layer)) == 0)
            return;

        if (isPlayerInside)
            return;

        isPlayerInside = true;

        string text = GetVoiceCommandText();
        // With no command text nothing fades in, but isPlayerInside is already set, so exit still
        // runs a fade-out.
        if (textComponent != null && !string.IsNullOrEmpty(text))
        {
            textComponent.text = text;

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
            fadeCoroutine = StartCoroutine(FadeInText());
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if ((triggerLayers.value & (1 << other.gameObject.layer)) == 0)
            return;

        if (!isPlayerInside)
            return;

        isPlayerInside = false;

        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
        if (textComponent != null)
        {
            fadeCoroutine = StartCoroutine(FadeOutText());
        }
    }

    private string GetVoiceCommandText()
    {
        if (string.IsNullOrEmpty(keyDisplay))
        {
            return "";
        }

        VoiceManager voiceManager;
        if (Service.Get(out voiceManager))
        {
            // A found command with several lines is joined with single spaces into one string.
            if (voiceManager.TryGetVoiceCommand(keyDisplay, out string[] lines) &&
                lines.Length > 0)
            {
                return string.Join(" ", lines);
            }
        }

        return "";
    }

    private IEnumerator FadeInText()
    {
        if (textComponent == null)
            yield break;

        // Starting from the current colour lets an interrupted fade carry on from its partial
        // alpha.
        Color startColor = textComponent.color;
        Color targetColor = startColor;
        targetColor.a = 1f;

        float elapsedTime = 0f;
        // A fadeDuration of zero or less skips the loop, and the alpha is set at once below.
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            // With fadeDuration 1 and 0.25 seconds elapsed, t is 0.25; the clamp stops the last
            // frame overshooting 1.
            float t = Mathf.Clamp01(elapsedTime / fadeDuration);
            textComponent.color = Color.Lerp(startColor, targetColor, t);
            yield return null;
        }

        textComponent.color = targetColor;
        fadeCoroutine = null;
    }

    private IEnumerator FadeOutText()
    {
        if (textComponent == null)
            yield break;

        Color startColor = textComponent.color;
        Color targetColor = startColor;
        targetColor.a = 0f;

        float elapsedTime = 0f;
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = Mathf.Clamp01(elapsedTime / fadeDuration);
            textComponent.color = Color.Lerp(startColor, targetColor, t);
            yield return null;
        }

        textComponent.color = targetColor;
        fadeCoroutine = null;
    }
}
