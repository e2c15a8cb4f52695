/*
 * Drives a first-person dev-room operator through a CharacterController. Each frame, Update reads
 * keyboard and mouse and switches between a locked-cursor look mode and a visible-cursor UI mode.
 * In look mode it applies mouse look, walking with gravity and jumping, and a forward raycast that
 * activates a DevRoomNavigationTarget. LockCursor and SetUiInputMode keep uiInputMode and
 * cursorLocked opposite to each other, and ShouldRouteWorldInteraction requires look mode with no
 * UI under the pointer. Configure and ConfigurePhysicalProfile set the camera, the reset pose and
 * the capsule, and ResetToEntrance teleports back to that pose.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterController))]
    public sealed class DevRoomOperatorController : MonoBehaviour
    {
        /// <summary>
        /// Exposed through AuthorityClassification, alongside OwnsCombatAuthority, which always
        /// returns false.
        /// </summary>
        public const string AuthorityBoundary =
            "DEV_ROOM_INSPECTION_TOOLING_ONLY_NO_ARENA_COMBAT_AUTHORITY";

        public const float DefaultMovementSpeed = 7.0f;
        public const float DefaultSprintMultiplier = 2.4f;
        public const float DefaultMouseSensitivity = 2.0f;

        [SerializeField] private float movementSpeed = DefaultMovementSpeed;
        [SerializeField] private float sprintMultiplier = DefaultSprintMultiplier;
        [SerializeField] private float mouseSensitivity = DefaultMouseSensitivity;
        /// <summary>
        /// Negative, so adding gravity times deltaTime to verticalVelocity each Move call pulls the
        /// operator down.
        /// </summary>
        [SerializeField] private float gravity = -20.0f;
        [SerializeField] private float jumpSpeed = 3.2f;
        [SerializeField] private float interactionDistance = 5.5f;
        [SerializeField] private bool captureCursorOnStart = true;
        [SerializeField] private Camera viewCamera;
        [SerializeField] private Vector3 entrancePosition;
        [SerializeField] private Vector3 entranceEulerAngles;
        /// <summary>
        /// Camera pitch in degrees, applied as the camera's local X rotation, while yaw lives on
        /// this transform. ApplyMouseLook clamps it to the range -85 to 85.
        /// </summary>
        [SerializeField] private float pitch;
        [SerializeField] private bool cursorLocked;
        [SerializeField] private bool uiInputMode;
        /// <summary>
        /// When true, Update returns before reading any input, so another component can drive the
        /// public methods instead.
        /// </summary>
        [SerializeField] private bool externalProductInput;

        private CharacterController characterController;
        /// <summary>
        /// Carried between Move calls so that falls and jumps build up over several frames.
        /// </summary>
        private float verticalVelocity;

        public Camera ViewCamera => viewCamera;
        public float MovementSpeed => movementSpeed;
        public float SprintMultiplier => sprintMultiplier;
        public float MouseSensitivity => mouseSensitivity;
        public Vector3 EntrancePosition => entrancePosition;
        public Vector3 EntranceEulerAngles => entranceEulerAngles;
        public bool CursorLocked => cursorLocked;
        public bool UiInputMode => uiInputMode;
        public string InputMode => uiInputMode ? "UI_CURSOR" : "FIRST_PERSON";
        public bool OwnsCombatAuthority => false;
        public bool ExternalProductInput
        {
            get => externalProductInput;
            set => externalProductInput = value;
        }
        public string AuthorityClassification => AuthorityBoundary;

        /// <summary>
        /// Raised with true for UI mode and false for look mode, on every call even when the mode
        /// does not change.
        /// </summary>
        public event System.Action<bool> UiInputModeChanged;

        /// <summary>
        /// Splits the euler angles: y yaws the body, x becomes the camera pitch, and z is dropped.
        /// The camera must not be null, because its transform is written directly.
        /// </summary>
        public void Configure(Camera camera, Vector3 resetPosition, Vector3 resetEulerAngles)
        {
            viewCamera = camera;
            entrancePosition = resetPosition;
            entranceEulerAngles = resetEulerAngles;
            transform.SetPositionAndRotation(resetPosition, Quaternion.Euler(0.0f, resetEulerAngles.y, 0.0f));
            pitch = resetEulerAngles.x;
            camera.transform.localRotation = Quaternion.Euler(pitch, 0.0f, 0.0f);
        }

        public void ConfigurePhysicalProfile(
            float height,
            float radius,
            float stepOffset,
            float speed,
            float gravityAcceleration,
            float interactionRange,
            bool captureOnStart)
        {
            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }

            characterController.height = height;
            characterController.radius = radius;
            // Centring at half height puts the capsule's base at the transform origin.
            characterController.center = new Vector3(0.0f, height * 0.5f, 0.0f);
            // Caps the step below half the height. For example, height 1.8 with stepOffset 1.0
            // gives 0.882.
            characterController.stepOffset = Mathf.Min(stepOffset, height * 0.49f);
            movementSpeed = speed;
            gravity = gravityAcceleration;
            interactionDistance = interactionRange;
            captureCursorOnStart = captureOnStart;
        }

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
            if (viewCamera == null)
            {
                viewCamera = GetComponentInChildren<Camera>(true);
            }

            // A zero vector counts as unset, so an entrance at the world origin is replaced by the
            // current position and yaw.
            if (entrancePosition == default)
            {
                entrancePosition = transform.position;
                entranceEulerAngles = new Vector3(pitch, transform.eulerAngles.y, 0.0f);
            }
        }

        private void Start()
        {
            if (captureCursorOnStart)
            {
                LockCursor();
            }
            else
            {
                SetUiInputMode(true);
            }
        }

        private void Update()
        {
            if (externalProductInput)
            {
                return;
            }

            // Escape only enters UI mode, while Tab toggles. Because of the else-if, Escape wins
            // when both keys are pressed in the same frame.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetUiInputMode(true);
            }
            else if (Input.GetKeyDown(KeyCode.Tab))
            {
                ToggleUiInputMode();
            }

            if (Input.GetKeyDown(KeyCode.R))
            {
                ResetToEntrance();
            }

            // Computed once so that the mode switch and the interaction check see the same answer.
            var pointerOverUi = IsPointerOverUi();
            // A left click that is not over UI returns to look mode. The early return stops that
            // same click from triggering an interaction.
            if (uiInputMode || !cursorLocked)
            {
                if (Input.GetMouseButtonDown(0) && !pointerOverUi)
                {
                    SetUiInputMode(false);
                }

                return;
            }

            ApplyMouseLook(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            Move(
                Input.GetAxisRaw("Horizontal"),
                Input.GetAxisRaw("Vertical"),
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

            // Both E and a left click interact. TryActivateNavigation repeats the routing check on
            // its own.
            if ((Input.GetKeyDown(KeyCode.E) || Input.GetMouseButtonDown(0)) &&
                ShouldRouteWorldInteraction(pointerOverUi))
            {
                TryActivateNavigation();
            }
        }

        public void ApplyMouseLook(float mouseX, float mouseY)
        {
            // Yaw turns the whole body, but pitch turns only the camera, so Move stays horizontal.
            // For example, mouseY 10 at sensitivity 2 takes pitch from 0 to -20.
            transform.Rotate(Vector3.up, mouseX * mouseSensitivity, Space.Self);
            pitch = Mathf.Clamp(pitch - mouseY * mouseSensitivity, -85.0f, 85.0f);
            if (viewCamera != null)
            {
                viewCamera.transform.localRotation = Quaternion.Euler(pitch, 0.0f, 0.0f);
            }
        }

        public void SetSourceHeading(int heading)
        {
            // The mask wraps any int, negatives included, into 0 to 511 over a full turn. For
            // example, 128 gives 90°, and -1 becomes 511, which gives about 359.3°.
            var normalized = heading & 511;
            transform.rotation = Quaternion.Euler(0.0f, normalized * 360.0f / 512.0f, 0.0f);
        }

        public void Move(float horizontal, float vertical, bool sprint)
        {
            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }

            var movement = transform.right * horizontal + transform.forward * vertical;
            // Flattened so that movement stays horizontal. Diagonal input (1, 1) is normalised to
            // length 1, and analog values below 1 are kept as they are.
            movement.y = 0.0f;
            if (movement.sqrMagnitude > 1.0f)
            {
                movement.Normalize();
            }

            var currentSpeed = movementSpeed * (sprint ? sprintMultiplier : 1.0f);
            // On the ground, a small steady downward speed replaces the accumulated fall, so the
            // controller keeps pressing into the floor.
            if (characterController.isGrounded && verticalVelocity < 0.0f)
            {
                verticalVelocity = -2.0f;
            }
            // Space is read here directly, so it applies even when another caller invokes Move.
            if (characterController.isGrounded && Input.GetKeyDown(KeyCode.Space))
            {
                verticalVelocity = jumpSpeed;
            }
            verticalVelocity += gravity * Time.deltaTime;
            var velocity = movement * currentSpeed + Vector3.up * verticalVelocity;
            // The velocity is in units per second, so it is scaled by deltaTime to get this
            // frame's displacement.
            characterController.Move(velocity * Time.deltaTime);
        }

        /// <summary>
        /// Returns false when there is no camera, routing is blocked, nothing is hit within
        /// interactionDistance, no target sits on the hit collider or its parents, or Activate
        /// itself returns false. Trigger colliders count as hits.
        /// </summary>
        public bool TryActivateNavigation()
        {
            if (viewCamera == null || !ShouldRouteWorldInteraction(IsPointerOverUi()))
            {
                return false;
            }

            var ray = new Ray(viewCamera.transform.position, viewCamera.transform.forward);
            if (!Physics.Raycast(
                    ray,
                    out var hit,
                    interactionDistance,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Collide))
            {
                return false;
            }

            var target = hit.collider.GetComponentInParent<DevRoomNavigationTarget>();
            return target != null && target.Activate();
        }

        public void LockCursor()
        {
            uiInputMode = false;
            cursorLocked = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            UiInputModeChanged?.Invoke(false);
        }

        /// <summary>
        /// Same as SetUiInputMode(true), so it also raises UiInputModeChanged.
        /// </summary>
        public void UnlockCursor() => SetUiInputMode(true);

        public void SetUiInputMode(bool enabled)
        {
            uiInputMode = enabled;
            cursorLocked = !enabled;
            Cursor.lockState = enabled ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = enabled;
            UiInputModeChanged?.Invoke(enabled);
        }

        public void ToggleUiInputMode() => SetUiInputMode(!uiInputMode);

        public bool ShouldRouteWorldInteraction(bool pointerOverUi)
        {
            return cursorLocked && !uiInputMode && !pointerOverUi;
        }

        /// <summary>
        /// Returns false when there is no EventSystem. Otherwise it checks IsPointerOverGameObject,
        /// then falls back to a full UI raycast at the mouse position, where any hit counts. Each
        /// call allocates a new list.
        /// </summary>
        public bool IsPointerOverUi()
        {
            var eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                return false;
            }

            if (eventSystem.IsPointerOverGameObject())
            {
                return true;
            }

            var data = new PointerEventData(eventSystem) { position = Input.mousePosition };
            var results = new List<RaycastResult>();
            eventSystem.RaycastAll(data, results);
            return results.Count > 0;
        }

        public void ResetToEntrance()
        {
            if (characterController == null)
            {
                characterController = GetComponent<CharacterController>();
            }

            // The controller is disabled during the teleport so it does not keep its old position,
            // and its earlier enabled state is restored afterwards.
            var wasEnabled = characterController.enabled;
            characterController.enabled = false;
            transform.SetPositionAndRotation(
                entrancePosition,
                Quaternion.Euler(0.0f, entranceEulerAngles.y, 0.0f));
            pitch = entranceEulerAngles.x;
            if (viewCamera != null)
            {
                viewCamera.transform.localRotation = Quaternion.Euler(pitch, 0.0f, 0.0f);
            }
            // Clears any fall or jump speed so it is not carried past the reset.
            verticalVelocity = 0.0f;
            characterController.enabled = wasEnabled;
        }
    }
}
