/*
 * Runs a networked voice puzzle. On the server it picks a random list of key phrases from the
 * voice manager's recognizer and a matching list of "false" flags, and syncs both to clients,
 * whose hooks redraw the text with each word coloured by its flag. When a pawn enters the trigger,
 * its voice results and chat voice messages go to a server command that marks matching phrases as
 * spoken. The first attempt starts a countdown, and if it runs out, all progress resets. When
 * every flag is true, the puzzle opens, clients show a preview effect, and after a delay the
 * server spawns the reward object and raises the completion event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;

#nullable disable
namespace ZALVIFEN;

[Serializable]
public class ParagraphPuzzlePiece
{
  public string word;
  public bool isCorrect;
  public DateTime time;
}

public class ParagraphVoicePuzzle : NetworkBehaviour, IPuzzle
{
  [SerializeField]
  private MeshRenderer meshRenderer;
  [SerializeField]
  private TextMeshPro puzzleText;
  [SerializeField]
  private Color openedColor;
  [SerializeField]
  private Color closedColor;
  [SerializeField]
  private Color nearbyColor;
  [SerializeField]
  private Color correctAnswerColor = Color.green;
  [SerializeField]
  private Color incorrectAnswerColor = Color.red;
  [SerializeField]
  private int paragraphMinLength;
  [SerializeField]
  private int paragraphMaxLength;
  [SerializeField]
  private float timeLimit;
  [Header("Completion Settings")]
  [OverrideInstanceField]
  [SerializeField]
  private float completionDelay = 5f;
  [OverrideInstanceField]
  [SerializeField]
  public Vector3 localSpawnPosition = Vector3.zero;
  /// <summary>
  /// Comma-separated phrases; entry i pairs with entry i of currentAnswers.
  /// </summary>
  [SyncVar(hook = "OnPuzzleParagraphChanged")]
  private string currentParagraphs = string.Empty;
  /// <summary>
  /// Comma-separated "true"/"false" flags, one per phrase in currentParagraphs.
  /// </summary>
  [SyncVar(hook = "OnPuzzleAnswersChanged")]
  private string currentAnswers = string.Empty;
  [OverrideInstanceField]
  [SerializeField]
  private GameObject objectToSpawn;
  [OverrideInstanceField]
  [SerializeField]
  private GameObject spawnVFX;
  /// <summary>
  /// Counted on each instance from its own trigger events and not synced; it only chooses the
  /// nearby colour.
  /// </summary>
  private int nearbyPlayers;
  [SyncVar(hook = "OnLockChanged")]
  public bool isOpen;
  /// <summary>
  /// Server-only countdown state, driven by Update and started in CmdTryWords.
  /// </summary>
  private bool timerStarted;
  private float timeRemaining;
  /// <summary>
  /// Stops the completion sequence from starting twice if more matching commands arrive before
  /// isOpen takes effect.
  /// </summary>
  private bool completionTriggered;
  private GameObject spawnedObject;
  private GameObject previewVFX;

  public event Action<IPuzzle> OnCompleted;

  public bool IsCompleted => this.isOpen;

  public string PuzzleType => "ParagraphVoice";

  private void Start()
  {
    // Black until a lock change or trigger event sets one of the state colours.
    this.meshRenderer.material.color = Color.black;
  }

  private void Update()
  {
    // The countdown runs only on the server, only after the first attempt and only while the
    // puzzle is unsolved.
    if (!this.isServer || !this.timerStarted || this.isOpen)
      return;
    this.timeRemaining -= Time.deltaTime;
    if ((double) this.timeRemaining > 0.0)
      return;
    // The string holds only flags and commas, so this turns every matched word back to false.
    // Assigning the syncvar sends the reset to clients, where the hook redraws all words in the
    // incorrect colour. The next attempt restarts the timer.
    this.currentAnswers = this.currentAnswers.Replace("true", "false");
    this.timerStarted = false;
  }

  private void OnDestroy()
  {
    // spawnedObject is only assigned on the server. Destroying it through NetworkServer also
    // removes it from clients.
    if ((UnityEngine.Object) this.spawnedObject != (UnityEngine.Object) null)
    {
      if (this.isServer)
        NetworkServer.Destroy(this.spawnedObject);
      else
        UnityEngine.Object.Destroy((UnityEngine.Object) this.spawnedObject);
    }
    if (!((UnityEngine.Object) this.previewVFX != (UnityEngine.Object) null))
      return;
    UnityEngine.Object.Destroy((UnityEngine.Object) this.previewVFX);
  }

  public override void OnStartServer()
  {
    VoiceManager instance;
    if (!Service.Get<VoiceManager>(out instance))
      Debug.LogError((object) "[ParagraphVoicePuzzle] VoiceManager instance is null");
    else
    {
      // The integer overload excludes the maximum, so min 3 and max 6 give 3, 4 or 5 phrases.
      int paragraphLength = UnityEngine.Random.Range(this.paragraphMinLength, this.paragraphMaxLength);
      string paragraph = "";
      string answers = "";
      for (int index = 0; index < paragraphLength; ++index)
      {
        // Phrases are drawn with replacement, so a phrase can appear more than once, and each
        // occurrence needs its own match.
        int i = UnityEngine.Random.Range(0, instance.Vosk.KeyPhrases.Count);
        // The last entry gets no trailing comma, so both strings split into exactly
        // paragraphLength entries, e.g. "a,b,c" and "false,false,false".
        if (index != paragraphLength - 1)
        {
          paragraph = paragraph + instance.Vosk.KeyPhrases[i] + ",";
          answers += "false,";
        }
        else
        {
          paragraph += instance.Vosk.KeyPhrases[i];
          answers += "false";
        }
      }
      this.currentParagraphs = paragraph;
      this.currentAnswers = answers;
      Debug.Log((object) ("[ParagraphVoicePuzzle] Paragraph puzzles: " + this.currentParagraphs));
      Debug.Log((object) ("[ParagraphVoicePuzzle] Paragraph answers: " + this.currentAnswers));
    }
  }

  private void OnPuzzleParagraphChanged(string oldParagraph, string newParagraph)
  {
    this.UpdateTextWithColors();
  }

  private void OnPuzzleAnswersChanged(string oldAnswers, string newAnswers)
  {
    this.UpdateTextWithColors();
  }

  private void OnLockChanged(bool oldLock, bool newLock) => this.CheckAndSetColor();

  /// <summary>
  /// requiresAuthority is false, so any client may call this, not just the object's owner.
  /// </summary>
  [Command(requiresAuthority = false)]
  public void CmdTryWords(string words)
  {
    if (this.isOpen)
      return;
    if (!this.timerStarted)
    {
      this.timerStarted = true;
      this.timeRemaining = this.timeLimit;
    }
    // Each space-separated token is compared with a whole phrase, ignoring case.
    string[] spokenWords = words.Split(" ", StringSplitOptions.None);
    string[] paragraphWords = this.currentParagraphs.Split(',', StringSplitOptions.None);
    string[] answers = this.currentAnswers.Split(',', StringSplitOptions.None);
    Debug.Log((object) ("[ParagraphVoicePuzzle] Words array: " + string.Join(", ", spokenWords)));
    // A token marks at most one slot, the first unmatched equal one. For example, paragraph
    // "red,blue,red" with speech "red red" marks slots 0 and then 2.
    foreach (string word in spokenWords)
    {
      for (int index = 0; index < paragraphWords.Length; ++index)
      {
        if (!(answers[index] == "true") && word.Equals(paragraphWords[index], StringComparison.OrdinalIgnoreCase))
        {
          answers[index] = "true";
          break;
        }
      }
    }
    this.currentAnswers = string.Join(",", answers);
    Debug.Log((object) ("[ParagraphVoicePuzzle] Answers: " + string.Join(", ", answers)));
    if (!((IEnumerable<string>) answers).All<string>((Func<string, bool>) (answer => answer == "true")) || this.completionTriggered)
      return;
    this.completionTriggered = true;
    // Setting isOpen syncs the opened colour to clients. It also stops the timer in Update and
    // rejects later commands.
    this.isOpen = true;
    Debug.Log((object) "[ParagraphVoicePuzzle] All answers are correct, starting completion sequence");
    if ((UnityEngine.Object) this.spawnVFX != (UnityEngine.Object) null)
      this.RpcSpawnPreviewVFX();
    this.StartCoroutine(this.CompletePuzzleWithDelay());
  }

  /// <summary>
  /// Runs on the server. The delay lets the preview effect play before the reward appears.
  /// </summary>
  private IEnumerator CompletePuzzleWithDelay()
  {
    yield return (object) new WaitForSeconds(this.completionDelay);
    if ((UnityEngine.Object) this.previewVFX != (UnityEngine.Object) null)
      this.RpcDestroyPreviewVFX();
    if ((UnityEngine.Object) this.objectToSpawn != (UnityEngine.Object) null)
    {
      // The local offset is turned into a world position, so the spawn point moves and rotates
      // with the puzzle.
      this.spawnedObject = GameManager.SpawnNetworkPrefab(this.objectToSpawn.GetComponent<NetworkIdentity>(), this.transform.TransformPoint(this.localSpawnPosition), Quaternion.identity, true);
      Debug.LogFormat("[ParagraphVoicePuzzle] Spawned object at position: {0}", (object) this.localSpawnPosition);
    }
    // The delegate is copied to a local before the null check and the call.
    Action<IPuzzle> onCompleted = this.OnCompleted;
    if (onCompleted != null)
      onCompleted((IPuzzle) this);
    Debug.Log((object) "[ParagraphVoicePuzzle] Puzzle completion event invoked");
  }

  [ClientRpc]
  private void RpcSpawnPreviewVFX()
  {
    if (!((UnityEngine.Object) this.spawnVFX != (UnityEngine.Object) null))
      return;
    // Each client instantiates the effect locally rather than spawning it over the network, so
    // each client also destroys its own copy.
    this.previewVFX = UnityEngine.Object.Instantiate<GameObject>(this.spawnVFX, this.transform.TransformPoint(this.localSpawnPosition), Quaternion.identity);
  }

  [ClientRpc]
  private void RpcDestroyPreviewVFX()
  {
    if (!((UnityEngine.Object) this.previewVFX != (UnityEngine.Object) null))
      return;
    UnityEngine.Object.Destroy((UnityEngine.Object) this.previewVFX);
    this.previewVFX = (GameObject) null;
  }

  private void OnTriggerEnter(Collider other)
  {
    GameObject gameObject = other.gameObject;
    Pawn component;
    if (!((UnityEngine.Object) gameObject != (UnityEngine.Object) null) || !gameObject.TryGetComponent<Pawn>(out component))
      return;
    // Removing the handler before adding it keeps a pawn that re-enters from being subscribed
    // twice.
    component.Voice.OnVoiceResult -= new Action<string>(this.OnVoiceCommand);
    component.Voice.OnVoiceResult += new Action<string>(this.OnVoiceCommand);
    if ((UnityEngine.Object) UIManager.Instance?.uiChat != (UnityEngine.Object) null)
    {
      UIManager.Instance.uiChat.OnMessageSendVoice -= new Action<string>(this.OnVoiceCommand);
      UIManager.Instance.uiChat.OnMessageSendVoice += new Action<string>(this.OnVoiceCommand);
    }
    ++this.nearbyPlayers;
    this.CheckAndSetColor();
  }

  private void OnTriggerExit(Collider other)
  {
    GameObject gameObject = other.gameObject;
    Pawn component;
    if (!((UnityEngine.Object) gameObject != (UnityEngine.Object) null) || !gameObject.TryGetComponent<Pawn>(out component))
      return;
    component.Voice.OnVoiceResult -= new Action<string>(this.OnVoiceCommand);
    // The chat handler is shared by all nearby pawns, so it is removed only when the last one
    // leaves. The check runs before the decrement, so a count of 1 means this pawn is the last.
    if (this.nearbyPlayers <= 1 && (UnityEngine.Object) UIManager.Instance?.uiChat != (UnityEngine.Object) null)
      UIManager.Instance.uiChat.OnMessageSendVoice -= new Action<string>(this.OnVoiceCommand);
    --this.nearbyPlayers;
    this.CheckAndSetColor();
  }

  /// <summary>
  /// Opened takes precedence over nearby, and nearby over closed.
  /// </summary>
  private void CheckAndSetColor()
  {
    if (this.isOpen)
    {
      this.meshRenderer.material.color = this.openedColor;
    }
    else
    {
      if (this.nearbyPlayers > 0)
      {
        this.meshRenderer.material.color = this.nearbyColor;
        return;
      }
      this.meshRenderer.material.color = this.closedColor;
    }
  }

  /// <summary>
  /// Every recognized phrase or chat voice message is sent as an attempt to the server.
  /// </summary>
  private void OnVoiceCommand(string command) => this.CmdTryWords(command);

  private void UpdateTextWithColors()
  {
    if (string.IsNullOrEmpty(this.currentParagraphs) || string.IsNullOrEmpty(this.currentAnswers))
      return;
    string[] paragraphWords = this.currentParagraphs.Split(',', StringSplitOptions.None);
    string[] answers = this.currentAnswers.Split(',', StringSplitOptions.None);
    // A redraw is skipped when the counts differ, for example after one syncvar has updated and
    // the other has not.
    if (paragraphWords.Length != answers.Length)
      return;
    string text = "";
    for (int index = 0; index < paragraphWords.Length; ++index)
    {
      if (index < answers.Length)
      {
        // bool.Parse reads each flag, and the result is written as a TextMeshPro rich-text colour
        // tag around the word.
        string colorHex = ColorUtility.ToHtmlStringRGB(bool.Parse(answers[index]) ? this.correctAnswerColor : this.incorrectAnswerColor);
        text = text + $"<color=#{colorHex}>" + paragraphWords[index] + "</color> ";
      }
    }
    // Removes the space left after the last word.
    this.puzzleText.text = text.TrimEnd();
  }
}
