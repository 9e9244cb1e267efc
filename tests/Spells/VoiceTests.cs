using System.Reflection;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;
using ZALVIFEN;

// The microphone's words recognised into spell words and voice commands, the voice that moves the face
// and shows the speaking icon, and the voice chat's speakers placed on the speaking player's pawn.
[Collection("UnityPlayerLoop")]
public class VoiceTests
{
    [Fact]
    public void Speaking_a_spells_words_with_a_wand_in_hand_casts_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Assert.True(Service.Get(out VoiceManager voice));
        Assert.True(voice.TryGetVoiceCommand("SPELL_BAS_PUSH", out string[] words));
        Assert.Equal(new[] { "PUSH" }, words);
        Assert.Contains("PUSH", voice.Vosk.KeyPhrases);

        // Without a wand in hand nothing is cast, even though "push" is among the words heard.
        world.Do("say hello push");
        world.Frames(3);
        Assert.Empty(Wands.All<ProjectilePush>());

        Wands.Take(world);
        // With the wand taken, words that hold no spell word still cast nothing.
        world.Do("say hello there");
        world.Frames(3);
        Assert.Empty(Wands.All<ProjectilePush>());

        // The spell word may sit among other words. Exactly one push is cast, and its word shows
        // in the spell voice text.
        world.Do("say please push it");
        world.Frames(3);
        Assert.Single(Wands.All<ProjectilePush>());
        Assert.Equal("PUSH", UIManager.Instance.uiGame.uiSpellVoiceText.text);
    }

    [Fact]
    public void Saying_good_boy_plays_the_emote()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Only the whole phrase plays the emote. A near phrase leaves the pawn in its jump move
        // state.
        world.Do("say good dog");
        world.Frames(2);
        Assert.IsType<ControllerStateMoveJump>(world.Pawn.ControllerStateMachine.CurrentState);

        world.Do("say good boy");
        world.Frames(2);
        Assert.IsType<ControllerStateEmote>(world.Pawn.ControllerStateMachine.CurrentState);
    }

    // The words sound in the microphone for as long as they take to say (here about 40 frames).
    [Fact]
    public void While_the_words_sound_the_jaw_opens_and_the_speaking_icon_shows_then_both_fall_back()
    {
        using GameWorld world = GameWorld.StartInHub();
        Animator face = world.Pawn.GetComponentInChildren<Animator>();
        GameObject icon = world.Pawn.transform.Find("voiceIndicator").gameObject;
        Assert.False(icon.activeSelf);

        world.Do("say hello there");
        // The jaw has to open within 38 frames, while the words are still sounding.
        world.RunUntil(() => face.GetFloat("Face_JawOpen") > 0.3f, 38);
        Assert.True(icon.activeSelf);
        // Both the jaw and the icon must be back within 20 more frames after the words end.
        world.RunUntil(() => face.GetFloat("Face_JawOpen") < 0.05f && !icon.activeSelf, 20);
    }

    // Photon makes a speaker when a player's voice arrives: it sits on that player's pawn, so the voice is
    // heard from where the pawn stands; one that arrives before its pawn is known waits at the origin.
    [Fact]
    public void A_players_voice_comes_from_their_pawn()
    {
        using GameWorld world = GameWorld.StartInHub();
        Assert.True(Service.Get(out VoiceManager voice));
        // The pawn has to be known under an actor id first. Otherwise its speaker would be left
        // waiting at the origin.
        world.RunUntil(() => GameManager.Instance.playersByActorId.ContainsValue(world.Pawn), 200);
        // The handler is not public, so the test calls it through reflection the way Photon would.
        MethodInfo voiceArrives = typeof(VoiceManager).GetMethod("InstantiateSpeakerForRemoteVoice", BindingFlags.Instance | BindingFlags.NonPublic);

        int actor = Assert.Single(GameManager.Instance.playersByActorId.Keys);
        var speaker = (SpeakerCustom)voiceArrives.Invoke(voice, new object[] { actor, (byte)1, null });
        Assert.Same(speaker, world.Pawn.Voice.Speaker);
        Assert.Same(world.Pawn.transform, speaker.transform.parent);
        Assert.Equal(1f, world.Pawn.Voice.AudioSource.spatialBlend);
        Assert.Equal(world.Pawn.Voice.StartingVolume, world.Pawn.Voice.AudioSource.volume);
        world.Pawn.Voice.SetVolume(0.2f);
        // Compared to three decimal places, since the volume is a float.
        Assert.Equal(0.2f, world.Pawn.Voice.AudioSource.volume, 3);

        // Actor 7 belongs to no known pawn yet, so its speaker gets no parent.
        var early = (SpeakerCustom)voiceArrives.Invoke(voice, new object[] { 7, (byte)1, null });
        Assert.Null(early.transform.parent);
        // Once the pawn's actor id changes to 7, the pawn takes up the waiting speaker.
        world.Pawn.Voice.OnPhotonActorIdChanged(actor, 7);
        Assert.Same(early, world.Pawn.Voice.Speaker);
        Assert.Same(world.Pawn.transform, early.transform.parent);
        // The replaced speaker counts as null to Unity only after the frame in which it is
        // destroyed.
        world.Frames(1);
        Assert.True(speaker == null);
    }
}
