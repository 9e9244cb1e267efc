/*
 * Holds serialized references to the compass orb's parts and exposes them read-only; UICompass
 * instantiates the prefab carrying this component and reads its pivots each frame.
 */
using UnityEngine;

namespace ZALVIFEN
{
	public class UICompassReferences : MonoBehaviour
	{
		[Header("Compass Orb")]
		[SerializeField] private Transform cardinalDirectionsPivot;
		[SerializeField] private Transform elevationIndicatorPivot;
		[SerializeField] private Transform targetObjectPivot;
		[SerializeField] private Transform distanceScaleTransform;
		
		[Header("Asset Renderer")]
		[Tooltip("Root of both the target and the cardinal directions objects to render")]
		[SerializeField] private GameObject renderTargetRoot;
		
		public Transform CardinalDirectionsPivot => cardinalDirectionsPivot;
		public Transform ElevationIndicatorPivot => elevationIndicatorPivot;
		public Transform TargetObjectPivot => targetObjectPivot;
		public Transform DistanceScaleTransform => distanceScaleTransform;
		public GameObject RenderTargetRoot => renderTargetRoot;
	}
}
