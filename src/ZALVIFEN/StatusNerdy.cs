/*
 * Defines an asset and the status it builds, which alters a pawn's voice. While active, clients
 * apply the asset's pitch and wobble values to the pawn's voice every frame.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenuAttribute(fileName = "StatusNerdy", menuName = "ZALVIFEN/Status/StatusNerdy")]
    public class StatusNerdySO : StatusSO
    {
        public override Status NewInstance(Pawn pawn)
        {
            return new StatusNerdy(this, pawn);
        }

        [Space(10)]
        public float VoicePitchMagnitude = 1;
        public float VoiceWobbleMagnitude = 1;
    }

    public class StatusNerdy : Status
    {
        readonly PawnVoice _voice;
        readonly StatusNerdySO _statusSO;

        public StatusNerdy(StatusNerdySO statusSO, Pawn pawn) : base(statusSO, pawn)
        {
            _pawn = pawn;
            // The voice is captured once, at construction. A later change to the pawn's Voice is
            // not picked up.
            _voice = _pawn.Voice;

            _statusSO = statusSO;
        }

        public override void OnUpdate()
        {
            base.OnUpdate();
            if (_pawn.isClient)
            {
                _voice.SetPitchEffect(_statusSO.VoicePitchMagnitude);
                _voice.SetWobbleEffect(_statusSO.VoiceWobbleMagnitude);
            }
        }
    }
}
