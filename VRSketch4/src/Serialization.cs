using System.IO;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Writes the state of overlays (positions, rotations, colours, materials...) for other
    /// players or recordings. Every value is a float unless the method says otherwise.
    /// </summary>
    public interface ISerialization
    {
        void Add(float value);
        void Add(Vector3 value);
        void Add(Quaternion value);
        void Add(Color value);
        void AddSByte(sbyte value);
        void AddUShort(ushort value);
        void AddPlainOrSilhouetteMat(Material mat);
    }

    /// <summary>
    /// Reads back, in the same order, what ISerialization wrote.
    /// </summary>
    public interface IDeserialization
    {
        float NextFloat();
        int NextInt();
        Vector3 NextVector3();
        Quaternion NextQuaternion();
        Color NextColor();
        sbyte NextSByte();
        ushort NextUShort();
        Material NextPlainOrSilhouetteMat();
    }

    /// <summary>
    /// Materials are sent as a kind and a colour: 0 for no material, 1 for the plain material of
    /// that colour (Selection.GetMaterial) and 2 for the silhouette one.
    /// </summary>
    public static class Serialization
    {
        public const float MAT_NONE = 0, MAT_PLAIN = 1, MAT_SILHOUETTE = 2;

        public static float MaterialKind(Material mat)
        {
            if (mat == null)
                return MAT_NONE;
            var sil = SceneLoader.Get<Selection>().silhouetteShader;
            return sil != null && mat.shader == sil ? MAT_SILHOUETTE : MAT_PLAIN;
        }

        public static Material MaterialFromKind(float kind, Color color)
        {
            if (kind == MAT_SILHOUETTE)
                return Selection.GetSilhouetteMaterial(color);
            return Selection.GetMaterial(color);
        }
    }
}

namespace VRSketch4.Serial
{
    /// <summary>
    /// Little-endian bytes: 4 per float, 1 per sbyte, 2 per ushort.
    /// </summary>
    public class BinarySerialization : ISerialization
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public BinarySerialization()
        {
            writer = new BinaryWriter(stream);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }

        public void Add(float value) { writer.Write(value); }
        public void Add(Vector3 v) { Add(v.x); Add(v.y); Add(v.z); }
        public void Add(Quaternion q) { Add(q.x); Add(q.y); Add(q.z); Add(q.w); }
        public void Add(Color c) { Add(c.r); Add(c.g); Add(c.b); Add(c.a); }
        public void AddSByte(sbyte value) { writer.Write(value); }
        public void AddUShort(ushort value) { writer.Write(value); }

        public void AddPlainOrSilhouetteMat(Material mat)
        {
            float kind = Serialization.MaterialKind(mat);
            Add(kind);
            if (kind != Serialization.MAT_NONE)
                Add(ToolBase.GetMaterialColor(mat));
        }
    }
}

namespace VRSketch4.Deserial
{
    public class BinaryDeserialization : IDeserialization
    {
        readonly BinaryReader reader;

        public BinaryDeserialization(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data));
        }

        public bool AtEnd => reader.BaseStream.Position >= reader.BaseStream.Length;

        public float NextFloat() { return reader.ReadSingle(); }
        /// <summary>Integers travel as floats, exact up to 2^24.</summary>
        public int NextInt() { return (int)NextFloat(); }
        public Vector3 NextVector3() { return new Vector3(NextFloat(), NextFloat(), NextFloat()); }
        public Quaternion NextQuaternion() { return new Quaternion(NextFloat(), NextFloat(), NextFloat(), NextFloat()); }
        public Color NextColor() { return new Color(NextFloat(), NextFloat(), NextFloat(), NextFloat()); }
        public sbyte NextSByte() { return reader.ReadSByte(); }
        public ushort NextUShort() { return reader.ReadUInt16(); }

        public Material NextPlainOrSilhouetteMat()
        {
            float kind = NextFloat();
            if (kind == Serialization.MAT_NONE)
                return null;
            return Serialization.MaterialFromKind(kind, NextColor());
        }
    }
}
