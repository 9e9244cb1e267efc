/*
 * Places a copy of a text prefab at the screen position of a world point and gives it a signed
 * value and a colour. It then attaches a UIPopUpText that animates and destroys the copy. A point
 * behind the main camera produces no pop-up.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    // Floating score numbers: each pop-up appears over the world point that scored, rises and fades out.
    public class UIPopUp : MonoBehaviour
    {
        public enum PointType
        {
            Positive,
            Negative
        }

        [Header("References")]
        [SerializeField] private TMP_Text popUpPrefab;
        [SerializeField] private RectTransform popUpParent;

        [Header("Animation")]
        [SerializeField] private float lifetime = 1.5f;
        [SerializeField] private float riseSpeed = 60f;
        [SerializeField] private Color positiveColor = Color.yellow;
        [SerializeField] private Color negativeColor = Color.red;

        public void SpawnPopUpPoints(int points, PointType pointType, Vector3 worldPosition)
        {
            if (popUpPrefab == null)
            {
                return;
            }

            Camera cam = Camera.main;
            // Without a main camera, the pop-up is placed at the screen origin.
            Vector3 screenPosition = cam != null ? cam.WorldToScreenPoint(worldPosition) : Vector3.zero;
            // A negative depth means the point is behind the camera.
            if (cam != null && screenPosition.z < 0f)
            {
                return;
            }

            Transform parent = popUpParent != null ? popUpParent : transform;
            TMP_Text popUp = Instantiate(popUpPrefab, parent);
            popUp.gameObject.SetActive(true);
            // Depth is dropped; only the x and y of the screen point are used.
            popUp.transform.position = new Vector3(screenPosition.x, screenPosition.y, 0f);
            // The sign comes from the point type, not from the value: -5 with Positive shows "+5".
            popUp.text = pointType == PointType.Positive ? $"+{Mathf.Abs(points)}" : $"-{Mathf.Abs(points)}";
            popUp.color = pointType == PointType.Positive ? positiveColor : negativeColor;

            UIPopUpText floating = popUp.gameObject.AddComponent<UIPopUpText>();
            floating.Begin(popUp, lifetime, riseSpeed);
        }
    }
}
