/*
 * Gives each icon a point mesh of 2400 random points on a sphere of radius 0.5. The first Start
 * builds the mesh and stores it in the static field, and every later instance reuses it as its
 * shared mesh.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class PointCloudIcon : MonoBehaviour
    {
        const int nbPoints = 2400;

        static Mesh mesh;

        void Start()
        {
            if (mesh == null)
            {
                Vector3[] vertices = new Vector3[nbPoints];
                int[] elements = new int[nbPoints];

                for (int i = 0; i < vertices.Length; i++)
                {
                    var v = UnityEngine.Random.onUnitSphere * 0.5f;
                    // Flipping x whenever x*y*z is negative leaves every point with a non-negative
                    // product, so the points fill only four of the eight octants.
                    if (v.x * v.y * v.z < 0)
                        v.x = -v.x;  // make it sheared, for 3d fun
                    vertices[i] = v;
                    elements[i] = i;
                }
                mesh = new Mesh();
                mesh.vertices = vertices;
                mesh.SetIndices(elements, MeshTopology.Points, 0);
                mesh.RecalculateBounds();
            }

            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
    }
}
