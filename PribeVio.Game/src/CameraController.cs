using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.Utilities;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace PribeVio.Game
{
    /// <summary>
    /// Rotating iso camera: one-finger pan, two-finger pan + pinch + rotate,
    /// mouse and keyboard pan/zoom/rotate. Pans are clamped to the map's land; on a
    /// round planet the pivot circles the centre so the whole globe rotates.
    /// </summary>
    public sealed class CameraController : MonoBehaviour
    {
        /// <summary>
        /// Pitch limits shared by every tilt path: mouse drag and keys clamp to them; the Pitch
        /// setter does not.
        /// </summary>
        public const float MinPitch = 20f;
        public const float MaxPitch = 85f;

        private const float EdgePanSpeed = 0.3f;

        [SerializeField] private float _pitch = 50f;
        [SerializeField] private float _minDistance = 8f;
        [SerializeField] private float _maxDistance = 60f;

        private Vector3 _target;
        private float _distance = 26f;
        private float _yaw = 45f;

        private Vector2 _mapSize;

        private bool _round;
        private float _roundRadius;

        private bool _dragStartedOnUi;

        public void Initialize(GameBootstrap game)
        {
            WorldMap map = game.Village.Map;
            _mapSize = new Vector2(map.Width, map.Height);

            // The corner cell is land only on a rectangular map —
            // that is what tells the two worlds apart.
            _round = !map.IsOnPlanet(new GridPos(0, 0));
            // Pans stop four cells short of the planet's edge, measured from the centre along the
            // shorter side. On a 64x48 map that is 48 * 0.5 - 4 = 20.
            _roundRadius = Mathf.Min(map.Width, map.Height) * 0.5f - 4f;

            _target = WorldSpace.FlatFootprintCenter(game.Village.Center, 0f);

            // The whole planet must stay inside the far plane whatever the
            // pitch or zoom is at.
            Camera cam = GetComponent<Camera>();
            // Far plane sized to keep the whole planet in view.
            cam.farClipPlane = 1200f;

            Apply();
        }

        private void OnEnable() => EnhancedTouchSupport.Enable();

        private void OnDisable() => EnhancedTouchSupport.Disable();

        private void LateUpdate()
        {
            // Touch takes priority: while any finger is down, mouse and keyboard are ignored for
            // the frame.
            if (Touch.activeTouches.Count > 0)
            {
                // Touches over UI are the menus', not the camera's — and a
                // menu finger must not belong to a pan still held from before
                // it landed on a button.
                if (!TouchStartedOnUi() && !BuildController.IsDraggingGhost && !ZoneTool.IsPainting)
                    HandleTouch();
            }
            else if (GUIUtility.hotControl == 0 && !BuildController.IsDraggingGhost && !ZoneTool.IsPainting)
            {
                HandleMouseAndKeyboard();
            }

            // Clamping after input, before Apply, keeps every input path within zoom range and on
            // the map.
            _distance = Mathf.Clamp(_distance, _minDistance, _maxDistance);
            _target = ClampToMap(_target);
            Apply();
        }

        private void HandleTouch()
        {
            ReadOnlyArray<Touch> touches = Touch.activeTouches;

            if (touches.Count == 1)
            {
                Pan(touches[0].delta);
                return;
            }

            Touch a = touches[0];
            Touch b = touches[1];
            Vector2 prevA = a.screenPosition - a.delta;
            Vector2 prevB = b.screenPosition - b.delta;

            // Pinch zooms by the inverse ratio of finger spread: fingers moving from 100 px to 200
            // px apart halve the distance. The 1 px guard avoids dividing by a near-zero spread.
            float prevDist = Vector2.Distance(prevA, prevB);
            float dist = Vector2.Distance(a.screenPosition, b.screenPosition);
            if (prevDist > 1f && dist > 1f)
                _distance *= prevDist / dist;

            // Twisting two fingers turns the yaw by the angle their connecting line swept this
            // frame.
            float rotation = Vector2.SignedAngle(prevB - prevA, b.screenPosition - a.screenPosition);
            _yaw += rotation;

            // Two fingers pan by their average movement, so a pure pinch or twist barely moves the
            // target.
            Pan((a.delta + b.delta) * 0.5f);
        }

        private static bool TouchStartedOnUi()
        {
            ReadOnlyArray<Touch> touches = Touch.activeTouches;
            for (int i = 0; i < touches.Count; i++)
            {
                if (UiBlocker.Contains(touches[i].startScreenPosition))
                    return true;
            }
            return false;
        }

        private void HandleMouseAndKeyboard()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // The UI check is made only on the press frame and held for the whole drag, so a
                // drag that starts on a menu never moves the camera, even after leaving it.
                if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
                    _dragStartedOnUi = UiBlocker.Contains(mouse.position.ReadValue());

                Vector2 delta = _dragStartedOnUi ? Vector2.zero : mouse.delta.ReadValue();

                if (mouse.leftButton.isPressed)
                    Pan(delta);

                if (mouse.rightButton.isPressed)
                {
                    _yaw += delta.x * 0.25f;
                    _pitch = Mathf.Clamp(_pitch - delta.y * 0.2f, MinPitch, MaxPitch);
                }

                float scroll = mouse.scroll.ReadValue().y;
                // Each scroll notch zooms by a fixed ratio whatever the scroll magnitude: 10% in,
                // 10% out.
                if (scroll > 0f) _distance *= 0.9f;
                else if (scroll < 0f) _distance *= 1.1f;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;

            Vector2 move = Vector2.zero;
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) move.y += 1f;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) move.y -= 1f;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) move.x += 1f;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) move.x -= 1f;
            // Z and Q mirror W and A for AZERTY layouts. Holding both W and Z adds 2, which speeds
            // the pan.
            if (keyboard.zKey.isPressed) move.y += 1f;
            if (keyboard.qKey.isPressed) move.x -= 1f;
            // Keyboard speed scales with zoom and is not normalised, so a diagonal is √2 faster.
            // At distance 26 that is about 20.8 units per second.
            _target += Flat(move) * (_distance * 0.8f * Time.deltaTime);

            if (keyboard.eKey.isPressed) _yaw += 90f * Time.deltaTime;
            if (keyboard.rKey.isPressed) _yaw -= 90f * Time.deltaTime;

            float pitchInput = 0f;
            if (keyboard.tKey.isPressed || keyboard.pageUpKey.isPressed) pitchInput += 1f;
            if (keyboard.gKey.isPressed || keyboard.pageDownKey.isPressed) pitchInput -= 1f;
            if (pitchInput != 0f)
                _pitch = Mathf.Clamp(_pitch + pitchInput * 40f * Time.deltaTime, MinPitch, MaxPitch);
        }

        private void Pan(Vector2 screenDelta)
        {
            // World units per pixel scale with zoom, so the ground tracks the finger at any
            // distance: at distance 26 on a 1080 px screen, about 0.036 units per pixel.
            float worldPerPixel = _distance * 1.5f / Screen.height;
            // Subtracted so the world follows the drag, like dragging a map.
            _target -= Flat(screenDelta) * worldPerPixel;
        }

        /// <summary>Screen-aligned vector projected onto the ground plane.</summary>
        private Vector3 Flat(Vector2 v)
        {
            Quaternion yaw = Quaternion.Euler(0f, _yaw, 0f);
            return yaw * Vector3.right * v.x + yaw * Vector3.forward * v.y;
        }

        public Vector3 Target => _target;
        public float Yaw => _yaw;
        public float Distance => _distance;

        public float Pitch
        {
            get => _pitch;
            // Not clamped here; callers must keep the value within MinPitch..MaxPitch.
            set => _pitch = value;
        }

        /// <summary>
        /// Put the camera back exactly where a save left it. The target goes
        /// through the same clamp as every other pan, so a saved frame that no
        /// longer fits the map is brought back onto it.
        /// </summary>
        public void Restore(Vector3 target, float yaw, float distance)
        {
            _yaw = yaw;
            _distance = Mathf.Clamp(distance, _minDistance, _maxDistance);
            LookAt(target);
        }

        /// <summary>
        /// Screen-space pan — left, right, up, down — along the ground, for a
        /// view that is glued to the screen instead of to the world.
        /// </summary>
        public void PanScreen(Vector2 direction, float deltaTime)
        {
            // Direction is capped at length 1, so diagonals are no faster; speed scales with zoom.
            _target = ClampToMap(_target + Flat(Vector2.ClampMagnitude(direction, 1f)) * (_distance * EdgePanSpeed * deltaTime));
            Apply();
        }

        /// <summary>Pulls in a little closer so what is being talked about fills the screen.</summary>
        public void Focus(Vector3 ground, float distance)
        {
            // Only ever zooms in: a requested distance farther than the current one is ignored.
            _distance = Mathf.Clamp(Mathf.Min(_distance, distance), _minDistance, _maxDistance);
            LookAt(ground);
        }

        /// <summary>
        /// Points the look straight at <paramref name="ground"/>, clamped onto
        /// the map — which on a round planet is the whole globe rotating.
        /// </summary>
        public void LookAt(Vector3 ground)
        {
            // The target is kept on the ground plane, so the pitch and distance alone set the
            // camera height.
            _target = ClampToMap(new Vector3(ground.x, 0f, ground.z));
            Apply();
        }

        private Vector3 ClampToMap(Vector3 target)
        {
            if (_round)
            {
                Vector3 centre = new Vector3(_mapSize.x * 0.5f, 0f, _mapSize.y * 0.5f);
                // On a round map the target is clamped to a disc around the centre, not to the
                // rectangle.
                Vector3 radial = Vector3.ClampMagnitude(
                    new Vector3(target.x - centre.x, 0f, target.z - centre.z), _roundRadius);
                return centre + radial;
            }

            return new Vector3(
                Mathf.Clamp(target.x, 0f, _mapSize.x),
                0f,
                Mathf.Clamp(target.z, 0f, _mapSize.y));
        }

        private void Apply()
        {
            // Pivot offset is built before bending the target.
            Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            // The planet is bent around the pivot, so the camera is too —
            // otherwise it would orbit a point the surface no longer occupies.
            transform.SetPositionAndRotation(
                WorldSpace.Bend(_target) - rotation * Vector3.forward * _distance,
                rotation);
        }
    }
}
