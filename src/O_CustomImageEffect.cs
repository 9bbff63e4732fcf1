/*
 * Passes each rendered frame through the assigned material, or copies it unchanged when none is
 * set, also in edit mode.
 */
using UnityEngine;

[ExecuteAlways]
public class O_CustomImageEffect : MonoBehaviour
{
    public Material imageEffect;

    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        if(null != imageEffect)
        {
            Graphics.Blit(src, dest, imageEffect);
        }
        else
        {
            Graphics.Blit(src, dest);
        }
    }
}
