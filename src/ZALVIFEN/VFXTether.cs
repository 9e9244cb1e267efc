/*
 * Lays a two-point beam between a start and an end. Initialize provides transforms to follow plus
 * starting positions, and LateUpdate copies each transform's position while it exists. Apply then
 * places this object at the start, turns it to face the end and moves the end marker and line to
 * match. If a followed transform is destroyed, its last copied position stays in use.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // A beam effect stretched between two transforms (the eye's laser to its target): follows both ends each frame,
    // keeping the last known ends when one is gone.
    public class VFXTether : MonoBehaviour
    {
        [SerializeField] private LineRenderer line;
        [SerializeField] private Transform endPoint;

        private Transform _start;
        private Transform _end;
        private Vector3 _startPosition;
        private Vector3 _endPosition;

        public void Initialize(Transform start, Transform end, Vector3 startPosition, Vector3 endPosition)
        {
            _start = start;
            _end = end;
            _startPosition = startPosition;
            _endPosition = endPosition;
            // Applied at once so the beam is right on the first frame, before LateUpdate runs.
            Apply();
        }

        private void LateUpdate()
        {
            // A destroyed Unity transform compares equal to null, so its end freezes at the last
            // copied position.
            if (_start != null)
            {
                _startPosition = _start.position;
            }
            if (_end != null)
            {
                _endPosition = _end.position;
            }
            Apply();
        }

        private void Apply()
        {
            transform.position = _startPosition;
            Vector3 toEnd = _endPosition - _startPosition;
            // Both ends at the same point give a zero vector, which LookRotation cannot turn
            // toward, so the rotation is left as it was.
            if (toEnd.sqrMagnitude > 0f)
            {
                transform.rotation = Quaternion.LookRotation(toEnd);
            }

            if (endPoint != null)
            {
                endPoint.position = _endPosition;
            }

            if (line != null)
            {
                // The line is reset to exactly two points on every Apply, so it stays two points
                // whatever it was set to before.
                line.positionCount = 2;
                line.SetPosition(0, _startPosition);
                line.SetPosition(1, _endPosition);
            }
        }
    }
}
