using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Utilities;

namespace Host
{
    // The dungeon's puzzle room, as its prefabs hold it (blank boxes, texts and triggers), which the host's dungeon
    // panel offers as a debug room: its voice puzzles (the XiLanHua door, the XiLanHua chest, the sung notes, the
    // spoken paragraph) and the treasure puzzles a pressure plate starts (the orbs, the balance, the pitch maze).
    // The room spawns each puzzle as a networked object in a voxel of its own round the middle one, where
    // players start.
    public static class Puzzles
    {
        // The symbols of the XiLanHua script, each spoken as its word (Vosk key PUZZLE_XILANHUA_<word>).
        public static readonly string[] Symbols = { "SUN", "MOON", "STAR", "TREE" };

        // What the chest shows for each word it wants spoken.
        public static readonly string[] ChestGlyphs = { "SOL", "LUNA", "ASTRUM", "ARBOR" };

        // The pitch maze turns for notes above or below this one (C4).
        public const int MazeMidMidi = 60;

        public static GameObject PuzzleRoom { get; private set; }

        private static AnimationCurve Linear => AnimationCurve.Linear(0f, 0f, 1f, 1f);

        public static void Create(NetworkManager networkManager)
        {
            GameObject[] puzzles = { XiLanHua(), Chest(), PitchVoice(), Paragraph(), null, Orbs(), Balance(), PitchMaze() };
            networkManager.spawnPrefabs.AddRange(puzzles.Where(p => p != null).Concat(new[] { Orb(), Weight(), Ball() }));
            PuzzleRoom = Rooms.Room("PuzzleRoom", "PuzzleRoom", Rooms.Box(3, 3, Rooms.EntranceDepth));
            Rooms.Points(PuzzleRoom, new[] { new Vector3Int(1, Rooms.EntranceDepth, 1) });
            Vector3[] border = { new(0, 0, 0), new(1, 0, 0), new(2, 0, 0), new(0, 0, 1), new(1, 0, 1), new(2, 0, 1), new(0, 0, 2), new(1, 0, 2) };
            for (int i = 0; i < puzzles.Length; i++)
            {
                if (puzzles[i] != null)
                {
                    Rooms.Spawnable(PuzzleRoom, puzzles[i], border[i] + Vector3.up * Rooms.EntranceDepth);
                }
            }
            Build.SetList(Dungeon.Find("DungeonManager"), "availableDebugRooms", PuzzleRoom);
        }

        // A networked puzzle with the trigger players stand in to take part.
        private static GameObject Puzzle(string script, out Component puzzle)
        {
            GameObject root = Build.Prefab(script);
            Build.Add<NetworkIdentity>(root);
            World.Box(root, new Vector3(3f, 2.5f, 3f), true).center = new Vector3(0f, 1.25f, 0f);
            puzzle = Build.Script(root, script);
            return root;
        }

        private static Sprite Symbol(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        private static TextMeshProUGUI FadingText(string name, GameObject canvas)
        {
            TextMeshProUGUI text = Ui.Text(name, canvas);
            Ui.Fader(text.gameObject);
            return text;
        }

        // A door with two leaves under an arch that opens when three symbols in a row are spoken, as often as it asks.
        private static GameObject XiLanHua()
        {
            GameObject root = Puzzle("XiLanHuaPuzzle", out Component puzzle);
            Build.Set(puzzle, "totalTries", 2);
            Build.Set(puzzle, "cooldownDuration", 2f);
            foreach (string word in Symbols)
            {
                Build.Append(puzzle, "symbolWords", ("symbolImage", Symbol(word)), ("word", word), ("commandKey", "PUZZLE_XILANHUA_" + word));
            }
            foreach ((string side, float x) in new[] { ("Left", -0.75f), ("Right", 0.75f) })
            {
                GameObject leaf = Build.Object("Door" + side, root, new Vector3(x, 1.25f, 1.5f));
                World.Renderer(leaf);
                World.Box(leaf, new Vector3(1.5f, 2.5f, 0.1f), false);
                Build.Set(puzzle, "door" + side, leaf);
                Build.Set(puzzle, "door" + side + "MeshRenderer", leaf);
            }
            Build.Set(puzzle, "doorRotationDuration", 1f);
            Build.Set(puzzle, "doorRotationCurve", Linear);
            Build.Set(puzzle, "doorNavMeshObstacle", Build.Add<NavMeshObstacle>(Build.Object("DoorObstacle", root, new Vector3(0f, 1.25f, 1.5f))));
            Build.Set(puzzle, "archMeshRenderer", World.Renderer(Build.Object("Arch", root, new Vector3(0f, 2.75f, 1.5f))));
            Build.Set(puzzle, "erosionFadeDuration", 0.5f);
            Build.Set(puzzle, "closedPuzzleErosionData", Erosion(0f));
            Build.SetList(puzzle, "activatedPuzzleErosionData", Erosion(0.4f), Erosion(0.7f));
            Build.Set(puzzle, "openedPuzzleErosionData", Erosion(1f));
            Build.Set(puzzle, "flashResultDuration", 0.5f);
            Build.Set(puzzle, "flashResultCurve", Linear);
            Build.Set(puzzle, "correctOverlayColorFlash", Color.green);
            Build.Set(puzzle, "incorrectOverlayColorFlash", Color.red);
            Build.Set(puzzle, "correctTextColorFlash", Color.green);
            Build.Set(puzzle, "incorrectTextColorFlash", Color.red);

            GameObject canvas = Ui.Canvas("Canvas", root);
            Build.Set(puzzle, "canvas", canvas);
            for (int i = 1; i <= 3; i++)
            {
                TextMeshProUGUI text = FadingText("Word" + i, canvas);
                Build.Set(puzzle, $"word{i}Text", text);
                Build.Set(puzzle, $"word{i}TextFader", text);
                GameObject image = Ui.Fader(Ui.Image("Symbol" + i, canvas).gameObject);
                Build.Set(puzzle, $"word{i}Image", image);
                Build.Set(puzzle, $"word{i}ImageFader", image);
            }

            Build.Set(puzzle, "worldSpaceXiLanHuaSignPrefab", Sign());
            Build.SetList(puzzle, "signSpawnPoints", Symbols.Select((s, i) => Build.Object("SignPoint" + i, root, new Vector3(1.8f, 1.5f, i - 1.5f)).transform).ToArray());
            Build.Wire(puzzle, 1, root);
            return root;
        }

        // How eroded the arch and the doors glow: more with each step towards opening.
        private static object Erosion(float amount)
        {
            object data = System.Activator.CreateInstance(Build.ScriptType("PuzzleErosionData"));
            Build.Set(data, "archEmissionOverlayColor", Color.Lerp(Color.black, Color.cyan, amount));
            Build.Set(data, "archEmissionOverlayStrength", amount);
            Build.Set(data, "archEmissionErosionAmount", amount);
            Build.Set(data, "doorEmissionOverlayColor", Color.Lerp(Color.black, Color.cyan, amount));
            Build.Set(data, "doorEmissionOverlayStrength", amount);
            Build.Set(data, "doorEmissionErosionAmount", amount);
            Build.Set(data, "animCurve", Linear);
            return data;
        }

        // A sign by the door: a symbol and the word it is spoken as, brighter while a player stands by it.
        private static GameObject Sign()
        {
            GameObject sign = Build.Prefab("XiLanHuaSign");
            World.Box(sign, new Vector3(1f, 2f, 1f), true);
            Component script = Build.Script(sign, "WorldSpaceXiLanHuaSign");
            GameObject canvas = Ui.Canvas("Canvas", sign);
            Build.Set(script, "canvas", canvas);
            Build.Set(script, "wordImage", Ui.Image("Symbol", canvas));
            TextMeshProUGUI word = FadingText("Word", canvas);
            Build.Set(script, "wordText", word);
            Build.Set(script, "wordTextFader", word);
            Build.Set(script, "disabledImageColor", Color.gray);
            Build.Set(script, "enabledImageColor", Color.white);
            Build.Set(script, "fadeDuration", 0.5f);
            Build.Set(script, "fadeCurve", Linear);
            return sign;
        }

        // A chest whose lid (hinged at its back edge) springs open once three of its glyphs in a row are read out
        // as their words in time.
        private static GameObject Chest()
        {
            GameObject root = Puzzle("XilanhuaChest", out Component chest);
            for (int i = 0; i < Symbols.Length; i++)
            {
                Build.Append(chest, "puzzleWords", ("displayWord", ChestGlyphs[i]), ("voiceWord", Symbols[i]));
            }
            Build.Set(chest, "requiredCorrectWords", 3);
            Build.Set(chest, "chestTimer", 10f);
            World.Box(Build.Object("Body", root, new Vector3(0f, 0.4f, 0f)), new Vector3(1f, 0.8f, 0.6f), false);
            GameObject lid = Build.Object("Lid", root, new Vector3(0f, 0.9f, 0f));
            lid.layer = World.PropLayer;
            World.Box(lid, new Vector3(1f, 0.1f, 0.6f), false);
            Build.Set(chest, "targetRigidbody", Build.Add<Rigidbody>(lid));
            HingeJoint hinge = Build.Add<HingeJoint>(lid);
            hinge.anchor = new Vector3(0f, 0f, 0.3f);
            Build.Set(chest, "targetHingeJoint", hinge);
            Component grab = Build.Script(lid, "PhysicsPropInteractable");
            Build.Wire(grab, 1, root);
            Build.Set(chest, "chestInteractable", grab);
            TextMeshProUGUI word = FadingText("DisplayWord", Ui.Canvas("Canvas", root));
            Build.Set(chest, "displayWordText", word);
            Build.Set(chest, "displayWordTextFader", word);
            return root;
        }

        // Notes to sing in turn, each held for a while: E4, then A3.
        private static GameObject PitchVoice()
        {
            GameObject root = Puzzle("PitchVoicePuzzle", out Component puzzle);
            Build.Append(puzzle, "_stages", ("Note", "E"), ("Octave", 4), ("Duration", 1f), ("SemitoneRange", 1));
            Build.Append(puzzle, "_stages", ("Note", "A"), ("Octave", 3), ("Duration", 1f), ("SemitoneRange", 1));
            Build.Set(puzzle, "_targetText", Build.Add<TextMeshPro>(Build.Object("Target", root, new Vector3(0f, 2f, 1.4f))));
            Build.Set(puzzle, "_noteText", Build.Add<TextMeshPro>(Build.Object("Note", root, new Vector3(0f, 1.6f, 1.4f))));
            Build.Set(puzzle, "_feedbackRenderer", World.Renderer(Build.Object("Feedback", root, new Vector3(0f, 1f, 1.4f))));
            return root;
        }

        // A tablet of spell words to speak before its time runs out; a valuable appears when all are spoken.
        private static GameObject Paragraph()
        {
            GameObject root = Puzzle("ParagraphVoicePuzzle", out Component puzzle);
            Build.Set(puzzle, "meshRenderer", World.Renderer(Build.Object("Tablet", root, new Vector3(0f, 1f, 1.4f))));
            Build.Set(puzzle, "puzzleText", Build.Add<TextMeshPro>(Build.Object("Text", root, new Vector3(0f, 1.5f, 1.3f))));
            Build.Set(puzzle, "openedColor", Color.green);
            Build.Set(puzzle, "closedColor", Color.gray);
            Build.Set(puzzle, "nearbyColor", Color.yellow);
            Build.Set(puzzle, "paragraphMinLength", 3);
            Build.Set(puzzle, "paragraphMaxLength", 5);
            Build.Set(puzzle, "timeLimit", 20f);
            Build.Set(puzzle, "completionDelay", 2f);
            Build.Set(puzzle, "localSpawnPosition", new Vector3(0f, 0.5f, 0f));
            Build.Set(puzzle, "objectToSpawn", Economy.ValuablePrefab);
            Build.Set(puzzle, "spawnVFX", Build.Prefab("ParagraphSpawnVfx"));
            return root;
        }

        // A treasure puzzle: its pressure plate in the middle of its corner, where its reward appears, the hourglass
        // that runs while it is on, and its effects.
        private static GameObject Treasure(string script, out Component puzzle)
        {
            GameObject root = Puzzle(script, out puzzle);
            GameObject plateObject = Build.Object("PressurePlate", root);
            BoxCollider plateTrigger = World.Box(plateObject, new Vector3(1f, 0.4f, 1f), true);
            plateTrigger.center = new Vector3(0f, 0.2f, 0f);
            Component plate = Build.Script(plateObject, "PressurePlate");
            Build.Set(plate, "plateTransform", Build.Object("Plate", plateObject).transform);
            Build.Set(plate, "triggerCollider", plateTrigger);
            Build.Set(plate, "triggerLayer", (LayerMask)~0);
            Build.Set(plate, "autoReset", false);
            Build.Set(plate, "onlyPlayers", true);
            Build.Set(puzzle, "pressurePlate", plate);
            Build.Set(puzzle, "spawnRewardTransform", Build.Object("Reward", root, new Vector3(-1f, 0.5f, -1f)).transform);
            Build.Set(puzzle, "completedRewardPrefab", Economy.ValuablePrefab);
            Build.Set(puzzle, "beginWaitTime", 1f);
            Build.Set(puzzle, "finishedWaitTime", 1f);
            Build.Set(puzzle, "rewardSpawnDelay", 1f);
            if (script != "TreasureRoomPuzzleBalance")
            {
                GameObject hourglass = Build.Object("Hourglass", root, new Vector3(1.2f, 1.5f, 1.2f));
                Renderer glass = World.Renderer(hourglass);
                glass.sharedMaterials = new[] { glass.sharedMaterial, new Material(glass.sharedMaterial) };
                Component renderer = Build.Script(hourglass, "HourglassRenderer");
                Build.Set(renderer, "_renderer", glass);
                Build.Set(renderer, "_pourFx", Build.Add<ParticleSystem>(Build.Object("Pour", hourglass)));
                Build.Set(renderer, "topRendererIndex", 0);
                Build.Set(renderer, "bottomRendererIndex", 1);
                Build.Set(renderer, "topFillRange", new RangeFloat(0f, 1f));
                Build.Set(renderer, "bottomFillRange", new RangeFloat(0f, 1f));
                Build.Set(puzzle, "hourglassRenderer", renderer);
                Rigidbody hourglassBody = Build.Add<Rigidbody>(hourglass);
                hourglassBody.isKinematic = true;
                Build.Set(puzzle, "hourglassRigidbody", hourglassBody);
                Build.Set(puzzle, "magicPoofVfx", Spells.Vfx("MagicPoofVfx"));
            }
            return root;
        }

        // Orbs drifting about the corner, to break before the hourglass runs out.
        private static GameObject Orbs()
        {
            GameObject root = Treasure("TreasureRoomPuzzleOrbs", out Component puzzle);
            Build.Set(puzzle, "orbsToSpawn", 3);
            Build.Set(puzzle, "puzzleOrbMaxDuration", 20f);
            Build.SetList(puzzle, "orbSpawnPoints", new Vector3(-1.2f, 0.9f, 1f), new Vector3(0f, 0.9f, 1.5f), new Vector3(1.2f, 0.9f, 1f));
            Build.Set(puzzle, "orbPrefab", Orb());
            Build.Set(puzzle, "uiProgressIcon", Symbol("OrbIcon"));
            Build.Set(puzzle, "playersRoomShape", "Box");
            // The gate across the corner's open (west) side, closed while the orbs fly.
            GameObject gate = Build.Object("ClosingGate", root, new Vector3(-1.95f, 0f, 0f));
            gate.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Build.SetList(puzzle, "doors", World.ClosingGate(gate));
            Build.Wire(puzzle, 1, root);
            return root;
        }

        private static GameObject _orb;

        private static GameObject Orb()
        {
            if (_orb != null)
            {
                return _orb;
            }
            _orb = Build.Prefab("TreasureOrb");
            _orb.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(_orb);
            Rigidbody body = Build.Add<Rigidbody>(_orb);
            body.useGravity = false;
            body.mass = 0.5f;
            Build.Add<SphereCollider>(_orb).radius = 0.25f;
            Build.Script(_orb, "NetworkPhysicsPropDestroy");
            Component translator = Build.Script(_orb, "RMTranslator");
            Build.Set(translator, "end", new Vector3(0f, 0.3f, 0f));
            return _orb;
        }

        // A balance tipped by the weights in its pans, to hold level for a while: the beam turns on its hinge above
        // its middle, each pan hangs (swinging little) on a hinge from an end of the beam; beside the plate, clear of
        // the loose weights and of the room's wall. The beam's bar runs behind the pans, so a weight let go over a pan
        // falls into it, and a pan holds its weights and those laid beside them.
        private static GameObject Balance()
        {
            GameObject root = Treasure("TreasureRoomPuzzleBalance", out Component puzzle);
            GameObject beam = Build.Object("Beam", root, new Vector3(1.5f, 1.2f, 0f));
            World.Renderer(beam);
            World.Box(beam, new Vector3(0.1f, 0.1f, 2.2f), false).center = new Vector3(0.6f, 0f, 0f);
            Rigidbody beamBody = Hinged(beam, new Vector3(0f, 0.5f, 0f), 4f, 2f);
            Build.Set(puzzle, "balanceRigidbody", beamBody);
            foreach ((string side, float z) in new[] { ("Left", 1f), ("Right", -1f) })
            {
                GameObject pan = Build.Object("Pan" + side, beam, new Vector3(0f, -0.4f, z));
                World.Box(pan, new Vector3(1f, 0.05f, 1.2f), false);
                Build.Set(puzzle, $"balancePan{side}Rigidbody", Hinged(pan, new Vector3(0f, 0.4f, 0f), 2f, 50f));
                HingeJoint hanger = pan.GetComponent<HingeJoint>();
                hanger.connectedBody = beamBody;
                hanger.autoConfigureConnectedAnchor = false;
                hanger.connectedAnchor = new Vector3(0f, 0f, z);
                Build.Set(puzzle, $"balancePan{side}SpawnTransform", Build.Object("Spawn", pan).transform);
            }
            MeshRenderer levelLight = World.Renderer(Build.Object("LevelLight", root, new Vector3(1.5f, 2f, 0f)));
            levelLight.enabled = false;
            Build.Set(puzzle, "balanceLevelRenderer", levelLight);
            Build.Set(puzzle, "randomWeightObjectsRange", new IntRange(2, 4));
            Build.SetList(puzzle, "randomPanWeightObjectsPrefab", Weight());
            Build.Set(puzzle, "panSpawnRadius", 0.2f);
            Build.Set(puzzle, "randomWeightObjCount", new IntRange(2, 4));
            Build.Set(puzzle, "randomWeightObjArea", new Vector3(2f, 0.5f, 2f));
            Build.Set(puzzle, "randomWeightObjHeight", 1f);
            Build.SetList(puzzle, "randomWeightObjectsPrefab", Weight());
            Build.Wire(puzzle, 1, root);
            return root;
        }

        private static Rigidbody Hinged(GameObject go, Vector3 anchor, float mass, float angularDamping)
        {
            Rigidbody body = Build.Add<Rigidbody>(go);
            body.mass = mass;
            body.angularDamping = angularDamping;
            HingeJoint hinge = Build.Add<HingeJoint>(go);
            hinge.anchor = anchor;
            hinge.axis = Vector3.right;
            return body;
        }

        private static GameObject _weight;

        private static GameObject Weight()
        {
            if (_weight != null)
            {
                return _weight;
            }
            _weight = Build.Prefab("Weight");
            Props.Body(_weight, new Vector3(0.2f, 0.2f, 0.2f));
            Build.Script(_weight, "PhysicsPropInteractable");
            return _weight;
        }

        // A wheel turned by the pitch sung at it: a bar the ball rests on and the goal at the bar's right end.
        private static GameObject PitchMaze()
        {
            GameObject root = Treasure("TreasureRoomPuzzlePitch", out Component puzzle);
            GameObject mazeObject = Build.Object("Maze", root, new Vector3(0f, 1.5f, 0.8f));
            Component maze = Build.Script(mazeObject, "PuzzlePitchMaze");
            GameObject wheel = Build.Object("Wheel", mazeObject);
            Rigidbody wheelBody = Build.Add<Rigidbody>(wheel);
            wheelBody.isKinematic = true;
            World.Box(Build.Object("Bar", wheel), new Vector3(3f, 0.1f, 0.5f), false);
            Build.Set(maze, "rotatingRigidbody", wheelBody);
            Build.Set(maze, "ballSpawnTransform", Build.Object("BallSpawn", mazeObject, new Vector3(0f, 0.25f, 0f)).transform);
            Build.Set(maze, "ballTargetTransform", Build.Object("BallTarget", wheel, new Vector3(1.3f, 0.2f, 0f)).transform);
            Build.Set(maze, "displayRoot", Build.Object("Display", mazeObject));
            Build.Set(maze, "progressRange", new RangeFloat(0f, 1f));
            Build.Set(maze, "progressProperty", "_Progress");
            foreach (string arrow in new[] { "leftArrow", "rightArrow" })
            {
                SpriteRenderer sprite = Build.Add<SpriteRenderer>(Build.Object(arrow, mazeObject));
                sprite.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                Build.Set(maze, arrow, sprite);
            }
            Build.Set(puzzle, "pitchMaze", maze);
            Build.Set(puzzle, "targetBallPrefab", Ball());
            Build.Set(puzzle, "MidPointMidi", MazeMidMidi);
            Build.Set(puzzle, "puzzleOrbMaxDuration", 30f);
            Build.Set(puzzle, "targetLoudestPawnText", Build.Add<TextMeshPro>(Build.Object("LoudestPawn", root, new Vector3(0f, 2.8f, 0.8f))));
            Build.Set(puzzle, "targetPitchText", Build.Add<TextMeshPro>(Build.Object("Pitch", root, new Vector3(0f, 2.5f, 0.8f))));
            Build.Wire(puzzle, 1, root);
            return root;
        }

        private static GameObject _ball;

        private static GameObject Ball()
        {
            if (_ball != null)
            {
                return _ball;
            }
            _ball = Build.Prefab("MazeBall");
            _ball.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(_ball);
            Build.Add<Rigidbody>(_ball).mass = 0.5f;
            Build.Add<SphereCollider>(_ball).radius = 0.15f;
            return _ball;
        }
    }
}
