using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// A custom warehouse: the loaded model, at the place it has in the world when chosen, shown
    /// instead of the standard warehouse (faces only, in their material colours; edges are never
    /// shown). DumpNew writes the model's faces to a new file in the data folder, Reload shows
    /// the new (or else the current) file; the user then confirms (ConfirmNewFile: the new file
    /// becomes the current one, the previous one is removed later by RemoveOldFile) or declines
    /// (RemoveNewFile). The current file's name is kept in the registry ("unity_custom_warehouse")
    /// by StoreUpdatedRegistry. The file also keeps the sun direction of the moment, which the
    /// warehouse then uses.
    /// </summary>
    public static class CustomWarehouse
    {
        const string REGISTRY_KEY = "unity_custom_warehouse";
        const string FILE_MAGIC = "VRSKCWH1";
        const int MAX_VERTICES_PER_MESH = 65000;

        static string current_file;     // shown, and in the registry once stored
        static string new_file;         // dumped, waiting for the user's answer
        static string old_file;         // replaced or reset, removed by RemoveOldFile
        static string shown_file;
        static GameObject custom_object;

        public static bool HasGotCustomWarehouse => custom_object != null;

        public static void LoadFromRegistry(bool force_reload = false)
        {
            string name = MessageBox.ReadRegistry(REGISTRY_KEY, "");
            current_file = name == "" ? null : name;
            if (old_file == current_file)
                old_file = null;
            if (force_reload || shown_file != current_file)
                Show(current_file);
        }

        public static void StoreUpdatedRegistry()
        {
            MessageBox.WriteRegistry(REGISTRY_KEY, current_file ?? "");
        }

        /// <summary>Writes the current model, as it is placed in the world now, to a new file.</summary>
        public static void DumpNew(bool with_textures)
        {
            RemoveNewFile();
            string name = "custom_warehouse_" + DateTime.Now.Ticks + ".bin";
            using (var writer = new BinaryWriter(File.Create(FullPath(name))))
                WriteModel(writer, SceneLoader.Get<Model>(), with_textures);
            new_file = name;
        }

        /// <summary>Shows the new file if there is one, else the current one.</summary>
        public static void Reload(bool textures)
        {
            Show(new_file ?? current_file);
        }

        public static void ConfirmNewFile()
        {
            if (new_file == null)
                return;
            if (current_file != null)
                old_file = current_file;
            current_file = new_file;
            new_file = null;
        }

        public static void RemoveNewFile()
        {
            if (new_file == null)
                return;
            if (shown_file == new_file)
                Show(null);
            DeleteFile(new_file);
            new_file = null;
        }

        /// <summary>
        /// Removes the file that a change or a reset left behind, unless it is the one in use.
        /// </summary>
        public static void RemoveOldFile()
        {
            if (old_file != null && old_file != current_file && old_file != shown_file)
                DeleteFile(old_file);
            old_file = null;
        }

        /// <summary>Shows the standard warehouse; the current file becomes the old one.</summary>
        public static void ResetStandardWarehouse()
        {
            if (current_file != null)
                old_file = current_file;
            current_file = null;
            Show(null);
        }

        static string FullPath(string name) => Path.Combine(Application.persistentDataPath, name);

        static void DeleteFile(string name)
        {
            try
            {
                File.Delete(FullPath(name));
            }
            catch (IOException e)
            {
                Debug.LogWarning("Custom warehouse file " + name + " not removed: " + e.Message);
            }
        }

        static void Show(string name)
        {
            var tableau = TableauChanger.instance;
            if (custom_object != null)
                custom_object.DestroyGameObjectImmediate();
            custom_object = null;
            shown_file = null;

            Quaternion? sun = null;
            if (name != null)
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(FullPath(name))))
                        custom_object = ReadModel(reader, tableau, out sun);
                    shown_file = name;
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException)
                {
                    Debug.LogWarning("Custom warehouse " + name + " unreadable: " + e.Message);
                }
            }
            tableau.standardWarehouse.SetActive(custom_object == null);
            SceneLoader.Get<Model>().SetCurrentFixedSunDirection(custom_object != null ? sun : null);
            Model.SetShadowProjectionMode();
        }

        /* File: magic, the sun rotation (4 floats), whether textures were asked for (they are not
         * kept: faces are written in their colours), then meshes: colour (4 floats), vertex count,
         * vertices (world coordinates), index count, triangle indices. */

        class ColorMesh
        {
            internal List<Vector3> vertices = new List<Vector3>();
            internal List<int> triangles = new List<int>();
        }

        static void WriteModel(BinaryWriter writer, Model model, bool with_textures)
        {
            writer.Write(FILE_MAGIC.ToCharArray());
            Quaternion sun = model.sun_light_transform.rotation;
            writer.Write(sun.x); writer.Write(sun.y); writer.Write(sun.z); writer.Write(sun.w);
            writer.Write(with_textures);

            var meshes = new Dictionary<Color, List<ColorMesh>>();
            if (model.geometry != null)
            {
                Matrix4x4 to_world = model.transform.localToWorldMatrix;
                using (model.geometry.WaitReadAccess())
                    AddGroup(model.geometry.topggeom, to_world, meshes);
            }

            int count = 0;
            foreach (var list in meshes.Values)
                count += list.Count;
            writer.Write(count);
            foreach (var kv in meshes)
                foreach (var cm in kv.Value)
                {
                    writer.Write(kv.Key.r); writer.Write(kv.Key.g); writer.Write(kv.Key.b); writer.Write(kv.Key.a);
                    writer.Write(cm.vertices.Count);
                    foreach (var v in cm.vertices)
                    {
                        writer.Write(v.x); writer.Write(v.y); writer.Write(v.z);
                    }
                    writer.Write(cm.triangles.Count);
                    foreach (int i in cm.triangles)
                        writer.Write(i);
                }
        }

        static void AddGroup(GroupGeometry ggeom, Matrix4x4 to_world, Dictionary<Color, List<ColorMesh>> meshes)
        {
            if (ggeom.visibility == GroupGeometry.Visibility.Hidden)
                return;
            Matrix4x4 matrix = to_world * (Matrix4x4)ggeom.matrix;
            foreach (var geom in ggeom.RenderedGeometries())
                if (geom is FaceGeometry fgeom)
                    AddFace(fgeom.fdef, ggeom, matrix, meshes);
            foreach (var child in ggeom.children)
                AddGroup(child, to_world, meshes);
        }

        static void AddFace(FaceDefinition fdef, GroupGeometry ggeom, Matrix4x4 matrix, Dictionary<Color, List<ColorMesh>> meshes)
        {
            var points = new List<Vector3>();
            List<int> triangles;
            if (fdef.custom_mesh != null)
            {
                points.AddRange(fdef.custom_mesh.points);
                triangles = new List<int>();
                // Custom mesh indices are 1-based, their sign being an edge flag.
                foreach (int t in fdef.custom_mesh.triangles)
                    triangles.Add(Mathf.Abs(t) - 1);
            }
            else
            {
                var tri = new Triangulator4(fdef.ReduceOnPlane(fdef.loop));
                AddLoop(fdef.loop, points);
                if (fdef.holes != null)
                    foreach (var hole in fdef.holes)
                    {
                        tri.AddHole(fdef.ReduceOnPlane(hole));
                        AddLoop(hole, points);
                    }
                triangles = tri.Triangulate();
            }
            if (triangles.Count < 3 || triangles.Exists(i => i < 0 || i >= points.Count))
                return;
            for (int i = 0; i < points.Count; i++)
                points[i] = matrix.MultiplyPoint(points[i]);

            // Both sides, each in its own material's colour.
            AddTriangles(meshes, FaceColor(fdef.mat1, ggeom), points, triangles, false);
            AddTriangles(meshes, FaceColor(fdef.mat2, ggeom), points, triangles, true);
        }

        static void AddLoop(FaceDefinition.Loop loop, List<Vector3> points)
        {
            for (int i = 0; i < loop.Length; i++)
                points.Add((Vector3)loop[i]);
        }

        /// <summary>Faces with the default material take their group's material, as drawn.</summary>
        static Color FaceColor(SourceMaterial mat, GroupGeometry ggeom)
        {
            if ((mat == null || mat.is_default_material) && ggeom.material != null && !ggeom.material.is_default_material)
                mat = ggeom.material;
            return mat != null ? mat.color : Color.white;
        }

        static void AddTriangles(Dictionary<Color, List<ColorMesh>> meshes, Color color,
                                 List<Vector3> points, List<int> triangles, bool reversed)
        {
            if (!meshes.TryGetValue(color, out var list))
                meshes[color] = list = new List<ColorMesh> { new ColorMesh() };
            var cm = list[list.Count - 1];
            if (cm.vertices.Count + points.Count > MAX_VERTICES_PER_MESH)
                list.Add(cm = new ColorMesh());
            int first = cm.vertices.Count;
            cm.vertices.AddRange(points);
            for (int i = 0; i + 2 < triangles.Count; i += 3)
            {
                cm.triangles.Add(first + triangles[i]);
                cm.triangles.Add(first + triangles[reversed ? i + 2 : i + 1]);
                cm.triangles.Add(first + triangles[reversed ? i + 1 : i + 2]);
            }
        }

        static GameObject ReadModel(BinaryReader reader, TableauChanger tableau, out Quaternion? sun)
        {
            if (new string(reader.ReadChars(FILE_MAGIC.Length)) != FILE_MAGIC)
                throw new InvalidDataException("not a custom warehouse file");
            sun = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            reader.ReadBoolean();   // textures are not kept

            var root = new GameObject("Custom Warehouse");
            root.transform.SetParent(tableau.warehouse.transform, true);   // vertices are in world coordinates
            var cache = new MaterialCache(tableau.customWarehouseMaterial);
            int count = reader.ReadInt32();
            for (int m = 0; m < count; m++)
            {
                var color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                var vertices = new Vector3[reader.ReadInt32()];
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                var triangles = new int[reader.ReadInt32()];
                for (int i = 0; i < triangles.Length; i++)
                    triangles[i] = reader.ReadInt32();

                var mesh = new Mesh();
                mesh.vertices = vertices;
                mesh.triangles = triangles;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                var go = new GameObject("Mesh");
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = cache.Get(color);
            }
            return root;
        }
    }
}
