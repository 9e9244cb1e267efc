// Stand-in for the Vosk speech-to-text component (VoskSpeechToText, vosk-unity-asr).
// No model can be loaded here: the words that the host types are reported as recognised speech (see Say).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class VoskSpeechToText : MonoBehaviour
{
    private static readonly List<VoskSpeechToText> _listening = new List<VoskSpeechToText>();

    public string ModelPath;
    public List<string> KeyPhrases = new List<string>();

    private bool _started;
    private bool _recording;

    public event Action<RecognitionResult> OnTranscriptionResult;
    public event Action<string> OnTranscriptionPartial;
    public event Action<string> OnTranscriptionWord;

    public void StartVosk(List<string> keyPhrases, string modelPath)
    {
        KeyPhrases = keyPhrases != null ? new List<string>(keyPhrases) : new List<string>();
        ModelPath = modelPath;
        _started = true;
    }

    public void StartRecording()
    {
        _recording = true;
    }

    public void StopRecording()
    {
        _recording = false;
    }

    private void OnEnable()
    {
        if (!_listening.Contains(this))
        {
            _listening.Add(this);
        }
    }

    private void OnDisable()
    {
        _listening.Remove(this);
    }

    private void OnDestroy()
    {
        _listening.Remove(this);
    }

    // Stand-in only: the host's microphone. Delivers the typed words as one utterance to every
    // enabled recogniser that has been started and is recording: each word, the growing partial
    // text, then the final result. Words outside the recogniser's grammar come out as "[unk]",
    // as Vosk reports them. Returns how many recognisers heard it.
    public static int Say(string words)
    {
        int heard = 0;
        foreach (VoskSpeechToText recogniser in _listening.ToArray())
        {
            if (recogniser == null || !recogniser._started || !recogniser._recording || !recogniser.isActiveAndEnabled)
            {
                continue;
            }

            recogniser.Recognise(words ?? string.Empty);
            heard++;
        }

        return heard;
    }

    private void Recognise(string words)
    {
        HashSet<string> grammar = new HashSet<string>(
            KeyPhrases.Where(p => p != null).SelectMany(p => SplitWords(p)),
            StringComparer.OrdinalIgnoreCase);

        List<string> recognised = new List<string>();
        foreach (string word in SplitWords(words))
        {
            string heardWord = grammar.Count == 0 || grammar.Contains(word) ? word : "[unk]";
            recognised.Add(heardWord);
            OnTranscriptionWord?.Invoke(heardWord);
            OnTranscriptionPartial?.Invoke(string.Join(" ", recognised));
        }

        string text = string.Join(" ", recognised);
        OnTranscriptionResult?.Invoke(new RecognitionResult(new[] { new RecognizedPhrase(text) }));
    }

    private static IEnumerable<string> SplitWords(string text)
    {
        return text
            .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(c => char.IsLetterOrDigit(c) || c == '\'').ToArray()))
            .Where(w => w.Length > 0)
            .Select(w => w.ToLowerInvariant());
    }
}
