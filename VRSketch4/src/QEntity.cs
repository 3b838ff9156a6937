using System;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// Cursor over the entity stream that the Plug sends as the raw data of "setentities" and
/// "addentities" (layout in the README, "Entity stream"). Each entity is a 16-byte header of four
/// little-endian int32 (type, flags, id, payload byte length) and its payload. ParseNext reads one
/// header; the Extract methods then read the current entity's payload, either as "entries" (8-byte
/// little-endian doubles, by index) or, for T_MESH, as raw bytes (by byte offset). Reads past the
/// payload return 0, so a truncated entity cannot read its neighbour.
/// </summary>
public class QEntity
{
    public const int HEADER_SIZE = 16;

    public int id;
    public int flags;
    /// <summary>
    /// Payload length in 8-byte entries (for T_MESH, the byte length divided by 8).
    /// </summary>
    public int num_entries;

    int data_start, data_length;

    /// <summary>
    /// Reads the header at pos, makes that entity current, moves pos past it and returns its type
    /// (1 line, 3 instance, 4 image, 5 face, 6 text, 7 mesh, 8 polyline). A header cut short, or
    /// a length running past the end, ends the stream: pos becomes rawdata.Length.
    /// </summary>
    public int ParseNext(byte[] rawdata, ref int pos)
    {
        if (pos + HEADER_SIZE > rawdata.Length)
        {
            pos = rawdata.Length;
            id = flags = num_entries = data_length = 0;
            data_start = pos;
            return 0;
        }
        int type = BitConverter.ToInt32(rawdata, pos);
        flags = BitConverter.ToInt32(rawdata, pos + 4);
        id = BitConverter.ToInt32(rawdata, pos + 8);
        data_length = BitConverter.ToInt32(rawdata, pos + 12);
        data_start = pos + HEADER_SIZE;
        if (data_length < 0 || data_length > rawdata.Length - data_start)
            data_length = rawdata.Length - data_start;
        num_entries = data_length / 8;
        pos = data_start + data_length;
        return type;
    }

    bool HasBytes(int byte_offset, int size) =>
        byte_offset >= 0 && byte_offset + size <= data_length;

    public double ExtractDouble(byte[] rawdata, int index)
    {
        if (index < 0 || index >= num_entries)
            return 0;
        return BitConverter.ToDouble(rawdata, data_start + 8 * index);
    }

    public int ExtractInt(byte[] rawdata, int index) => (int)ExtractDouble(rawdata, index);

    /// <summary>
    /// Entries index..index+2 as a point of the Plug (inches, z up), returned in metres with y up:
    /// (x, y, z) becomes (x, z, y) * 0.0254, like QCommand.Vec3d.
    /// </summary>
    public Vector3d ExtractVector(byte[] rawdata, int index) =>
        ExtractVector_NoScale(rawdata, index) * QCommand.SCALE;

    /// <summary>
    /// Entries index..index+2 with y and z swapped but no unit change, for directions.
    /// </summary>
    public Vector3d ExtractVector_NoScale(byte[] rawdata, int index) =>
        new Vector3d(ExtractDouble(rawdata, index),
                     ExtractDouble(rawdata, index + 2),
                     ExtractDouble(rawdata, index + 1));

    /// <summary>
    /// Entries index..index+15: a column-major matrix of the Plug, as QCommand.Matrix expects.
    /// </summary>
    public double[] ExtractTransform(byte[] rawdata, int index)
    {
        var m = new double[16];
        for (int i = 0; i < 16; i++)
            m[i] = ExtractDouble(rawdata, index + i);
        return m;
    }

    /// <summary>
    /// When flags has mask set, reads the 12 UV entries at offs (as QCommand.UVList expects) and
    /// advances offs; otherwise returns null and leaves offs alone.
    /// </summary>
    public double[] ExtractUVs(byte[] rawdata, ref int offs, int mask)
    {
        if ((flags & mask) == 0)
            return null;
        var uv = new double[12];
        for (int i = 0; i < 12; i++)
            uv[i] = ExtractDouble(rawdata, offs + i);
        offs += 12;
        return uv;
    }

    /* ---- faces: loops of signed edge ids ---- */

    /// <summary>
    /// Byte position of a face's first loop: after the normal (3), the two material indices (2)
    /// and the front and back UVs (12 each, when flags 32 and 64 say they are present).
    /// </summary>
    public int GetFirstLoopPosition()
    {
        int entries = 5;
        if ((flags & 32) != 0) entries += 12;
        if ((flags & 64) != 0) entries += 12;
        return data_start + 8 * entries;
    }

    /// <summary>
    /// Reads one loop at byte position pos: a count n, then n signed edge ids. A negative count
    /// -n marks the last loop of the face. endlist is also set when the payload ends.
    /// </summary>
    public int[] FaceNextLoop(byte[] rawdata, ref int pos, out bool endlist)
    {
        int index = IndexFromLoopPos(pos);
        int n = ExtractInt(rawdata, index);
        bool last = n < 0;
        if (last)
            n = -n;
        n = Math.Min(n, Math.Max(0, num_entries - index - 1));
        var edges = new int[n];
        for (int i = 0; i < n; i++)
            edges[i] = ExtractInt(rawdata, index + 1 + i);
        pos += 8 * (1 + n);
        endlist = last || IndexFromLoopPos(pos) >= num_entries;
        return edges;
    }

    /// <summary>
    /// The entry index of a byte position from GetFirstLoopPosition/FaceNextLoop.
    /// </summary>
    public int IndexFromLoopPos(int pos) => (pos - data_start) / 8;

    /* ---- raw access for T_MESH (byte offsets into the payload) ---- */

    public byte ExtractRawByte(byte[] rawdata, int byte_offset) =>
        HasBytes(byte_offset, 1) ? rawdata[data_start + byte_offset] : (byte)0;

    public int ExtractRawInt(byte[] rawdata, int byte_offset) =>
        HasBytes(byte_offset, 4) ? BitConverter.ToInt32(rawdata, data_start + byte_offset) : 0;

    public uint ExtractRawUInt(byte[] rawdata, int byte_offset) =>
        HasBytes(byte_offset, 4) ? BitConverter.ToUInt32(rawdata, data_start + byte_offset) : 0;

    /// <summary>
    /// Two little-endian floats.
    /// </summary>
    public Vector2 ExtractRawVec2(byte[] rawdata, int byte_offset) =>
        HasBytes(byte_offset, 8)
            ? new Vector2(BitConverter.ToSingle(rawdata, data_start + byte_offset),
                          BitConverter.ToSingle(rawdata, data_start + byte_offset + 4))
            : Vector2.zero;

    /// <summary>
    /// Three little-endian doubles, as stored (no unit change, no axis swap).
    /// </summary>
    public Vector3d ExtractRawVec3d(byte[] rawdata, int byte_offset) =>
        HasBytes(byte_offset, 24)
            ? new Vector3d(BitConverter.ToDouble(rawdata, data_start + byte_offset),
                           BitConverter.ToDouble(rawdata, data_start + byte_offset + 8),
                           BitConverter.ToDouble(rawdata, data_start + byte_offset + 16))
            : Vector3d.zero;
}
}
