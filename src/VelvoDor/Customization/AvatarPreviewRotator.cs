/*
 * Turns a preview model around the world up axis. It spins slowly on its own each frame and
 * follows horizontal pointer drags on this UI element. The idle spin pauses between begin-drag and
 * end-drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace VelvoDor.Customization
{
    public class AvatarPreviewRotator : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] private Transform target;
        [SerializeField] private float dragSensitivity = 0.35f;
        [SerializeField] private float idleSpinSpeed = 8f;
        [SerializeField] private bool spinWhenIdle = true;

        private bool dragging;

        private void Reset()
        {
            idleSpinSpeed = 8f;
            dragSensitivity = 0.35f;
        }

        private void Update()
        {
            if (target == null || dragging || !spinWhenIdle)
            {
                return;
            }

            // Scaled by deltaTime, so idleSpinSpeed is in degrees per second.
            target.Rotate(Vector3.up, idleSpinSpeed * Time.deltaTime, Space.World);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            dragging = true;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (target == null)
            {
                return;
            }

            // Dragging right gives a negative angle. A 20-pixel drag at 0.35 turns the model 7
            // degrees, per event and not scaled by frame time.
            target.Rotate(Vector3.up, -eventData.delta.x * dragSensitivity, Space.World);
        }

        /// <summary>
        /// Swaps which model is turned. A null target stops both the idle spin and drag rotation.
        /// </summary>
        public void SetTarget(Transform t)
        {
            target = t;
        }
    }
}
