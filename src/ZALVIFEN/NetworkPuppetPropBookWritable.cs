/*
 * Extends the book with editable pages, where each TMP input field maps to one entry of
 * writtenPages. Edits on any client go through an authority-free command that stores the string on
 * the server and marks the object dirty. Custom serialization then carries the pages to clients,
 * which copy them into the input fields and re-render the book texture. The local holder toggles
 * writing mode with the use input. While writing, the prop sits on the input focus stack and input
 * is locked, and a further use press closes it. Dropping the prop or stopping the client also
 * leaves writing mode.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace ZALVIFEN
{
    public class NetworkPuppetPropBookWritable : NetworkPuppetPropBook, IWritableProp
    {
        #region Serialized fields

        [Header("Write Settings")]
        [SerializeField] private Transform _canvas;
        [SerializeField] private RectTransform _contentsRoot;
        /// <summary>
        /// Indexed in parallel with writtenPages: field i shows page i.
        /// </summary>
        [SerializeField] private TMP_InputField[] _inputFieldPages;

        #endregion

        #region Variables

        /// <summary>
        /// Defaults to one page, and OnValidate resizes it in the editor to match the input field
        /// count.
        /// </summary>
        [OverrideInstanceField]
        [TextArea(5, 5)]
        [SerializeField] private string[] writtenPages = new string[1];

        /// <summary>
        /// Time of the last toggle, used to ignore the use action for 0.1 s afterwards.
        /// </summary>
        private float lastInputTime;
        private bool isWriting;

        #endregion

        #region Properties

        public override bool IsUsable => true;

        #endregion

        #region Overrides

        protected override void OnValidate()
        {
            base.OnValidate();
            if (_inputFieldPages.Length != writtenPages.Length)
            {
                // Array.Resize keeps existing entries, cutting extras or padding new slots with
                // null.
                System.Array.Resize(ref writtenPages, _inputFieldPages.Length);
            }
        }

        public override void OnStartClient()
        {
            // Fills the fields before base.OnStartClient, so an on-start render draws the stored
            // pages. The no-notify setter and the later listener hookup keep this fill from
            // sending commands.
            for (int i = 0; i < writtenPages.Length && i < _inputFieldPages.Length; i++)
            {
                _inputFieldPages[i].SetTextWithoutNotify(writtenPages[i]);
            }

            base.OnStartClient();

            for (int i = 0; i < _inputFieldPages.Length; i++)
            {
                // A per-iteration copy, so each lambda captures its own page index rather than the
                // shared loop variable.
                int index = i;
                _inputFieldPages[i].onValueChanged.AddListener((string newString) => OnInputFieldStringChanged(index, newString)); // Auto string update
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (isWriting)
            {
                OnClose();
            }
        }

        #endregion

        #region Methods

        public void OnInputFieldStringChanged(int pageIndex, string newString)
        {
            // Rejects indices outside writtenPages before anything is sent to the server.
            if (pageIndex < 0 || pageIndex >= writtenPages.Length)
            {
                Debug.LogWarning($"OnInputFieldStringChanged index out of bounds {pageIndex}");
                return;
            }

            CmdUpdateWrittenString(pageIndex, newString);
        }

        public void OnClose()
        {
            // Only the local player holding the book owns the writing UI.
            if (InteractorIdentity == null || !InteractorIdentity.isLocalPlayer) return;

            SetWritingEnabled(false);
        }

        #endregion

        #region Interface

        public RectTransform ContentsRoot() => _contentsRoot;

        public string[] GetWrittenPages() => writtenPages;

        #endregion

        #region Overrides

        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);

            if (isWriting)
            {
                SetWritingEnabled(false);
            }
        }

        protected override void Update()
        {
            base.Update();
        }

        protected override void ClUseProp(bool useInput)
        {
            base.ClUseProp(useInput);

            if (InteractorIdentity == null || !InteractorIdentity.isLocalPlayer) return;

            if (useInput)
            {
                // Each use press flips writing mode on or off.
                SetWritingEnabled(!isWriting);
                lastInputTime = Time.time;
            }
        }

        private void OnUseActionPerformed(InputAction.CallbackContext context)
        {
            // Without this window, the press that just opened writing through ClUseProp could also
            // close it.
            if (Time.time < lastInputTime + 0.1f) return;

            // Only a press, a value above zero, closes writing; releases are ignored.
            bool firebuttonPressed = context.ReadValue<float>() > 0f;

            if (!firebuttonPressed)
            {
                return;
            }

            SetWritingEnabled(false);
        }

        #endregion

        #region Commands

        [Command(requiresAuthority = false)]
        private void CmdUpdateWrittenString(int pageIndex, string newString)
        {
            if (pageIndex >= writtenPages.Length)
            {
                Debug.LogWarning($"CmdUpdateWrittenString index out of bounds {pageIndex}");
                return;
            }

            writtenPages[pageIndex] = newString;
            // SetDirty queues serialization, so clients receive the new pages in OnDeserialize.
            SetDirty();

            // In host mode the server is also a client, so it refreshes its fields and texture
            // directly.
            if (isClient)
            {
                OnWrittenPagesChanged();
            }
        }
        #endregion

        #region Client

        private void SetWritingEnabled(bool isEnabled)
        {
            isWriting = isEnabled;

            UIManager.Instance.uiGame.uiWriteBook.SetWriteBookOpened(isWriting, this);

            if (isEnabled)
            {
                InputManager.Instance.AddToInputFocusStack(this);
                InputManager.Instance.IsInputLocked = true;
                // Removing before adding leaves a single subscription even if writing is enabled
                // twice.
                InputManager.Instance.UseAction.performed -= OnUseActionPerformed;
                InputManager.Instance.UseAction.performed += OnUseActionPerformed;
            }
            else
            {
                InputManager.Instance.RemoveFromInputFocusStack(this);
                InputManager.Instance.IsInputLocked = false;
                InputManager.Instance.UseAction.performed -= OnUseActionPerformed;
            }
        }

        #endregion

        #region Mirror

        private void OnWrittenPagesChanged()
        {
            for (int i = 0; i < writtenPages.Length; i++)
            {
                // Skips fields already showing the text, such as the one the local writer just
                // typed into, and pages beyond the field count.
                if (i < _inputFieldPages.Length && _inputFieldPages[i].text != writtenPages[i])
                {
                    _inputFieldPages[i].SetTextWithoutNotify(writtenPages[i]);
                }
            }
            if (isClient)
            {
                RenderToTexture();
            }
        }

        public override void OnSerialize(NetworkWriter writer, bool initialState)
        {
            base.OnSerialize(writer, initialState);
            // Wire format: page count, then each page, with null written as an empty string.
            // OnDeserialize reads the same order after the base data.
            writer.WriteInt(writtenPages.Length);
            for (int i = 0; i < writtenPages.Length; i++)
            {
                writer.WriteString(writtenPages[i] ?? string.Empty);
            }
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            base.OnDeserialize(reader, initialState);
            int count = reader.ReadInt();
            if (writtenPages.Length != count)
            {
                // Adopts the server's page count; pages with no matching input field are stored
                // but not shown.
                System.Array.Resize(ref writtenPages, count);
            }

            for (int i = 0; i < count; i++)
            {
                string newPage = reader.ReadString();
                if (writtenPages[i] != newPage)
                {
                    writtenPages[i] = newPage;
                }
            }

            // Runs after every deserialization, initial or delta, and so re-renders the texture
            // each time.
            OnWrittenPagesChanged();
        }

        #endregion
    }
}
