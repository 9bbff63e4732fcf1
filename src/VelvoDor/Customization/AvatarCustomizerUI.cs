/*
 * Drives the avatar customization panel. The arrow buttons cycle the variant of the selected slot,
 * the slot buttons choose which slot the arrows act on, and other buttons advance the skin or
 * randomize. Each action calls AvatarCustomManager and then Refresh, which redraws the labels and
 * slot tints from the manager's state. Button listeners are added once in Awake. The manager's
 * SlotChanged subscription follows OnEnable and OnDisable, so outside changes to the shown slot
 * redraw it while the panel is enabled.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelvoDor.Customization
{
    public class AvatarCustomizerUI : MonoBehaviour
    {
        [Header("Manager")]
        [SerializeField] private AvatarCustomManager manager;

        [Header("Arrows")]
        [SerializeField] private Button previousButton;
        [SerializeField] private Button nextButton;

        [Header("Labels")]
        [SerializeField] private TextMeshProUGUI slotLabel;
        [SerializeField] private TextMeshProUGUI variantLabel;
        [SerializeField] private TextMeshProUGUI counterLabel;

        [Header("Skin")]
        [SerializeField] private Button skinButton;
        [SerializeField] private TextMeshProUGUI skinLabel;

        [Header("Extras")]
        [SerializeField] private Button randomizeButton;
        [SerializeField] private GameObject panelRoot;

        [Header("Slot Selector")]
        [SerializeField] private List<Button> slotButtons = new List<Button>();
        [SerializeField] private Color activeSlotColor = new Color(1f, 0.72f, 0.2f, 1f);
        [SerializeField] private Color inactiveSlotColor = new Color(1f, 1f, 1f, 0.28f);

        /// <summary>
        /// Index of the slot the arrows and labels act on. It starts at 0 and changes only through
        /// SelectSlot.
        /// </summary>
        private int currentSlot;

        public int CurrentSlot => currentSlot;

        private void Awake()
        {
            if (manager == null)
            {
                // Falls back to any manager in the scene. If none exists, every action and Refresh
                // does nothing.
                manager = Object.FindAnyObjectByType<AvatarCustomManager>();
            }

            if (previousButton != null)
            {
                previousButton.onClick.AddListener(OnPrevious);
            }

            if (nextButton != null)
            {
                nextButton.onClick.AddListener(OnNext);
            }

            if (randomizeButton != null)
            {
                randomizeButton.onClick.AddListener(OnRandomize);
            }

            if (skinButton != null)
            {
                skinButton.onClick.AddListener(OnNextSkin);
            }

            for (int i = 0; i < slotButtons.Count; i++)
            {
                // Copying i gives each lambda its own index. A closure over the for-loop variable
                // itself would see its final value, making every button select slotButtons.Count.
                int captured = i;
                if (slotButtons[i] != null)
                {
                    slotButtons[i].onClick.AddListener(() => SelectSlot(captured));
                }
            }
        }

        private void OnEnable()
        {
            if (manager != null)
            {
                // Subscribing here rather than in Awake keeps a disabled panel from redrawing. The
                // Refresh that follows catches changes made while the panel was off.
                manager.SlotChanged += OnSlotChanged;
            }

            Refresh();
        }

        private void OnDisable()
        {
            if (manager != null)
            {
                manager.SlotChanged -= OnSlotChanged;
            }
        }

        private void OnSlotChanged(int slotIndex)
        {
            // Changes to other slots are ignored because only the current slot's labels are shown.
            if (slotIndex == currentSlot)
            {
                Refresh();
            }
        }

        public void SelectSlot(int slotIndex)
        {
            if (manager == null)
            {
                return;
            }

            // Out-of-range indices leave the current slot unchanged.
            if (slotIndex < 0 || slotIndex >= manager.SlotCount)
            {
                return;
            }

            currentSlot = slotIndex;
            Refresh();
        }

        public void OnNext()
        {
            if (manager == null)
            {
                return;
            }

            manager.Next(currentSlot);
            // Redraws here whether or not the manager also raises SlotChanged for this slot.
            Refresh();
        }

        public void OnPrevious()
        {
            if (manager == null)
            {
                return;
            }

            manager.Previous(currentSlot);
            Refresh();
        }

        public void OnNextSkin()
        {
            if (manager == null)
            {
                return;
            }

            manager.NextSkin();
            Refresh();
        }

        public void OnRandomize()
        {
            if (manager == null)
            {
                return;
            }

            manager.Randomize();
            Refresh();
        }

        public void Show()
        {
            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }

            Refresh();
        }

        public void Hide()
        {
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        public void Toggle()
        {
            if (panelRoot == null)
            {
                return;
            }

            // activeSelf is read after flipping, so Refresh runs only when the panel has just been
            // opened.
            panelRoot.SetActive(!panelRoot.activeSelf);
            if (panelRoot.activeSelf)
            {
                Refresh();
            }
        }

        public void Refresh()
        {
            if (manager == null)
            {
                return;
            }

            if (slotLabel != null)
            {
                slotLabel.text = manager.GetSlotName(currentSlot).ToUpperInvariant();
            }

            if (variantLabel != null)
            {
                variantLabel.text = manager.GetVariantName(currentSlot);
            }

            if (counterLabel != null)
            {
                int count = manager.GetVariantCount(currentSlot);
                int sel = manager.GetVariantIndex(currentSlot);
                // The counter is one-based: selection index 2 of 5 variants shows "3 / 5", and a
                // slot with no variants shows "-".
                counterLabel.text = count > 0 ? (sel + 1) + " / " + count : "-";
            }

            if (skinLabel != null)
            {
                skinLabel.text = manager.CurrentSkinName;
            }

            for (int i = 0; i < slotButtons.Count; i++)
            {
                if (slotButtons[i] == null)
                {
                    continue;
                }

                Image img = slotButtons[i].GetComponent<Image>();
                if (img != null)
                {
                    // Buttons are matched to slots by list position, so slotButtons[i] must be the
                    // button for slot i.
                    img.color = i == currentSlot ? activeSlotColor : inactiveSlotColor;
                }
            }
        }
    }
}
