/*
 * Fades the book-writing overlay in or out and remembers the book being written while it is open.
 * On opening, it focuses the first Selectable under the book's contents so typing can start at
 * once. The close button only tells the remembered book to close.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    // The overlay shown while writing in a book: the book's pages are edited in place; closing ends the writing.
    public class UIWriteBook : MonoBehaviour
    {
        [SerializeField] private UIFader uiFader;
        [SerializeField] private Button closeButton;

        private IWritableProp _writable;

        private void Awake()
        {
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(OnCloseClicked);
            }
        }

        public void SetWriteBookOpened(bool isOpen, IWritableProp writable)
        {
            if (isOpen)
            {
                _writable = writable;
                uiFader.FadeIn();

                // Any missing contents root or missing field skips the focus step, but the overlay
                // still fades in.
                RectTransform contents = writable?.ContentsRoot();
                Selectable firstField = contents != null ? contents.GetComponentInChildren<Selectable>() : null;
                if (firstField != null)
                {
                    UIManager.Focus(firstField.gameObject);
                }
            }
            else
            {
                // The book is forgotten on close, so later close clicks reach no book.
                _writable = null;
                uiFader.FadeOut();
            }
        }

        private void OnCloseClicked()
        {
            // This does not fade the overlay; that happens only when SetWriteBookOpened(false,
            // ...) is called.
            _writable?.OnClose();
        }
    }
}
