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
        public static readonly Vector3 AstralCirclePosition = new Vector3(6f, 0f, -6f);
        public static readonly Vector3 AstralPlanePosition = new Vector3(0f, 100f, 0f);

        public static void Create(Component preAwake, Component gameManager)
        {
            Build.Set(gameManager, "baseRoundDuration", RoundSeconds);
            RoundUi();

            GameObject spectate = Build.Object("SpectateManager");
            Build.Add<NetworkIdentity>(spectate);
            Build.Set(Build.Script(spectate, "SpectateManager"), "spectatorSnapshotEvent", EventReference.Find("snapshot:/Spectator"));

            Dungeon.AddManagers(preAwake, AstralPlane());
            Rooms.Circle(Build.Object("AstralCircle", GameObject.Find("Hub"), AstralCirclePosition), "TeleportAstralCircle");
        }

        // The round's timer turns yellow then red as time runs out; the alert meter takes a colour per level; the
        // summary at the round's end plays its three animations and spells the nights left.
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

            // Each panel's continue button has its own name.
            roundEnd.transform.Find("continueButton").name = "RoundEndContinue";
            Dungeon.Find("UIGameOver").transform.Find("continueButton").name = "GameOverContinue";
            Dungeon.Find("UIGameWin").transform.Find("continueButton").name = "QuotaContinue";
        }

        // The quota room floating above the hub, shown only while the game is there: a floor, the spots players
        // are brought to, the master's look target and the orb that shows the score.
        private static Component AstralPlane()
        {
            GameObject root = Build.Object("AstralPlane", null, AstralPlanePosition);
            Build.Add<NetworkIdentity>(root);
            GameObject holder = Build.Object("QuotaRoom", root);
            GameObject floor = Build.Object("Floor", holder, new Vector3(0f, -0.5f, 0f));
            floor.layer = GameScene.GroundLayer;
            floor.tag = "Stone";
            Build.Add<BoxCollider>(floor).size = new Vector3(20f, 1f, 20f);
            GameObject spawns = Build.Object("QuotaRoomSpawns", holder);
            for (int i = 0; i < 4; i++)
            {
                Build.Add<NetworkStartPosition>(Build.Object("Spawn", spawns, new Vector3(i * 2f - 3f, 0f, -4f)));
            }
            GameObject orb = Build.Object("ScoreDisplayOrb", root, new Vector3(0f, 2f, 4f));
            Component displayOrb = Build.Script(orb, "DisplayOrb");
            Build.Set(displayOrb, "displayScore", true);
            Build.Set(displayOrb, "alphaCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            Build.Set(displayOrb, "scaleCurve", AnimationCurve.Linear(0f, 0.5f, 1f, 1f));
            Build.Wire(displayOrb, 1, root);
            holder.SetActive(false);

            Component manager = Build.Script(root, "AstralPlaneManager");
            Build.Set(manager, "astralPlaneHolderObj", holder);
            Build.Set(manager, "quotaRoomSpawnContainer", spawns.transform);
            Build.Set(manager, "masterLookTarget", Build.Object("Master", holder, new Vector3(0f, 3f, 8f)).transform);
            Build.Set(manager, "scoreDisplayOrb", displayOrb);
            Build.Set(manager, "entropyWizAnim", Build.Add<Animator>(Build.Object("EntropyWiz", holder, new Vector3(0f, 0f, 8f))));
            Build.Wire(manager, 1, root);
            return manager;
        }
    }
}
