using FMODUnity;
using Mirror;
using UnityEngine;

namespace Host
{
    // A round and a quota, as the game scene holds them: the round's length on the game manager, its timer
    // and alert meter colours and the round-end summary's animations; the spectate manager that extracted and
    // dead players watch through; the astral plane the last round of a quota (or the hub's astral circle, once
    // the quota is met) takes everyone to, for the reward or the game over.
    public static class Rounds
    {
        public const int RoundSeconds = 600;
        public static readonly Vector3 AstralCirclePosition = new Vector3(24f, 0f, -20f);

        public static void Create(Component preAwake, Component gameManager)
        {
            Build.Set(gameManager, "baseRoundDuration", RoundSeconds);
            RoundUi();

            GameObject spectate = Build.Object("SpectateManager");
            Build.Add<NetworkIdentity>(spectate);
            Build.Set(Build.Script(spectate, "SpectateManager"), "spectatorSnapshotEvent", EventReference.Find("snapshot:/Spectator"));

            Rooms.Circle(Build.Object("AstralCircle", GameObject.Find("Hub"), AstralCirclePosition), "TeleportAstralCircle");
        }

        // The round's timer turns yellow then red as time runs out; the alert meter takes a colour per level; the
        // summary at the round's end plays its three animations, titles its scores and spells the nights left.
        private static void RoundUi()
        {
            Component timer = Dungeon.Find("UIGameTimer");
            Build.Append(timer, "timerStatus", ("threshold", 60f), ("color", Color.red));
            Build.Append(timer, "timerStatus", ("threshold", 180f), ("color", Color.yellow));
            Build.Append(timer, "timerStatus", ("threshold", RoundSeconds + 1f), ("color", Color.white));
            Component alert = Dungeon.Find("UIAlertLevel");
            foreach (Color color in new[] { Color.white, Color.yellow, new Color(1f, 0.5f, 0f), Color.red })
            {
                Build.Append(alert, "levels", ("color", color));
            }

            Component roundEnd = Dungeon.Find("UIGameRoundEnd");
            foreach (string clip in new[] { "summaryStartClip", "summaryEndClip", "nightReminderClip" })
            {
                Build.Set(roundEnd, clip, new AnimationClip { name = clip, length = 1.5f });
            }
            Build.SetList(roundEnd, "numericWordsLocalisationKeys", "NUMBER_0", "NUMBER_1", "NUMBER_2", "NUMBER_3", "NUMBER_4", "NUMBER_5");
            foreach ((string field, string key) in new[] { ("noStats", "UI_ROUND_END_NO_STATS"), ("scoreGained", "UI_ROUND_END_SCORE_GAINED"),
                ("deadPlayersSingular", "UI_ROUND_END_DEAD_PLAYER"), ("deadPlayersPlural", "UI_ROUND_END_DEAD_PLAYERS"), ("finalScore", "UI_ROUND_END_FINAL_SCORE"),
                ("totalScore", "UI_ROUND_END_TOTAL_SCORE"), ("nightsLeftPlural", "UI_ROUND_END_NIGHTS_LEFT"), ("nightsLeftFinal", "UI_ROUND_END_NIGHTS_LEFT_FINAL"),
                ("nightsLeftOver", "UI_ROUND_END_NIGHTS_LEFT_OVER"), ("nightsLeftPluralSub", "UI_ROUND_END_NIGHTS_LEFT_SUB"),
                ("nightsLeftFinalSub", "UI_ROUND_END_NIGHTS_LEFT_FINAL_SUB"), ("nightsLeftOverSub", "UI_ROUND_END_NIGHTS_LEFT_OVER_SUB") })
            {
                Build.Set(roundEnd, field + "LocalisationKey", key);
            }
            Build.Set(Dungeon.Find("UIGameOver"), "nightNumberLocalisationKey", "UI_NIGHT_NUMBER");

            // Each panel starts hidden; its continue button has its own name and sits in the panel's canvas group, inside its
            // fader: out of sight and of the pointer's reach while the panel is closed.
            foreach ((string panel, string button) in new[] { ("UIGameRoundEnd", "RoundEndContinue"), ("UIGameOver", "GameOverContinue"), ("UIGameWin", "QuotaContinue") })
            {
                Transform root = Dungeon.Find(panel).transform;
                Transform fader = root.Find("uiFader");
                fader.gameObject.SetActive(false);
                Transform group = root.Find("canvasGroup");
                group?.SetParent(fader, false);
                root.Find("continueButton").name = button;
                root.Find(button).SetParent(group ?? fader, false);
            }
        }
    }
}
