// Stand-in for the outline asset's MeshProcessor: a copy of the mesh whose normals are averaged across vertices that share a
// position, so an outline pushed out along the normals stays closed at hard edges.
using System.Collections.Generic;
using UnityEngine;

public static class MeshProcessor
{
    public static Mesh processForOutlineMesh(Mesh mesh)
    {
        var vertices = mesh.vertices;
        var triangles = mesh.triangles;
        var sums = new Dictionary<Vector3, Vector3>();
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
            var face = Vector3.Cross(b - a, c - a).normalized;
            foreach (var p in new[] { a, b, c })
                sums[p] = (sums.TryGetValue(p, out var s) ? s : Vector3.zero) + face;
        }
        var normals = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
            normals[i] = sums.TryGetValue(vertices[i], out var n) ? n.normalized : Vector3.up;
        var result = new Mesh { name = mesh.name + " (outline)" };
        result.vertices = vertices;
        result.triangles = triangles;
        result.normals = normals;
        return result;
    }
}
