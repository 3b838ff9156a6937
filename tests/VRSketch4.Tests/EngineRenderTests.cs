using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[Collection("Engine")]
public class EngineRenderTests
{
    static GameObject Box(Vector3 pos, Quaternion rot, Vector3 scale, int layer = 0)
    {
        var go = new GameObject("box");
        go.layer = layer;
        go.transform.position = pos;
        go.transform.rotation = rot;
        go.transform.localScale = scale;
        go.AddComponent<BoxCollider>();
        return go;
    }

    static void Near(float expected, float actual) => Assert.True(Math.Abs(expected - actual) < 1e-3f, $"{expected} != {actual}");

    [Fact]
    public void RaycastAndSphereCastHitNearestActiveCollider()
    {
        var farther = Box(new Vector3(50, 0, 10), Quaternion.identity, Vector3.one);
        var nearest = Box(new Vector3(50, 0, 5), Quaternion.Euler(0, 90, 0), new Vector3(2, 1, 1));   // local x (2 wide) along world z
        var inactive = Box(new Vector3(50, 0, 2), Quaternion.identity, Vector3.one);
        inactive.SetActive(false);
        var other_layer = Box(new Vector3(50, 0, 3), Quaternion.identity, Vector3.one, 9);
        var tilted = Box(new Vector3(60, 0, 0), Quaternion.Euler(0, 0, 30), new Vector3(4, 1, 4));
        try
        {
            Assert.True(Physics.Raycast(new Ray(new Vector3(50, 0, 0), Vector3.forward), out RaycastHit hit, 100, ~(1 << 9)));
            Assert.Same(nearest.GetComponent<BoxCollider>(), hit.collider);
            Near(4f, hit.distance);
            Near(4f, hit.point.z);
            Near(-1f, hit.normal.z);

            // The top face of a box turned 30 degrees about z: normal (-sin 30, cos 30, 0), plane 0.5 from the centre.
            Assert.True(Physics.Raycast(new Vector3(60, 10, 0), Vector3.down, out hit));
            Near(10f - 0.5f / Mathf.Cos(30 * Mathf.Deg2Rad), hit.distance);
            Near(-0.5f, hit.normal.x);
            Near(Mathf.Cos(30 * Mathf.Deg2Rad), hit.normal.y);

            // A sphere of radius 0.25 going down first touches the top face along its normal.
            Assert.True(Physics.SphereCast(new Vector3(60, 10, 0), 0.25f, Vector3.down, out hit, 20f));
            Near(10f - (0.5f + 0.25f) / Mathf.Cos(30 * Mathf.Deg2Rad), hit.distance);
            Assert.False(Physics.Raycast(new Vector3(50, 0, 0), Vector3.back, 100f));
        }
        finally
        {
            foreach (var go in new[] { farther, nearest, inactive, other_layer, tilted })
                go.GetComponent<BoxCollider>().enabled = false;
        }
    }

    struct Tri { public int a, b, c; }

    [Fact]
    public void MeshKeepsIndicesPerSubmeshAndComputesBounds()
    {
        var mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-1, 0, 2), new Vector3(3, 1, 2), new Vector3(0, -2, 5), new Vector3(1, 1, 1) };
        mesh.subMeshCount = 2;
        mesh.SetIndices(new[] { 0, 1, 2 }, MeshTopology.Triangles, 0);
        mesh.SetIndices(new[] { 2, 3, 3, 0 }, MeshTopology.Lines, 1);
        mesh.SetIndices(new[] { 0, 1, 3, 1, 2, 3 }, MeshTopology.Triangles, 0);   // replacing submesh 0 keeps submesh 1

        Assert.Equal(new[] { 2, 3, 3, 0 }, mesh.GetIndices(1));
        Assert.Equal(MeshTopology.Lines, mesh.GetTopology(1));
        Assert.Equal(new[] { 0, 1, 3, 1, 2, 3 }, mesh.GetIndices(0));
        mesh.RecalculateBounds();
        Assert.Equal(new Vector3(-1, -2, 1), mesh.bounds.min);
        Assert.Equal(new Vector3(3, 1, 5), mesh.bounds.max);

        // Index data written in triangle units through a 32-bit index buffer, then described by a submesh.
        mesh.SetIndexBufferParams(9, IndexFormat.UInt32);
        mesh.SetIndexBufferData(new[] { new Tri { a = 3, b = 2, c = 1 }, new Tri { a = 0, b = 1, c = 2 } }, 1, 2, 1);
        mesh.SetSubMesh(0, new SubMeshDescriptor(6, 3), MeshUpdateFlags.DontRecalculateBounds);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.GetIndices(0));
        Assert.Equal(3, mesh.GetSubMesh(0).indexCount);
    }

    [Fact]
    public void TexturePngRoundTrip()
    {
        var tex = new Texture2D(3, 2);
        var px = new Color[6];
        for (int i = 0; i < 6; i++)
            px[i] = new Color32((byte)(i * 40), (byte)(255 - i * 30), (byte)(i * 7), (byte)(100 + i));
        tex.SetPixels(px);
        var back = new Texture2D(1, 1);
        Assert.True(back.LoadImage(tex.EncodeToPNG()));
        Assert.Equal(3, back.width);
        Assert.Equal(2, back.height);
        Assert.Equal(Array.ConvertAll(px, c => (Color32)c), back.GetPixels32());
    }

    [Fact]
    public void MicrophoneClipFillsFromWavAtRealRate()
    {
        // 8000 Hz mono 16-bit ramp; the clip asks for 16000 Hz, so every other sample is interpolated.
        string path = Path.Combine(Path.GetTempPath(), "render_test_mic.wav");
        var samples = new short[8000];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(i * 4);
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2);
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
        }
        Microphone.inputWavFile = path;
        try
        {
            var clip = Microphone.Start(null, true, 2, 16000);
            Assert.Equal(32000, clip.samples);
            Thread.Sleep(300);
            int pos = Microphone.GetPosition(null);
            Assert.InRange(pos, 16000 * 0.25, 16000 * 0.9);
            Assert.True(Microphone.IsRecording(null));
            var buf = new float[1000];
            clip.GetData(buf, 1000);
            Assert.Equal(500 * 4 / 32768f, buf[0], 5);
            Assert.Equal((500 * 4 + 2) / 32768f, buf[1], 5);
            Microphone.End(null);
            Assert.False(Microphone.IsRecording(null));
        }
        finally
        {
            Microphone.inputWavFile = null;
            File.Delete(path);
        }
    }
}
