/*
 * Authored data for one book page: a title, an image and a prefab for each side, an associated
 * wand, and whether the page starts out locked.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "New Book Page Data", menuName = "ZALVIFEN/Books/Book Page Data")]
    public class BookPageData : ScriptableObject
    {
        public string Title;
        public Sprite LeftPageImage;
        public Sprite RightPageImage;

        public GameObject LeftPagePrefab;

        public GameObject RightPagePrefab;

        [Header("Wand")]
        public NetworkPuppetWandProp AssociatedWand;

        public bool StartLocked = true;
    }
}
