using UnityEngine;

/// <summary>
/// Each LateUpdate this copies the target's position and rotation. Without a target, it can hold
/// the target's last known pose instead.
/// </summary>
public class FollowTransformAndRotation : MonoBehaviour
{
    [SerializeField]
    Vector3 _offset = Vector3.zero;
    [SerializeField]
    Transform _target;
    [SerializeField]
    private bool _followToLastPosition;

    [SerializeField]
    private bool localOffset;

    private Vector3 _lastKnownPosition;
    private Quaternion _lastKnownRotation;
    private bool _hasLastKnownPosition;
    private bool _hasReachedLastPosition;
    private Vector3 _initialOffset;

    public Transform Target
    {
        get => _target;
        set => _target = value;
    }

    public void SetOffset(Vector3 offset)
    {
        _offset = offset;

        // Update the world-space offset if we have a target
        if (_target != null)
        {
            // Stored in the target's local frame so that LateUpdate can rotate it along with the
            // target. With no target, the offset is kept as given.
            _initialOffset = Quaternion.Inverse(_target.rotation) * offset;
        }
        else
        {
            _initialOffset = offset;
        }
    }

    void LateUpdate()
    {
        if (_target != null)
        {
            // Cleared so that holding the last pose starts again if the target is lost later.
            _hasReachedLastPosition = false;

            // Calculate the world space offset based on the target's initial rotation
            Vector3 worldOffset = _target.rotation * _initialOffset;

            // Store the last known position and rotation
            _lastKnownPosition = _target.position + worldOffset;
            _lastKnownRotation = _target.rotation;
            // The last known position uses the stored offset, even when localOffset later moves
            // this transform differently.
            _hasLastKnownPosition = true;

            // Apply the target's current position with the world space offset
            transform.position = _target.position + worldOffset;

            // Apply the target's current rotation
            transform.rotation = _target.rotation;

            // When using local offset, update the position based on the current rotation
            if (localOffset)
            {
                // Apply rotation to the offset relative to the parent's orientation
                Vector3 relativeOffset = _target.TransformDirection(_offset);

                // Apply the relative offset to the position
                transform.position = _target.position + relativeOffset;
            }
        }
        else if (_followToLastPosition && _hasLastKnownPosition && !_hasReachedLastPosition)
        {
            // Check if we've reached the last known position
            if ((transform.position - _lastKnownPosition).sqrMagnitude <= 0.0001f)
            {
                // Within 0.01 units (squared distance 0.0001) the transform is no longer written.
                _hasReachedLastPosition = true;
                return;
            }

            // While this transform is detached move to last known position
            transform.position = _lastKnownPosition;
            transform.rotation = _lastKnownRotation;
        }
    }
}
