/*
 * Wraps a MeshRenderer and MeshFilter whose mesh is replaced as a whole and destroyed when
 * dropped, and stores it in a compact stream. SerializeOverlay writes two material slots and then
 * a count word that packs the vertex count, a normals flag and the topology. After that come the
 * vertices, the normals reduced to one vector plus one sign per vertex, and 16-bit indices.
 * DeserializeOverlay reads the same order back and rebuilds the mesh through NewMesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.Deserial;
using VRSketch4.Serial;

namespace VRSketch4
{
    public class O_Mesh : Overlay
    {
        MeshRenderer mesh_renderer;
        MeshFilter mesh_filter;

        internal override void InitResources()
        {
            mesh_renderer = GetComponent<MeshRenderer>();
            mesh_renderer.receiveShadows = false;
            mesh_filter = GetComponent<MeshFilter>();
        }

        internal override void FreeResources()
        {
            // The filter is cleared before the mesh is destroyed so it never holds a destroyed
            // mesh.
            var mesh = mesh_filter.sharedMesh;
            if (mesh != null)
            {
                mesh_filter.sharedMesh = null;
                mesh.DestroyMesh();
            }
        }

        /// <summary>
        /// The new mesh is installed before the old one is destroyed; passing mat2 gives two
        /// material slots, otherwise one.
        /// </summary>
        public Mesh NewMesh(Material mat, Material mat2=null)
        {
            var old_mesh = mesh_filter.sharedMesh;
            var new_mesh = new Mesh();
            mesh_filter.sharedMesh = new_mesh;
            if (old_mesh != null)
                old_mesh.DestroyMesh();

            if (mat2 == null)
                mesh_renderer.sharedMaterials = new[] { mat };
            else
                mesh_renderer.sharedMaterials = new[] { mat, mat2 };
            return new_mesh;
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            // Gives the next overlay in ovlist one blink material per submesh, chosen by that
            // submesh's topology.
            var on_next = ovlist.NextOverlay<O_Mesh>(this);

            var mesh = on_next.mesh_filter.mesh;
            var mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mesh.subMeshCount; i++)
                mats[i] = execute_op.GetBlinkMat(mesh.GetTopology(i), overlay_for_removal);
            on_next.mesh_renderer.sharedMaterials = mats;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            var mats = mesh_renderer.sharedMaterials;
            // Both slots are written even with one material, so the reader can always read two.
            ser.AddPlainOrSilhouetteMat(mats.GetValueOrDefault(0));
            ser.AddPlainOrSilhouetteMat(mats.GetValueOrDefault(1));

            Vector3[] vertices, normals;
            MeshTopology topology;
            int[] triangles;
            // Meshes using the NoteLines material are written as their skeleton line with no
            // normals instead of as raw mesh data.
            if (mats[0].shader != SceneLoader.Get<NoteLines>().materialPrefab.shader)
            {
                var mesh = mesh_filter.sharedMesh;
                vertices = mesh.vertices;
                normals = mesh.normals;
                topology = mesh.GetTopology(0);
                triangles = mesh.GetIndices(0);
            }
            else
            {
                var mesh = mesh_filter.sharedMesh;
                NoteLines.BrokenLineRenderer.GetSkeletonLine(mesh, out vertices, out triangles);
                normals = new Vector3[0];
                topology = MeshTopology.Lines;
            }

            // More than 65535 vertices or indices cannot be stored in 16 bits, so an empty mesh is
            // written: count 0 reads back as no vertices, no normals, topology 0 and no indices.
            if (vertices.Length > ushort.MaxValue || triangles.Length > ushort.MaxValue)
            {
                ser.Add(0f);    /* invalid vertices_count */
                ser.AddUShort(0);    /* invalid index_count */
            }
            else
            {
                // Bits 0-15 hold the vertex count, bit 16 says normals follow, and bits 20 and up
                // hold the topology; 100 vertices with normals as Lines (3) give 100 | 0x10000 | 3
                // << 20 = 0x310064.
                int count_word = vertices.Length;
                if (normals.Length > 0 && normals.Length == vertices.Length)
                    count_word |= 0x10000;
                Debug.Assert((int)topology >= 0 && (int)topology <= 0x7ff);
                count_word |= ((int)topology) << 20;

                ser.Add((float)count_word);
                foreach (var v in vertices)
                    ser.Add(v);
                if ((count_word & 0x10000) != 0)
                {
                    // Only the sign of each normal relative to the first is kept, so normals come
                    // back as +n0 or -n0.
                    var n0 = normals[0];
                    ser.Add(n0);    /* first normal is a full Vector3 */
                    for (int i = 1; i < vertices.Length; i++)
                        ser.AddSByte((SByte)(Vector3.Dot(normals[i], n0) < 0 ? -1 : 1));     /* following normals are just signed bits */
                }
                ser.AddUShort((UInt16)triangles.Length);
                foreach (var ix in triangles)
                    ser.AddUShort((UInt16)ix);
            }
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            var mat = deser.NextPlainOrSilhouetteMat();
            var mat2 = deser.NextPlainOrSilhouetteMat();

            var mesh = NewMesh(mat, mat2);

            int count_word = deser.NextInt();
            // The vertex count is masked to 16 bits so the normals flag and topology bits stay out
            // of it.
            var topology = (MeshTopology)(count_word >> 20);

            var vertices = new Vector3[count_word & 0xffff];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = deser.NextVector3();
            mesh.vertices = vertices;

            if ((count_word & 0x10000) != 0)
            {
                var n0 = deser.NextVector3();
                // The vertex array is filled again with normals: n0 first, then n0 times each
                // stored sign of +1 or -1.
                vertices[0] = n0;
                for (int i = 1; i < vertices.Length; i++)
                    vertices[i] = n0 * deser.NextSByte();
                mesh.normals = vertices;
            }

            /* 'triangles' may be invalid for this 'topology' but it shouldn't matter */
            int[] triangles = new int[deser.NextUShort()];   /* 0..65535 */
            for (int i = 0; i < triangles.Length; i++)
                triangles[i] = deser.NextUShort();
            // Indices go to submesh 0 with the stored topology.
            mesh.SetIndices(triangles, topology, 0);
        }
    }
}
