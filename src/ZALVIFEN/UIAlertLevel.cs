/*
 * OnAlertLevelChanged sets the meter's fill from the raw alert meter value. For the current level,
 * it also sets the fill colour, the text colour and the localised label. The fill treats the meter
 * as running from 0 up to the number of AlertLevel values.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The dungeon's alert meter on the round UI: a bar filling through the levels, the level's name and colour.
    public class UIAlertLevel : MonoBehaviour
    {
        [Serializable]
        public class LevelDisplay
        {
            public string localisationKey;
            public Color color = Color.white;
        }

        [SerializeField] private Image meterFill;
        [SerializeField] private TMP_Text levelText;
        [SerializeField] private LocalisedTMP levelLocalisedText;
        [Tooltip("One entry per alert level, from Normal up.")]
        [SerializeField] private LevelDisplay[] levels = new LevelDisplay[0];

        public void OnAlertLevelChanged(float alertMeter, GameManager.AlertLevel alertLevel)
        {
            int levelCount = Enum.GetValues(typeof(GameManager.AlertLevel)).Length;
            if (meterFill != null)
            {
                // For example, with four levels and a meter of 2.5, the fill is 2.5 / 4 = 0.625;
                // values past the level count clamp to full.
                meterFill.fillAmount = Mathf.Clamp01(alertMeter / levelCount);
            }

            int index = (int)alertLevel;
            // A level with no display entry still updates the fill amount but keeps the previous
            // colour and label.
            if (levels == null || index < 0 || index >= levels.Length)
            {
                return;
            }

            LevelDisplay display = levels[index];
            if (meterFill != null)
            {
                meterFill.color = display.color;
            }

            if (levelLocalisedText != null)
            {
                // The label text comes through the localised component; levelText itself only
                // receives the colour.
                levelLocalisedText.SetKey(display.localisationKey);
            }

            if (levelText != null)
            {
                levelText.color = display.color;
            }
        }
    }
}
