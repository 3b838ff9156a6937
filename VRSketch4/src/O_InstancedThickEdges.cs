/*
 * Draws thick edges on the GPU in two shader passes per batch. The first pass draws each entry as
 * a line and writes into a shared structured buffer. The second pass reads that buffer and draws
 * each entry as an indexed quad. Each instance's BatchList owns the compute buffers and one
 * command buffer. That command buffer is re-recorded only after StartAdding marks it stale, and it
 * is attached to every camera that draws the instance. Every later DrawMeshes call just uploads
 * the model matrix. A static index buffer and a static set of all batch lists are shared by all
 * instances; the set lets the domain-unload handler release every list's buffers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRSketch4
{
    public class O_InstancedThickEdges : O_InstancedEdgesBase
    {
        /// <summary>
        /// GPU state of one instance; up_to_date is cleared by StartAdding and set once DrawMeshes
        /// has re-recorded cmdbuf.
        /// </summary>
        class BatchList
        {
            /// <summary>
            /// Entries per batch: 16000 quads of 4 vertices reach index 63999 at most, which still
            /// fits the 16-bit index buffer.
            /// </summary>
            internal const int BATCH_SIZE = 16000;
            internal bool up_to_date;
            internal List<ComputeBuffer> cb_pos_batches = new List<ComputeBuffer>();
            /// <summary>
            /// Cameras that already have cmdbuf attached, so each camera gets it once and Release
            /// can detach it from each of them.
            /// </summary>
            internal HashSet<Camera> activated_cameras = new HashSet<Camera>();
            internal CommandBuffer cmdbuf;
            internal ComputeBuffer cb_projpos;
            internal ComputeBuffer cb_matrix;
            /// <summary>
            /// Shared by all instances and built by SetupBatchListClass.
            /// </summary>
            internal static GraphicsBuffer gb_index;

            internal void Release()
            {
                // The if (cam) test skips cameras that Unity has already destroyed.
                foreach (var cam in activated_cameras)
                    if (cam)
                        cam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, cmdbuf);
                activated_cameras.Clear();
                foreach (var cb in cb_pos_batches)
                    cb.Release();
                cb_pos_batches.Clear();

                if (cb_projpos != null)
                    cb_projpos.Release();
                cb_projpos = null;

                if (cb_matrix != null)
                    cb_matrix.Release();
                cb_matrix = null;
            }
        }

        BatchList batch_list;
        /// <summary>
        /// Every live BatchList, kept so the domain-unload handler can release their buffers; the
        /// handler is subscribed once, when this set is first created.
        /// </summary>
        static HashSet<BatchList> all_batch_lists;
        static int _prop_EdgeBuffer;
        static int _prop_cb_projpos;
        static int _prop_CBufModelTransformMatrix;
        static Matrix4x4[] _transform_matrix;

        public override void StartAdding()
        {
            base.StartAdding();

            // The BatchList is created on first use and reused afterwards.
            if (batch_list == null)
            {
                if (all_batch_lists == null)
                {
                    all_batch_lists = new HashSet<BatchList>();
                    AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
                }
                batch_list = new BatchList();
                all_batch_lists.Add(batch_list);
            }
            // Forces the next DrawMeshes to re-record the command buffer from the current
            // positions.
            batch_list.up_to_date = false;
        }

        internal override void FreeResources()
        {
            if (batch_list != null)
            {
                batch_list.Release();
                all_batch_lists.Remove(batch_list);
                batch_list = null;
            }
        }

        static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            foreach (var bl in all_batch_lists)
                bl.Release();
        }

        static void SetupBatchListClass()
        {
            // Rebuilds the shared index buffer when it was never built or is no longer valid; the
            // shader property IDs and the one-element matrix array are set on this same path, so
            // they exist before the first recording.
            if (BatchList.gb_index == null || !BatchList.gb_index.IsValid())
            {
                if (BatchList.gb_index != null)
                    BatchList.gb_index.Release();

                _prop_EdgeBuffer = Shader.PropertyToID("EdgeBuffer");
                _prop_cb_projpos = Shader.PropertyToID("cb_projpos");
                _prop_CBufModelTransformMatrix = Shader.PropertyToID("CBufModelTransformMatrix");
                _transform_matrix = new Matrix4x4[1];

                var ib_data = new ushort[BatchList.BATCH_SIZE * 6];
                int j = 0;
                // Entry i owns vertices 4i..4i+3 and two triangles (4i, 4i+1, 4i+2) and (4i+1,
                // 4i+3, 4i+2); for i = 2 these are (8, 9, 10) and (9, 11, 10).
                for (int i = 0; i < BatchList.BATCH_SIZE; i++)
                {
                    ib_data[j++] = (ushort)(i * 4);
                    ib_data[j++] = (ushort)(i * 4 + 1);
                    ib_data[j++] = (ushort)(i * 4 + 2);
                    ib_data[j++] = (ushort)(i * 4 + 1);
                    ib_data[j++] = (ushort)(i * 4 + 3);
                    ib_data[j++] = (ushort)(i * 4 + 2);
                }
                var gbi = new GraphicsBuffer(GraphicsBuffer.Target.Index, ib_data.Length, sizeof(ushort));
                gbi.SetData(ib_data);
                BatchList.gb_index = gbi;
            }
        }

        protected override void DrawMeshes(Camera camera)
        {
#pragma warning disable IDE1005
            var batch_list = this.batch_list;
            if (batch_list == null)
                return;

            // The first time a camera is seen, the buffers are created if missing and the command
            // buffer is attached before transparent geometry.
            if (!batch_list.activated_cameras.Contains(camera))
            {
                if (batch_list.cb_projpos == null)
                {
                    SetupBatchListClass();
                    batch_list.cb_projpos = new ComputeBuffer(2 * BatchList.BATCH_SIZE, 4 * 4 * sizeof(float), ComputeBufferType.Structured);
                }
                if (batch_list.cb_matrix == null)
                    batch_list.cb_matrix = new ComputeBuffer(1, 1 * 16 * sizeof(float), ComputeBufferType.Constant);
                if (batch_list.cmdbuf == null)
                    batch_list.cmdbuf = new CommandBuffer { name = "O_InstancedThickEdges" };

                camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, batch_list.cmdbuf);
                batch_list.activated_cameras.Add(camera);
            }

            if (!batch_list.up_to_date)
            {
                int ibatch = 0;
                int i = 0;
                var cmdbuf = batch_list.cmdbuf;

                cmdbuf.Clear();
                // Binds the one-matrix constant buffer for the whole recording; its contents are
                // refreshed at the end of every call without re-recording.
                cmdbuf.SetGlobalConstantBuffer(batch_list.cb_matrix, _prop_CBufModelTransformMatrix, 0, 1 * 16 * sizeof(float));

                while (true) {
#pragma warning restore IDE1005
                    // Splits positions into batches of at most BATCH_SIZE entries: 40000 entries
                    // give 16000, 16000 and 8000, each reusing or adding one position buffer.
                    int nleft = positions.Count - i;
                    if (nleft == 0)
                        break;

                    if (nleft > BatchList.BATCH_SIZE)
                        nleft = BatchList.BATCH_SIZE;

                    if (ibatch == batch_list.cb_pos_batches.Count)
                        batch_list.cb_pos_batches.Add(new ComputeBuffer(2 * BatchList.BATCH_SIZE, 3 * sizeof(float), ComputeBufferType.Structured));
                    var cb_pos = batch_list.cb_pos_batches[ibatch++];
                    // Copies nleft entries starting at index i to the start of this batch's
                    // buffer.
                    cb_pos.SetData(positions, i, 0, nleft);
                    i += nleft;

                    // Pass 1 draws nleft*2 line vertices, one line per entry, writing into
                    // cb_projpos through write slot 1; the write target must be cleared before the
                    // next pass can read that buffer.
                    cmdbuf.SetRandomWriteTarget(1, batch_list.cb_projpos);
                    cmdbuf.SetGlobalBuffer(_prop_EdgeBuffer, cb_pos);
                    cmdbuf.DrawProcedural(Matrix4x4.identity, material, 1, MeshTopology.Lines, nleft * 2);
                    /* end of write-compute group, full memory barrier */
                    cmdbuf.ClearRandomWriteTargets();

                    cmdbuf.SetGlobalBuffer(_prop_cb_projpos, batch_list.cb_projpos);
                    // Pass 0 reads cb_projpos and draws nleft*6 indices, two triangles per entry;
                    // every batch reuses the same cb_projpos, so each batch's write must come
                    // before its read, as recorded here.
                    cmdbuf.DrawProcedural(BatchList.gb_index, Matrix4x4.identity, material, 0, MeshTopology.Triangles, nleft * 2 * 3);
                }

                // Releases position buffers left over from an earlier, larger recording.
                while (ibatch < batch_list.cb_pos_batches.Count)
                    batch_list.cb_pos_batches.Pop().Release();

                batch_list.up_to_date = true;
            }

            // Runs on every call, so moving the transform needs no re-recording.
            _transform_matrix[0] = transform.localToWorldMatrix;
            batch_list.cb_matrix.SetData(_transform_matrix);
        }

        protected override Material GetStandardMat(Color col)
        {
            return Selection.GetSelectedEdgeMaterial(col);
        }
    }
}
