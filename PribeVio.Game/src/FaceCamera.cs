using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Un panneau qui fait toujours face au joueur, en ne tournant qu'autour de la verticale.
    /// </summary>
    public sealed class FaceCamera : MonoBehaviour
    {
        private Transform _camera;

        private void LateUpdate()
        {
            if (_camera == null)
            {
                if (Camera.main == null) return;
                _camera = Camera.main.transform;
            }

            Vector3 toCamera = _camera.position - transform.position;
            toCamera.y = 0f;
            // Skipped when the camera is right above or below, where the flat direction is near
            // zero and LookRotation has no valid direction.
            if (toCamera.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toCamera);
        }
    }
}
