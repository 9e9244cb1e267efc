/*
 * Lets this object's chosen renderers join a renderer list that AstralEyeSpell gathers. It
 * subscribes to the spell's collect event while alive and unsubscribes on destroy, so the static
 * event keeps no dead handler.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public class AstralEyesInterestTarget : MonoBehaviour
    {
        [Header("Renderers")]
        [SerializeField] private List<Renderer> targetRenderers = new List<Renderer>();

        private void Awake()
        {
            AstralEyeSpell.OnAstralEyeCollectRenderers += OnAstralEyeCollect;
        }

        private void OnDestroy()
        {
            AstralEyeSpell.OnAstralEyeCollectRenderers -= OnAstralEyeCollect;
        }

        private void OnAstralEyeCollect(List<Renderer> rendererList)
        {
            rendererList.AddRange(targetRenderers);
        }
    }
}
