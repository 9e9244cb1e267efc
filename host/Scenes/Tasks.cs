/*
 * Builds the round's task assets and the prefabs that carry them, writing each into DungeonTasks'
 * serialized fields by name. Each task kind named in the three arrays becomes an asset through
 * Task, which derives its localisation keys and then applies any overrides from Settings.
 * Configure must run before Collectables is read, since it is only filled there. Scroll and
 * RoundList share one task row prefab, built the first time either asks for ItemPrefab. StuckSword
 * and StreamBasin build the world pieces that the stream and unstick tasks count.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;

namespace Host
{
    // The round's tasks: one task asset of each kind that DungeonTasks hands out (constant, random, or collected
    // from a room's task scroll), the networked task object each active task lives on, the collectable scroll, and
    // the task item rows that the pawn's task scroll and the round UI's task list show.
    public static class Tasks
    {
        /// <summary>
        /// Each array lists task classes by type name; Build.Asset creates one fresh asset per name
        /// every time Configure runs.
        /// </summary>
        private static readonly string[] _constant = { "KillNpcTaskSO", "PickupPropScoreTaskSO" };
        private static readonly string[] _random =
        {
            "KillNpcWithPlayerInteractedPropTaskSO", "KillPawnTaskSO", "ShrinkMonsterTaskSO", "NpcFishifyTaskSO",
            "TornadoNpcTaskSO", "GuardRemoveHelmetTaskSO", "SlimeGrowExplodeTaskSO", "TagObjectsTaskSO",
            "GainScoreWithoutBreakingPropsTaskSO", "MaintainStreamTaskSO", "UnstickTriggerTaskSO",
        };
        private static readonly string[] _collectable = { "RevivePawnTaskSO", "StashIngredientsTaskSO", "TradeWithCatacombMerchantTaskSO" };

        /// <summary>
        /// Cache behind ItemPrefab, so the pawn scroll and the round list point at the same row
        /// prefab.
        /// </summary>
        private static GameObject _itemPrefab;

        public static GameObject CollectablePrefab { get; private set; }

        // The tasks a room's scroll hands out.
        public static ScriptableObject[] Collectables { get; private set; }

        // The dungeon's task giver: its task assets and prefabs.
        public static void Configure(Component dungeonTasks)
        {
            Build.Set(dungeonTasks, "constantTasks", _constant.Select(Task).ToArray());
            Build.Set(dungeonTasks, "randomTasks", _random.Select(Task).ToArray());
            // The same array instance is kept here and handed to DungeonTasks below, so both see
            // the same collectable assets.
            Collectables = _collectable.Select(Task).ToArray();
            Build.Set(dungeonTasks, "collectableTasks", Collectables);
            Build.Set(dungeonTasks, "maxTasks", 6);

            GameObject task = Build.Prefab("GameplayTask");
            Build.Add<NetworkIdentity>(task);
            Build.Script(task, "GameplayTask");
            Build.Set(dungeonTasks, "gameplayTaskPrefab", task);

            // The scroll sits on the prop layer, where interactables are looked for, with a thin
            // box collider roughly the size of a rolled scroll.
            CollectablePrefab = Build.Prefab("TaskScroll");
            CollectablePrefab.layer = World.PropLayer;
            Build.Add<NetworkIdentity>(CollectablePrefab);
            Build.Add<BoxCollider>(CollectablePrefab).size = new Vector3(0.4f, 0.1f, 0.3f);
            Component scroll = Build.Script(CollectablePrefab, "CollectableTaskInteractable");
            GameObject mesh = Build.Object("Mesh", CollectablePrefab);
            Build.Set(scroll, "meshRoot", mesh);
            Build.Set(scroll, "meshRenderer", Build.Add<MeshRenderer>(mesh));
            Build.Set(dungeonTasks, "collectableTaskPrefab", CollectablePrefab);
        }

        // A sword stuck in the ground, freed by interacting with it.
        public static GameObject StuckSword()
        {
            // Economy.Prop supplies the body; the unstick script is wired to that prop's Rigidbody
            // and its NetworkPuppetProp component.
            GameObject sword = Economy.Prop("Sword", 0, 20);
            Component unstick = Build.Script(sword, "UnstickTrigger");
            Build.Set(unstick, "rb", sword.GetComponent<Rigidbody>());
            Build.Set(unstick, "interactable", sword.GetComponent(Build.ScriptType("NetworkPuppetProp")));
            // Made kinematic so the sword stays where it is placed instead of dropping under
            // physics.
            sword.GetComponent<Rigidbody>().isKinematic = true;
            return sword;
        }

        // A stone basin that counts how long a stream is kept on it.
        public static GameObject StreamBasin()
        {
            GameObject basin = Build.Prefab("StreamBasin");
            Build.Add<NetworkIdentity>(basin);
            Build.Add<BoxCollider>(basin).size = new Vector3(1f, 0.6f, 1f);
            Build.Script(basin, "StreamInteractable");
            Build.Script(basin, "MaintainStreamComponent");
            return basin;
        }

        // The pawn's task scroll, opened with the task list input: its rows and the canvas they are drawn on.
        public static void Scroll(GameObject pawn)
        {
            Component list = Build.Script(pawn, "PawnTaskList");
            GameObject scroll = Build.Object("TaskScroll", pawn);
            // The scroll object starts hidden, so it does not show until the task list script
            // makes it active.
            scroll.SetActive(false);
            GameObject pivot = Build.Object("Pivot", scroll);
            GameObject canvas = Build.Object("Canvas", pivot);
            Build.Set(list, "_scrollObj", scroll);
            Build.Set(list, "_scrollPivot", pivot.transform);
            // The pivot's MeshRenderer added here is fetched again below as the render target, so
            // this line has to come first.
            Build.Set(list, "_scrollMesh", Build.Add<MeshRenderer>(pivot));
            Build.Set(list, "_scrollAnimator", Build.Add<Animator>(scroll));
            Build.Set(list, "_taskListParent", canvas.transform);
            Build.Set(list, "_taskItemPrefab", ItemPrefab);
            // The canvas is drawn by its own child camera onto the pivot's mesh, so the list
            // appears on the scroll's surface rather than as screen UI.
            Component render = Build.Script(canvas, "RenderCanvasToTexture");
            Build.Set(render, "renderCamera", Build.Add<Camera>(Build.Object("Camera", canvas)));
            Build.Set(render, "targetRenderer", pivot.GetComponent<MeshRenderer>());
            Build.Set(list, "_renderToTexture", render);
        }

        // The round UI's task list, under the game UI.
        public static void RoundList(Component uiGame)
        {
            System.Type type = Build.ScriptType("UITaskList");
            // Searches inactive children too, since the list can sit in a hidden part of the game
            // UI; a missing UI or unresolved type leaves list null.
            Component list = uiGame != null && type != null ? uiGame.GetComponentInChildren(type, true) : null;
            Build.Set(list, "_taskItemPrefab", ItemPrefab);
        }

        // One row: the task's name, its progress and its points.
        private static GameObject ItemPrefab => _itemPrefab != null ? _itemPrefab : (_itemPrefab = CreateItem());

        private static GameObject CreateItem()
        {
            GameObject row = Build.Prefab("TaskItem");
            Component item = Build.Script(row, "UITaskItem");
            foreach (string text in new[] { "_titleText", "_progressText", "_pointsText" })
            {
                // Child names drop the leading underscore of the field name, for example
                // "_titleText" gives a child named "titleText".
                TextMeshProUGUI label = Build.Add<TextMeshProUGUI>(Build.Object(text.TrimStart('_'), row));
                // Each label gets its own Distance Field material assigned through TMP's
                // serialized m_sharedMaterial field.
                Build.Set(label, "m_sharedMaterial", new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Font" });
                Build.Set(item, text, label);
            }
            // A separate material and colour that the row script keeps for collected tasks.
            Build.Set(item, "_collectedTaskMaterial", new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "CollectedTask" });
            Build.Set(item, "_collectedTaskColor", new Color(1f, 0.85f, 0.4f));
            return row;
        }

        private static ScriptableObject Task(string kind)
        {
            ScriptableObject asset = Build.Asset(kind);
            // Strips "TaskSO", puts an underscore before each capital after the first character
            // and upper-cases the result; for example "KillNpcTaskSO" gives "KillNpc", then
            // "Kill_Npc", then "TASK_KILL_NPC", with "TASK_KILL_NPC_DESC" as its description key.
            string key = "TASK_" + string.Concat(kind.Replace("TaskSO", string.Empty).Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : c.ToString())).ToUpperInvariant();
            Build.Set(asset, "nameLocalisationKey", key);
            Build.Set(asset, "descriptionLocalisationKey", key + "_DESC");
            foreach (KeyValuePair<string, object> setting in Settings(kind))
            {
                Build.Set(asset, setting.Key, setting.Value);
            }
            return asset;
        }

        // What each kind counts, where it is not the kind's own default.
        private static IEnumerable<KeyValuePair<string, object>> Settings(string kind)
        {
            // Kinds with no case yield nothing and keep whatever their asset class defaults to.
            switch (kind)
            {
                case "PickupPropScoreTaskSO":
                    yield return Pair("validProps", new[] { Economy.ValuablePrefab });
                    yield return Pair("targetCount", 3);
                    break;
                case "StashIngredientsTaskSO":
                    yield return Pair("targetCount", 2);
                    break;
                case "MaintainStreamTaskSO":
                    yield return Pair("streamDuration", 5);
                    break;
                case "TagObjectsTaskSO":
                    yield return Pair("tagToTrack", ZALVIFEN.TagReferences.MovedTag);
                    yield return Pair("scorePerTag", 10);
                    break;
            }
        }

        private static KeyValuePair<string, object> Pair(string key, object value) => new KeyValuePair<string, object>(key, value);
    }
}
