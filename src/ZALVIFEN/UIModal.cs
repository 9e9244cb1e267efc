/*
 * Reusable dialog that is shown and hidden through a CanvasGroup and filled by chained calls, e.g.
 * Init().Title(..).Message(..).AddButton(..).Show(). Its buttons are clones of a hidden prototype
 * kept in a list, so Init and Hide can destroy them and return the modal to an empty, invisible,
 * non-blocking state.
 */
using System;
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN {
    public class UIModal : MonoBehaviour {
        [SerializeField] private CanvasGroup _canvasGroup;

        [SerializeField] private TMP_Text _titleText;
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private GameObject _buttonPrototype;
        [SerializeField] private Transform _buttonParent;

        /// <summary>
        /// Holds the clones made by AddButton; Init destroys every entry and then empties the list.
        /// </summary>
        private List<GameObject> _buttons = new List<GameObject>();

        private void Awake() {
            // The prototype stays inactive so only clones are seen; clones copy this inactive
            // state until AddButton activates them.
            _buttonPrototype.gameObject.SetActive(false);
            Init();
        }

        /// <summary>
        /// Clears both texts and all buttons and turns off alpha, interaction and raycast blocking,
        /// so a hidden modal never catches clicks.
        /// </summary>
        public UIModal Init() {
            _titleText.text = "";
            _messageText.text = "";
            for (int i = 0; i < _buttons.Count; ++i) {
                Destroy(_buttons[i]);
            }
            _buttons.Clear();
            _canvasGroup.alpha = 0;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;
            return this;
        }

        public UIModal Title(string title) {
            _titleText.text = title;
            return this;
        }

        public UIModal Message(string message) {
            _messageText.text = message;
            return this;
        }

        public UIModal AddButton(string text, System.Action callback) {
            GameObject obj = Instantiate(_buttonPrototype, _buttonParent);
            _buttons.Add(obj);
            Button button = obj.GetComponent<Button>();
            if (button != null) {
                // Hide runs before the callback, so the callback can set up and show the modal
                // again with fresh buttons.
                button.onClick.AddListener(() => {
                    Hide();
                    callback();
                });
            }
            TMP_Text textComponent = obj.GetComponentInChildren<TMP_Text>();
            if (textComponent != null) {
                textComponent.text = text;
            }
            obj.SetActive(true);
            return this;
        }

        public void Show() {
            _canvasGroup.alpha = 1.0f;
            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
        }

        public void Hide() {
            Init();
        }
    }
}
