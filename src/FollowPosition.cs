/*
 * After each frame's updates, snaps this object to the target's world position and leaves rotation
 * untouched.
 */
using UnityEngine;

public class FollowPosition : MonoBehaviour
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
        if (_target != null)
        {
            transform.position = _target.position;
        }
    }
}
