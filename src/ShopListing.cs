/*
 * Exposes this object's transform as a point and holds a sold-out object.
 */
using UnityEngine;

public class ShopListing : MonoBehaviour
{
    public Transform point => transform;
    public GameObject soldOutObj;
}
