using System;
using System.Linq;
using System.Reflection;
using FMODUnity;
using MagicaCloth2;
using Mirror;
using TMPro;
using UnityEngine;

namespace Host
{
    // Dying and coming back: the spectate panel's caption, and the hub's revive chant, a circle where the living
    // chant its words over the dead to raise them.
    public static class Death
    {
        public static readonly Vector3 ChantPosition = new Vector3(-5f, 0f, -28f);

        // The voice commands of the chant's words, in order: the revive chant's (their words are in the voice
        // language tables).
        public static readonly string[] ChantWords = { "SPELL_ARC_REVIVE_CHANT_1", "SPELL_ARC_REVIVE_CHANT_2", "SPELL_ARC_REVIVE_CHANT_3" };

        public static void Ui(Component uiGame)
        {
            Type type = Build.ScriptType("UISpectate");
            Component spectate = uiGame != null && type != null ? uiGame.GetComponentInChildren(type, true) : null;
            Build.Set(spectate, "spectatingLocalisationKey", "UI_SPECTATING");
        }

        public static void Hub(GameObject hub)
        {
            GameObject circle = Build.Object("ReviveChant", hub, ChantPosition);
            Build.Add<NetworkIdentity>(circle);
            Component chant = Build.Script(circle, "ReviveChant");
            Build.Set(chant, "_physicsQueryMask", (LayerMask)~0);
            Build.Set(chant, "_physicsQueryRate", 5);
            Build.Set(chant, "_wordScore", 1f / ChantWords.Length + 0.01f);
            Build.Set(chant, "_requiredScore", 1f);
            Build.Set(chant, "_wordDuration", 2f);
            Build.SetList(chant, "_commandKeys", ChantWords);
            Build.Set(chant, "_wordDurationCurve", AnimationCurve.Linear(0f, 1f, 1f, 0.75f));
            foreach (string curve in new[] { "_scaleInCurve", "_scaleOutCurve", "_successPopCurve" })
            {
                Build.Set(chant, curve, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            }

            GameObject prompts = Build.Object("Prompts", circle, new Vector3(0f, 2.5f, 0f));
            Build.Set(chant, "_promptText", Build.Add<TextMeshPro>(Build.Object("Prompt", prompts)));
            foreach (string sequence in new[] { "_activateSequenceParent", "_chantStartSequenceParent", "_chantActiveSequenceParent", "_chantCompleteSequenceParent", "_chantStopSequenceParent", "_deactivateSequenceParent" })
            {
                Build.Set(chant, sequence, Build.Object(sequence.Trim('_'), circle));
            }

            Build.Set(Effect(chant, "_windZoneEffect"), "WindZone", Build.Add<MagicaWindZone>(Build.Object("Wind", circle)));
            Build.Set(Effect(chant, "_musicEffect"), "Event", EventReference.Find("event:/Music/ReviveChant"));
            Build.Set(Effect(chant, "_musicEffect"), "ParameterName", "Progress");
            Build.Set(Effect(chant, "_wordAudioEffect"), "WordEvents", ChantWords.Select(w => EventReference.Find("event:/Voice/ReviveChant/" + w)).ToArray());
        }

        // One of the chant's effect settings (a serialized class the loader has filled).
        private static object Effect(Component chant, string field)
        {
            return chant.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(chant);
        }
    }
}
