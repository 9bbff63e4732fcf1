/*
 * Makes an outline copy of each object in g: its mesh goes through
 * MeshProcessor.processForOutlineMesh, and the result is placed on a new object with the same
 * position, rotation and scale, using mat.
 */
using UnityEngine;

public class Demonstration_MeshProcessing : MonoBehaviour
{
    public GameObject[] g;
    public Material mat;

    void Start()
    {
        foreach(var go in g)
        {
            var mesh = MeshProcessor.processForOutlineMesh(go.GetComponent<MeshFilter>().mesh);

            GameObject created_go = new GameObject
            {
                transform = { position = go.transform.position, rotation = go.transform.rotation, localScale = go.transform.localScale },
                name = go.name + " processed outline"
            };

            MeshFilter created_go_filter = created_go.AddComponent<MeshFilter>();
            created_go_filter.mesh = mesh;
            MeshRenderer created_go_renderer = created_go.AddComponent<MeshRenderer>();
            created_go_renderer.material = mat;
            // Reading material here gives this renderer its own material instance, so each copy
            // keeps its own width; dividing by the x scale means a scale of 2 gives 0.025.
            created_go.GetComponent<MeshRenderer>().material.SetFloat("_Width", 0.05f/go.transform.localScale.x);
        }
    }
}
