/*
 * After each frame's updates, copies the target's world position and rotation; with no target the
 * object stays where it was.
 */
using UnityEngine;

public class FollowTransform : MonoBehaviour
{
    [SerializeField]
    Transform _target;
    public Transform Target
    {
        get => _target;
        set => _target = value;
    }

    void LateUpdate()
    {
        if (_target == null) return;

        transform.position = _target.position;
        transform.rotation = _target.rotation;
    }
}
