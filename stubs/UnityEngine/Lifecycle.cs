// Stand-in for Unity's script lifecycle (UnityEngine): Awake/OnEnable/OnDisable/OnDestroy in Unity's order.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal static int Suspended;

        internal static void ComponentAddedToActive(Component c)
        {
            if (Suspended > 0)
            {
                return;
            }
            if (c is Behaviour b)
            {
                Awake(b);
                if (b.RawEnabled && !b.IsDestroyed && b.RawGameObject.activeInHierarchy)
                {
                    Enable(b);
                }
            }
        }

        internal static void Awake(Behaviour b)
        {
            if (b.AwakeCalled || Suspended > 0)
            {
                return;
            }
            b.AwakeCalled = true;
            if (b is MonoBehaviour mb)
            {
                Messages.Invoke(mb, "Awake");
            }
        }

        internal static void Enable(Behaviour b)
        {
            if (b.EnableCalled || Suspended > 0 || b.IsDestroyed)
            {
                return;
            }
            if (!b.AwakeCalled)
            {
                Awake(b);
                if (b.IsDestroyed || !b.RawEnabled || !b.RawGameObject.activeInHierarchy)
                {
                    return;
                }
            }
            b.EnableCalled = true;
            b.OnStandInEnable();
            if (b is MonoBehaviour mb)
            {
                Messages.Invoke(mb, "OnEnable");
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.EnableCalled)
            {
                return;
            }
            b.EnableCalled = false;
            if (b is MonoBehaviour mb)
            {
                Messages.Invoke(mb, "OnDisable");
            }
            b.OnStandInDisable();
        }

        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            if (nowActive)
            {
                ActivateTree(root);
            }
            else
            {
                DeactivateTree(root);
            }
        }

        internal static void ActivateTree(GameObject root)
        {
            if (Suspended > 0)
            {
                return;
            }
            var tree = new List<GameObject>();
            GameObject.CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                if (go.IsDestroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is Behaviour b && !b.IsDestroyed)
                    {
                        Awake(b);
                        if (b.RawEnabled && !b.IsDestroyed && go.activeInHierarchy)
                        {
                            Enable(b);
                        }
                    }
                }
            }
        }

        internal static void DeactivateTree(GameObject root)
        {
            var tree = new List<GameObject>();
            GameObject.CollectTree(root, tree);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.Components.ToArray())
                {
                    if (c is Behaviour b && b.EnableCalled && !go.activeInHierarchy)
                    {
                        Disable(b);
                    }
                }
            }
            foreach (GameObject go in tree)
            {
                if (go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        Scheduler.StopAll(mb);
                    }
                }
            }
        }
    }
}
