/*
 * Turns the local player's recognised speech, or a voice message sent from chat, into a "good boy"
 * emote. OnVoiceResult looks up the configured command's parts in VoiceManager and acts only while
 * the pawn is in the move/jump state. The parts must appear in the text in order. The server then
 * checks that the pawn can act, and an RPC plays the emote on every client while the local
 * player's UI shows the command text in green.
 */
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    [RequireComponent(typeof(Pawn))]
    public class PawnVoiceCommands : NetworkBehaviour
    {
        [SerializeField]
        private string goodBoyAnimState = "GoodBoy";

        [SerializeField]
        private string voiceCommandKeyGoodBoy;
        [SerializeField]
        private ControllerStateEmote emoteState;

        private Pawn _pawn;
        private int _goodBoyAnimHash;

        private void Awake()
        {
            _pawn = GetComponent<Pawn>();
            _goodBoyAnimHash = Animator.StringToHash(goodBoyAnimState);
        }

        private void Start()
        {
            if (_pawn.isLocalPlayer && (_pawn.Voice != null))
            {
                _pawn.Voice.OnVoiceResult += OnVoiceResult;

                if (UIManager.Instance?.uiChat != null)
                {
                    // Removing before adding keeps the handler from being attached twice.
                    UIManager.Instance.uiChat.OnMessageSendVoice -= OnVoiceResult;
                    UIManager.Instance.uiChat.OnMessageSendVoice += OnVoiceResult;
                }
            }
        }

        private void OnVoiceResult(string command)
        {
            if (!Service.Get<VoiceManager>(out VoiceManager voiceManager)) return;
            if (!voiceManager.TryGetVoiceCommand(voiceCommandKeyGoodBoy, out string[] commandParts)) return;

            if (_pawn.ControllerStateMachine.CurrentState is not ControllerStateMoveJump) return;

            // Parts are matched as ordered substrings. With parts "GOOD" and "BOY", "GOOD BOY"
            // finds GOOD at 0 and sets lastIndex to 3, then finds BOY at 5. "BOY GOOD" fails, and
            // "GOODBOY" also matches. The comparison is case-sensitive.
            int lastIndex = -1;
            bool foundAll = true;
            foreach (var part in commandParts)
            {
                int index = command.IndexOf(part, lastIndex + 1, System.StringComparison.Ordinal);
                if (index == -1)
                {
                    foundAll = false;
                    break;
                }
                lastIndex = index + part.Length - 1;
            }
            if (foundAll) CmdGoodBoy();
        }

        /// <summary>
        /// Any client may call this; the server rejects it if the pawn is dead, extracted,
        /// polymorphed or input-locked.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdGoodBoy()
        {
            if (_pawn.IsDead || _pawn.IsExtracted || _pawn.IsPolymorphed || _pawn.InputLock > 0) return;
            RpcGoodBoy();
        }

        [ClientRpc]
        private void RpcGoodBoy()
        {
            if (_pawn.isLocalPlayer && Service.Get<UIManager>(out UIManager uiManager) && Service.Get<VoiceManager>(out VoiceManager voiceManager) && voiceManager.TryGetVoiceCommand(voiceCommandKeyGoodBoy, out string[] commandParts))
            {
                uiManager.uiGame.uiSpellVoiceText.color = Color.green;
                uiManager.uiGame.uiSpellVoiceText.text = string.Join(" ", commandParts);
                uiManager.uiGame.uiSpellVoiceFader.FadeOut(true, 1f);
            }

            // The emote plays on every client, while only the local player gets the UI feedback.
            emoteState.PlayEmote(_goodBoyAnimHash);
        }
    }
}
