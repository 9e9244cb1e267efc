/*
 * Displays one effect as tinted text and an icon, and remembers which EffectType it shows so
 * callers can identify it later through StatType.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UIEffectElement : MonoBehaviour
    {
        [Header("References")] 
        [SerializeField] private TMP_Text statText;
        [SerializeField] private Image statIcon;

        private EffectType _statType;
        
        public EffectType StatType => _statType;
        
        /// <summary>
        /// Text and icon get the same color. Until this is called, StatType returns the enum's
        /// default value.
        /// </summary>
        public void Initialize(EffectType statType, Color color, string statString, Sprite icon)
        {
            _statType = statType;
            
            statText.color = color;
            statText.text = statString;
            
            statIcon.color = color;
            statIcon.sprite = icon;
        }
    }
}
