using FMODUnity;
using Photon.Voice.Unity;
using POpusCodec.Enums;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    // The first scene: the managers that live for the whole run, and FsmBootstrap with its YapFsm asset,
    // which loads the menu and game scenes by name. FsmBootstrap comes last so the managers are awake
    // when the machine enters its first state.
    public static class BootstrapScene
    {
        public const int MaxPlayers = 4;

        public static void Create()
        {
            Build.Add<EventSystem>(Build.Object("EventSystem"));

            GameObject services = Build.Object("Services");
            Component audio = Build.Script(services, "AudioManager");
            Build.Set(audio, "menuAmbienceEvent", EventReference.Find("event:/Ambience/Menu"));
            Build.Set(audio, "lobbyAmbienceEvent", EventReference.Find("event:/Ambience/Lobby"));
            Build.Set(audio, "castleAmbienceEvent", EventReference.Find("event:/Ambience/Castle"));
            Build.Set(audio, "menuMusicEvent", EventReference.Find("event:/Music/Menu"));
            Build.Set(audio, "lobbyMusicEvent", EventReference.Find("event:/Music/Lobby"));
            Build.Set(audio, "astralPlaneMusicEvent", EventReference.Find("event:/Music/AstralPlane"));
            Build.SetList(audio, "randomGameMusic", EventReference.Find("event:/Music/Dungeon"));
            Component save = Build.Script(services, "SaveManager");
            Component localisation = Build.Script(services, "LocalisationManager");
            Component voice = Voice(services);
            Component installer = Build.Script(services, "SceneServiceInstaller");
            Build.SetList(installer, "_services", audio, save, localisation, voice);

            GameObject bootstrap = Build.Object("FsmBootstrap");
            Component fsmBootstrap = Build.Script(bootstrap, "FsmBootstrap");
            ScriptableObject fsm = Build.Asset("YapFsm");
            Build.Set(fsm, "_bootstrapScene", GamePlayer.BootstrapSceneName);
            Build.Set(fsm, "_menuScene", GamePlayer.MenuSceneName);
            Build.Set(fsm, "_gameScene", GamePlayer.GameSceneName);
            Build.Set(fsm, "_maxPlayers", MaxPlayers);
            Build.Set(fsmBootstrap, "_fsm", fsm);
        }

        // A remote player's voice: the speaker the voice connection makes for each voice it receives, heard in 3D
        // from where it is (proximity chat).
        private static GameObject SpeakerPrefab()
        {
            GameObject prefab = Build.Prefab("Speaker");
            Build.Script(prefab, "SpeakerCustom");
            Build.Add<AudioSource>(prefab).spatialBlend = 1f;
            return prefab;
        }

        // The voice chat connection with its microphone recorder and the speech recogniser it feeds, and the
        // analysis of the microphone's voice that the pawn reads (the recorder's frames at the 16 kHz it assumes).
        private static Component Voice(GameObject services)
        {
            GameObject go = Build.Object("Voice", services);
            Recorder recorder = Build.Add<Recorder>(go);
            Build.Set(recorder, "samplingRate", SamplingRate.Sampling16000);
            VoskSpeechToText vosk = Build.Add<VoskSpeechToText>(go);
            Component processor = Build.Script(go, "BaseVoiceProcessor");
            Build.Set(Build.Script(go, "VoiceDSP"), "_processor", processor);

            ScriptableObject english = Build.Asset("VoskLocalisation", "English");
            Component voice = Build.Script(go, "VoiceManager");
            Build.Set(voice, "primaryRecorder", recorder);
            Build.Set(voice, "speakerPrefab", SpeakerPrefab());
            Build.Set(voice, "_voskSpeechToText", vosk);
            Build.Set(voice, "_defaultVoskLocalisation", english);
            Build.SetList(voice, "_voskLocalisations", english);
            return voice;
        }
    }
}
