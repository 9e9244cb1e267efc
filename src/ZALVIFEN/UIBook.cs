/*
 * Drives an on-screen book panel: Show fades it in, makes its canvas group interactive and
 * attaches a BookController, and Hide undoes all three. While a book is attached, its
 * OnPageChanged event redraws the previous and next page indicators. The page-turn input icons
 * follow the UI input mode through a static UIManager event. That event is subscribed in Awake and
 * released in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UIBook : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        private UIFader fader;
        [SerializeField]
        private CanvasGroup canvasGroup;
        [SerializeField]
        private CanvasGroup prevCanvasGroup;
        [SerializeField]
        private CanvasGroup nextCanvasGroup;
        [SerializeField]
        private Button buttonPagePrev;
        [SerializeField]
        private Button buttonPageNext;
        [SerializeField]
        private UIInputIcon inputIconPagePrev;
        [SerializeField]
        private UIInputIcon inputIconPageNext;

        private InputMapping inputMappingPrevious;
        private InputMapping inputMappingNext;

        private BookController currentBook;

        /// <summary>
        /// Open state is read from the canvas group, so it follows the Show and Hide calls at once
        /// rather than the progress of the fade.
        /// </summary>
        public bool IsOpen => canvasGroup.interactable;

        private void Awake()
        {
            UIManager.OnInputModeChangedAction += OnInputModeChanged;

            // Previous page is tied to the Fire mapping and next page to Use. Both are looked up
            // once here and reused on every input mode change.
            inputMappingPrevious = InputManager.Instance.GetInputMappingByTarget(InputTarget.Fire);
            inputMappingNext = InputManager.Instance.GetInputMappingByTarget(InputTarget.Use);
        }

        private void OnDestroy()
        {
            UIManager.OnInputModeChangedAction -= OnInputModeChanged;
        }

        private void OnInputModeChanged(InputMode inputMode)
        {
            inputIconPagePrev.SetInput(inputMappingPrevious, inputMode);
            inputIconPageNext.SetInput(inputMappingNext, inputMode);
        }

        public void Show(BookController book)
        {
            fader.FadeIn();

            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;

            // Only a book given while none is attached is taken; a second Show keeps the existing
            // book and its subscription until Hide clears them.
            if (currentBook == null)
            {
                currentBook = book;
                currentBook.OnPageChanged += UpdatePageTurnUI;
                UpdatePageTurnUI();
            }
        }

        public void Hide()
        {
            fader.FadeOut();

            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            // Unsubscribing before dropping the reference stops a hidden book from redrawing this
            // panel on later page changes.
            if (currentBook != null)
            {
                currentBook.OnPageChanged -= UpdatePageTurnUI;
                currentBook = null;
            }
        }

        private void UpdatePageTurnUI()
        {
            // Ignores page-change calls arriving with no book attached. Otherwise each indicator
            // is fully opaque when the book allows that turn and dimmed to 0.25 when it does not.
            if (currentBook == null)
                return;

            // Update canvas groups
            prevCanvasGroup.alpha = currentBook.CanTurnPagePrev ? 1 : 0.25f;
            nextCanvasGroup.alpha = currentBook.CanTurnPageNext ? 1 : 0.25f;
        }
    }
}
