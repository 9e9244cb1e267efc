// Stand-in for Vosk's recognition result (RecognitionResult, RecognizedPhrase, vosk-unity-asr).
public class RecognitionResult
{
    public RecognizedPhrase[] Phrases;

    public RecognitionResult(RecognizedPhrase[] phrases)
    {
        Phrases = phrases ?? new RecognizedPhrase[0];
    }
}

public class RecognizedPhrase
{
    public string Text = "";

    public RecognizedPhrase(string text)
    {
        Text = text ?? "";
    }
}
