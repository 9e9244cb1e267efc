/*
 * Keeps a capped list of chat lines and renders them into one text. Lines older than the show
 * duration are hidden unless the input line is open. Submit and cancel callbacks from the input
 * manager drive opening, sending and closing. The subscription is retried every Update, because
 * the input manager may not exist yet when the component is enabled. Incoming lines arrive through
 * UpdateChat, while Send trims and caps a typed line, forwards it to the game manager and can
 * raise the voice event. The log is redrawn on open, on close, on each new line and when
 * _nextExpiry passes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZALVIFEN
{
    // The text chat: a log of recent messages, and an input line opened with submit that sends to everyone.
    // With voice events on, a sent message also counts as spoken words (for spells and voice puzzles).
    public class UIChat : MonoBehaviour
    {
        public enum ChatType
        {
            Player,
            System
        }

        private struct ChatMessage
        {
            public string Text;
            public float Time;
        }

        [Header("References")]
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private TMP_Text chatLogText;
        [SerializeField] private UIFader inputFader;

        [Header("Config")]
        [SerializeField] private int maxMessages = 12;
        [SerializeField] private float messageShowDuration = 10f;
        [SerializeField] private int maxMessageLength = 120;

        public bool sendVoiceEvents = true;

        /// <summary>
        /// Receives the sent text converted to upper case.
        /// </summary>
        public event Action<string> OnMessageSendVoice;

        public bool IsFocused { get; private set; }

        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// Prevents the same handlers from being added twice, since TrySubscribe runs every frame.
        /// </summary>
        private bool _isSubscribed;
        // When the oldest message still shown fades out of the log (it is rebuilt then, not every frame).
        private float _nextExpiry = float.MaxValue;

        private void OnEnable()
        {
            TrySubscribe();
        }

        private void OnDisable()
        {
            // Closing here also removes the chat from the input focus stack, so a disabled chat
            // does not keep input captured.
            Unsubscribe();
            if (IsFocused)
            {
                Close();
            }
        }

        private void Update()
        {
            // After the first success this returns at once, because the flag is set.
            TrySubscribe();
            if (Time.unscaledTime >= _nextExpiry)
            {
                RefreshLog();
            }
        }

        private void TrySubscribe()
        {
            if (_isSubscribed || InputManager.Instance == null)
            {
                return;
            }

            InputManager.Instance.SubmitAction.performed += OnSubmitInput;
            InputManager.Instance.CancelAction.performed += OnCancelInput;
            _isSubscribed = true;
        }

        private void Unsubscribe()
        {
            // If the input manager is already gone there is nothing to detach. The flag is still
            // reset, so a later enable subscribes again.
            if (!_isSubscribed || InputManager.Instance == null)
            {
                _isSubscribed = false;
                return;
            }

            InputManager.Instance.SubmitAction.performed -= OnSubmitInput;
            InputManager.Instance.CancelAction.performed -= OnCancelInput;
            _isSubscribed = false;
        }

        private void OnSubmitInput(InputAction.CallbackContext context)
        {
            // One submit action both sends and opens. While focused it sends the field text and
            // closes. Otherwise it opens only when the input manager has focus and a local pawn
            // exists.
            if (IsFocused)
            {
                Send(inputField != null ? inputField.text : string.Empty);
                Close();
            }
            else if (InputManager.Instance.HasFocus && Pawn.LocalInstance != null)
            {
                Open();
            }
        }

        private void OnCancelInput(InputAction.CallbackContext context)
        {
            if (IsFocused)
            {
                Close();
            }
        }

        private void Open()
        {
            IsFocused = true;
            if (inputField != null)
            {
                // Clears any old text without raising change callbacks.
                inputField.SetTextWithoutNotify(string.Empty);
                UIManager.Focus(inputField.gameObject);
            }

            if (inputFader != null)
            {
                inputFader.FadeIn();
            }

            // Pushing the chat onto the focus stack marks it as the holder of input while the
            // player types; Close pops it again.
            InputManager.Instance?.AddToInputFocusStack(this);
            // While focused, every stored line is shown regardless of its age.
            RefreshLog();
        }

        private void Close()
        {
            IsFocused = false;
            if (inputFader != null)
            {
                inputFader.FadeOut();
            }

            InputManager.Instance?.RemoveFromInputFocusStack(this);
            RefreshLog();
        }

        // Sends a typed message to every player; with voice events on, it is also heard as the local player's words.
        private void Send(string message)
        {
            // Blank or whitespace-only input sends nothing and raises no voice event.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            message = message.Trim();
            // With the default limit of 120, a 150-character trimmed line is cut to its first 120
            // characters.
            if (message.Length > maxMessageLength)
            {
                message = message.Substring(0, maxMessageLength);
            }

            // The network send needs both instances, but the voice event below is still raised
            // without them.
            if (GameManager.Instance != null && Pawn.LocalInstance != null)
            {
                GameManager.Instance.CmdSendMessage(ChatType.Player, Pawn.LocalInstance.PlayerNetId, message);
            }

            if (sendVoiceEvents)
            {
                OnMessageSendVoice?.Invoke(message.ToUpperInvariant());
            }
        }

        public void UpdateChat(ChatType chatType, string senderName, string message, string colorHex)
        {
            // System lines show the text unchanged. Player lines prefix the sender name in the
            // given colour, so colour "FF0000" gives "<color=#FF0000>Name</color>: text".
            string line = chatType == ChatType.System
                ? message
                : $"<color=#{colorHex}>{senderName}</color>: {message}";

            // The time is stored as unscaled time, so a line fades on schedule even when the time
            // scale changes.
            _messages.Add(new ChatMessage { Text = line, Time = Time.unscaledTime });
            while (_messages.Count > maxMessages)
            {
                _messages.RemoveAt(0);
            }

            RefreshLog();
        }

        private void RefreshLog()
        {
            if (chatLogText == null)
            {
                return;
            }

            // Reset so that only lines still visible set the next rebuild time. If no line is
            // visible, or the chat is focused, it stays at MaxValue and Update never rebuilds.
            _nextExpiry = float.MaxValue;
            StringBuilder builder = new StringBuilder();
            foreach (ChatMessage chatMessage in _messages)
            {
                // With a 10 second duration, a line added at t=5 is shown until t=15 and skipped
                // from then on while the chat is unfocused.
                if (!IsFocused && Time.unscaledTime - chatMessage.Time > messageShowDuration)
                {
                    continue;
                }
                if (!IsFocused)
                {
                    // The soonest expiry among the shown lines becomes the time at which Update
                    // rebuilds the log next.
                    _nextExpiry = Mathf.Min(_nextExpiry, chatMessage.Time + messageShowDuration);
                }

                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }
                builder.Append(chatMessage.Text);
            }

            string log = builder.ToString();
            // The text is assigned only when it changes, so an unchanged log does not rebuild the
            // text mesh.
            if (chatLogText.text != log)
            {
                chatLogText.text = log;
            }
        }
    }
}
