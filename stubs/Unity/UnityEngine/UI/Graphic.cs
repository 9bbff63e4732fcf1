// Stand-in for uGUI's graphics: Graphic, MaskableGraphic, Image and the legacy Text. They keep what is set on them; nothing is drawn.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Keeps color, raycastTarget and material; canvas is the nearest enabled Canvas above.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>Keeps its sprite, image type, fill amount (clamped to 0..1) and aspect settings.</summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
    }

    /// <summary>The legacy uGUI text: keeps its string.</summary>
    public class Text : MaskableGraphic
    {
        [SerializeField] private string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
