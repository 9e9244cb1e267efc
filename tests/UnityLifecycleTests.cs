/*
 * Runs a hand-built scene through the PlayerLoop stepper. It checks that FollowTransform copies a
 * moving target's position and rotation, that MonoBehaviour messages come in Unity's order, and
 * that a destroyed target stops being followed. The scene is built in the callback passed to
 * SceneManager.RegisterScene, so the objects exist only once LoadScene runs it. The captured mover
 * and follower are then read between steps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[Collection("UnityPlayerLoop")]
public class UnityLifecycleTests
{
    /// <summary>
    /// Records the name of each message Unity sends it and moves by velocity every Update, giving
    /// the follower a moving target.
    /// </summary>
    private sealed class Mover : MonoBehaviour
    {
        public Vector3 velocity;
        public readonly List<string> calls = new List<string>();

        private void Awake() => calls.Add("Awake");
        private void OnEnable() => calls.Add("OnEnable");
        private void Start() => calls.Add("Start");
        private void OnDisable() => calls.Add("OnDisable");
        private void OnDestroy() => calls.Add("OnDestroy");

        private void Update()
        {
            calls.Add("Update");
            transform.position += velocity * Time.deltaTime;
        }
    }

    [Fact]
    public void FollowTransformFollowsAMovingTargetUntilItIsDestroyed()
    {
        PlayerLoop.Reset();
        Mover mover = null;
        FollowTransform follower = null;
        SceneManager.RegisterScene("Follow", () =>
        {
            var target = new GameObject("Target");
            mover = target.AddComponent<Mover>();
            mover.velocity = new Vector3(1f, 0f, 2f);
            target.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            follower = new GameObject("Follower").AddComponent<FollowTransform>();
            follower.Target = target.transform;
        });
        SceneManager.LoadScene("Follow");

        PlayerLoop.Step(10);

        // The expected position is velocity × 10 × fixedDeltaTime, so each step's Time.deltaTime
        // is taken to equal fixedDeltaTime; with a step of 0.02 the result would be (0.2, 0, 0.4).
        Vector3 expected = new Vector3(1f, 0f, 2f) * (10 * Time.fixedDeltaTime);
        Assert.True((mover.transform.position - expected).magnitude < 1e-4f);
        Assert.Equal(mover.transform.position, follower.transform.position);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 90f, 0f), follower.transform.rotation) < 0.01f);
        Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update" }, mover.calls.GetRange(0, 4));

        // Destroy is deferred, so the object still compares non-null until the next step, when
        // OnDisable and then OnDestroy are the last calls recorded.
        Object.Destroy(mover.gameObject);
        Assert.True(mover != null);
        PlayerLoop.Step();
        Assert.True(mover == null);
        Assert.Equal(new[] { "OnDisable", "OnDestroy" }, mover.calls.GetRange(mover.calls.Count - 2, 2));

        // Once the target is gone, the follower keeps its last position over three more steps.
        Vector3 last = follower.transform.position;
        PlayerLoop.Step(3);
        Assert.Equal(last, follower.transform.position);
    }
}
