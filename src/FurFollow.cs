/*
 * Makes a wool mesh follow a cloth-simulated cape, and gives the cape a back-facing inner lining.
 * Setup stores the cape renderer, the owned wool mesh and a per-vertex mapping, then builds the
 * lining. Each LateUpdate bakes the posed cape and writes its vertices into the lining. It then
 * rebuilds every wool vertex from a cape triangle.
 */
using System.Linq;
using UnityEngine;

namespace GeorgianArmorSet
{
    /// <summary>
    /// The high order number runs this LateUpdate after default-ordered scripts, so it reads the
    /// cape after they have moved it.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class FurFollow : MonoBehaviour
    {
        private SkinnedMeshRenderer cage;
        private Mesh target;
        private Mesh baked;
        private Mesh inner;
        private float[] map;
        private Vector3[] vertices;

        public void Setup(SkinnedMeshRenderer source, Mesh mesh, float[] mapping)
        {
            cage = source;
            target = mesh;
            map = mapping;
            baked = new Mesh();
            // The mapping holds six floats per wool vertex: three cape vertex indices, two edge
            // weights and a normal offset.
            vertices = new Vector3[map.Length / 6];
            inner = Instantiate(source.sharedMesh);
            inner.name = "Nabadi inner lining";
            for (int s = 0; s < inner.subMeshCount; s++)
            {
                int[] triangles = inner.GetTriangles(s);
                // Swapping the first and third index of each triangle reverses its winding, so the
                // copy's faces point inward.
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int t = triangles[i];
                    triangles[i] = triangles[i + 2];
                    triangles[i + 2] = t;
                }
                inner.SetTriangles(triangles, s);
            }
            GameObject lining = new GameObject("Nabadi inner lining");
            lining.layer = source.gameObject.layer;
            lining.transform.SetParent(transform, false);
            lining.AddComponent<MeshFilter>().sharedMesh = inner;
            lining.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
        }

        private void LateUpdate()
        {
            if (!cage || !target) return;
            cage.BakeMesh(baked);
            Vector3[] v = baked.vertices;
            inner.vertices = v;
            // Normals are flipped to match the reversed winding of the lining.
            inner.normals = baked.normals.Select(n => -n).ToArray();
            inner.RecalculateBounds();
            for (int i = 0; i < vertices.Length; i++)
            {
                int q = i * 6;
                Vector3 a = v[(int)map[q]];
                Vector3 b = v[(int)map[q + 1]];
                Vector3 c = v[(int)map[q + 2]];
                // With weights 0.5 and 0 and an offset of 0.01, the vertex lands halfway along
                // edge a–b and is pushed 0.01 along the triangle's unit normal.
                vertices[i] = a + (b - a) * map[q + 3] + (c - a) * map[q + 4] + (Vector3.Cross(b - a, c - a).normalized * map[q + 5]);
            }
            target.vertices = vertices;
            target.RecalculateNormals();
            target.RecalculateBounds();
        }

        /// <summary>
        /// Setup hands over all three meshes, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (baked) Destroy(baked);
            if (target) Destroy(target);
            if (inner) Destroy(inner);
        }
    }
}
