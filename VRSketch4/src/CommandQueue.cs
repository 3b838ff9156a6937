/*
 * Defines the messages exchanged with a server: incoming QCommand and outgoing KBase subclasses,
 * each sent as UTF-8 JSON ended by a 0 byte and optionally followed by raw bytes. It also has
 * helpers that convert between scene values and wire values, swapping the second and third vector
 * components and scaling by SCALE in opposite directions. GenericThreadConnection runs a receiving
 * thread that splits the byte stream into QCommands and puts them in a bounded queue, which the
 * main loop polls with GetCommand. A sending thread drains packets queued by SendObj and SendObjs.
 * Start must be called first; in early message mode the sending thread starts only when
 * StopEarlyMessageMode is called.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

using System.Threading;

namespace VRSketch4
{
    /// <summary>
    /// Json communication with VRSketchCloudProxy
    /// </summary>
    [Serializable]
    public class QCommand : IBoundedSizeQueueMeasurable {
        #region Json communication fields

        /// <summary>
        /// Incoming lengths and positions are multiplied by SCALE, and KApplyGeometry divides
        /// outgoing ones by it, so a value that goes out and comes back is unchanged.
        /// </summary>
        public const double SCALE = 0.0254;

        public string cmd;                // all
        public string name;               // "spawn"
        public int id;                    // "spawn", "accept" (returned), (received for execution)
        public int parent_id;             // "spawn" (optional)
        public double[] v;                // [VEC3] "spawn" (optional)
        public double[] transform;        // [MATRIX16] "spawn" (optional)
        public String[] history;          // redo(with name='') (received for execution), "history", "last_players", "op_index"
        public int[] id_list;             // [N] "dynload"
        public int undone_ops;            // redo(with name='') (received for execution), "history"
        public QMaterialDef material_def; // "mdef", "spawn", (received for material update during recording)
        public String[] names;            // "players", "last_players", "list_surface1", "list_material"
        public QNoteLine[] notes;         // "notes"
        public QDynComp[] dyncomp;        // "dyncomp"
        #endregion

        #region Helper methods

        /// <summary>
        /// Count of raw bytes that follow this command's 0-terminated JSON on the stream;
        /// ProcessIncomingData reads exactly this many into _rawdata.
        /// </summary>
        public int rawlength;
        /// <summary>
        /// Filled by ProcessIncomingData: the raw payload, or an empty array when rawlength is 0,
        /// so it is not null for received commands.
        /// </summary>
        internal byte[] _rawdata;

        /// <summary>
        /// Size charged against the 20 MiB bound of GenericThreadConnection.in_queue: a flat 2000
        /// for the JSON part plus the raw payload length.
        /// </summary>
        long IBoundedSizeQueueMeasurable.SizeEstimate => 2000 + (_rawdata == null ? 0 : _rawdata.Length);

        /// <summary>
        /// Swaps the second and third components and scales, e.g. [1, 2, 3] becomes (1, 3, 2) *
        /// SCALE; the inverse of KApplyGeometry.Vec3a.
        /// </summary>
        public static Vector3d Vec3d(double[] v1)
        {
            return new Vector3d(v1[0], v1[2], v1[1]) * SCALE;
        }

        public static Vector3d Vec3d_NoScale(double[] v1)
        {
            return new Vector3d(v1[0], v1[2], v1[1]);
        }

        /// <summary>
        /// Red is taken from the lowest byte, green from the next and blue from the third; alpha is
        /// always opaque, e.g. 0x00FF8040 gives r=0x40, g=0x80, b=0xFF.
        /// </summary>
        public static Color ColRGB(uint c)
        {
            Color32 color = new Color32((byte)(c & 0xFF), (byte)((c >> 8) & 0xFF), (byte)((c >> 16) & 0xFF), 0xFF);
            return color;
        }

        static readonly byte[] _MATRIX_INDEX = new byte[] {
            0,8,4,12,2,10,6,14,1,9,5,13,3,11,7,15,
        };

        /// <summary>
        /// Places the 16 wire values into rows and columns through _MATRIX_INDEX, then scales the
        /// top three entries of the last column by SCALE. KApplyGeometry.Matrix16a does the exact
        /// reverse, writing through the same table after dividing by SCALE.
        /// </summary>
        public static Matrix4x4d Matrix(double[] matrix)
        {
            Matrix4x4d res;
            res = default(Matrix4x4d);
            for (var r=0; r<4; r++)
            {
                for (var c=0; c<4; c++)
                    res[r, c] = matrix[_MATRIX_INDEX[r * 4 + c]];
            }
            for (var i=0; i<3; ++i)
                res[i, 3] *= SCALE;
            return res;
        }

        /// <summary>
        /// Expects at least 12 values, read as four consecutive triples; a null uv yields a null
        /// face_uv.
        /// </summary>
        public static void UVList(double[] uv, out Vector3[] face_uv, SourceMaterial mat)
        {
            if (uv == null)
            {
                face_uv = null;
                return;
            }
            Vector3d right_uv = new Vector3d(uv[0], uv[1], uv[2]);
            Vector3d bbl2 = new Vector3d(uv[3], uv[4], uv[5]);
            Vector3d bbl1 = new Vector3d(uv[6], uv[7], uv[8]);
            Vector3d corner_bbl = new Vector3d(uv[9], uv[10], uv[11]);
            
            // The first triple serves both as an output point and as the origin subtracted from
            // the other three; when it equals the (1e300, 1e300, 1e300) value, the origin falls
            // back to (0, 0, 1).
            Vector3d pos_zero = right_uv;
            if (pos_zero == new Vector3d(1e300, 1e300, 1e300))
                pos_zero = new Vector3d(0, 0, 1);

            // right_uv is kept as is, while the other three points are made relative to pos_zero
            // and divided by SCALE.
            Vector3 vert_right = (Vector3)right_uv;
            Vector3 vert_bbl2 = (Vector3)(((bbl2 - pos_zero) / SCALE));
            Vector3 vert_bbl1 = (Vector3)(((bbl1 - pos_zero) / SCALE));
            Vector3 vert_corner = (Vector3)(((corner_bbl - pos_zero) / SCALE));

            // With a texture, the x and y of all four points are multiplied by the material's
            // width_inches and height_inches.
            if (mat.has_texture)
            {
                vert_right.x *= mat.width_inches;
                vert_right.y *= mat.height_inches;
                vert_bbl2.x *= mat.width_inches;
                vert_bbl2.y *= mat.height_inches;
                vert_corner.x *= mat.width_inches;
                vert_corner.y *= mat.height_inches;
                vert_bbl1.x *= mat.width_inches;
                vert_bbl1.y *= mat.height_inches;
            }

            // The output order is right, bbl2, corner, bbl1, which differs from the input order
            // where corner came last.
            face_uv = new Vector3[]
            {
                vert_right,
                vert_bbl2,
                vert_corner,
                vert_bbl1,
            };
        }

        public static Vector3d[] Vec3dList(double[] v_list)
        {
            if (v_list == null)
                return null;
            // Integer division drops any trailing 1 or 2 values, e.g. 7 values give 2 vectors.
            var n = v_list.Length / 3;
            var r = new Vector3d[n];
            for (var i=0; i<n; ++i)
                r[i] = new Vector3d(v_list[i * 3], v_list[i * 3 + 2], v_list[i * 3 + 1]) * SCALE;
            return r;
        }

        public static Vector3 Vec3Float(float fx, float fy, float fz)
        {
            return new Vector3(fx, fz, fy) * (float)SCALE;
        }
        #endregion
    }

    [Serializable]
    public class QMaterialDef
    {
        public string display_name;
        public float alpha;
        public uint color;

        // Texture parameters (only sensible if texture is not None)
        public double width;   // width/height are in feet
        public double height;
        public int pixel_width;
        public int pixel_height;
    }

    [Serializable]
    public class QNoteLine
    {
        public int key;
        public uint color;
        public string newlayer;
        public float scale;
        public int n;

        internal Vector3[] pts;
        internal NoteLines.BrokenLineRenderer _render_broken_line;
        internal int _render_first_index;
    }

    [Serializable]
    public class QDynComp
    {
        public int id;
        public string[] attrs;
    }


    /// <summary>
    /// Base class for the outgoing json commands
    /// </summary>
    public class KBase
    {
        /// <summary>
        /// A non-null result is sent as-is right after the packet's JSON terminator by Th_SendData.
        /// </summary>
        public virtual byte[] GetRawData() => null;

        /// <summary>
        /// When true on a multiplayer connection, a "feedback" packet is scheduled after this one
        /// (see SentLatestPacket).
        /// </summary>
        public virtual bool FollowedByFeedbackFlush => true;

        public virtual bool LogOutboundPacket => true;
        /// <summary>
        /// Position packets bypass the FIFO: SendObj stores only the latest one in a single slot,
        /// so older unsent positions are dropped.
        /// </summary>
        public virtual bool IsPositionPacket => false;
    }

    [Serializable]
    public class KPositionMsg : KBase
    {
        public string cmd = "pos";            // "pos"
        public float[] m;                     // float[16] of world matrix (column-major)
        public float[] v;                     // float[3] linear velocity        

        public override bool FollowedByFeedbackFlush => false;
        public override bool LogOutboundPacket => false;
        public override bool IsPositionPacket => true;
    }

    [Serializable]
    public class KApplyGeometry : KBase
    {
        public string cmd = "apply";

        /// <summary>
        /// Inverse of QCommand.SCALE, used to turn scene values back into wire values.
        /// </summary>
        public const double RSCALE = 1.0 / QCommand.SCALE;

        public string op_name;
        /// <summary>
        /// Shared by all instances: the icon registered for each op_name by Prebuild; a later
        /// Prebuild with the same name replaces it, and a null icon leaves any earlier entry in
        /// place.
        /// </summary>
        static Dictionary<string, GameObject> _icons = new Dictionary<string,GameObject>();

        public static KApplyGeometry Prebuild(string op_name, GameObject icon)
        {
            KApplyGeometry cmd = new KApplyGeometry();
            cmd.op_name = op_name;
            if (icon != null)
                _icons[op_name] = icon;
            return cmd;
        }

        /// <summary>
        /// Returns a new command with the same op_name and selected set to 1; the instance it is
        /// read from is not modified.
        /// </summary>
        public KApplyGeometry KeepSelected
        {
            get {
                KApplyGeometry cmd = new KApplyGeometry();
                cmd.op_name = op_name;
                cmd.selected = 1;
                return cmd;
            }
        }
        
        public int selected;       // set to 1 by KeepSelected

        public static bool TryGetUndoOpnameIcon(string op_name, out GameObject smaller_icon)
        {
            return _icons.TryGetValue(op_name, out smaller_icon);
        }

        #region Helper methods

        static readonly byte[] _MATRIX_INDEX = new byte[] {
            0,8,4,12,2,10,6,14,1,9,5,13,3,11,7,15,
        };

        /// <summary>
        /// Writes x, z, y divided by SCALE into three consecutive slots, e.g. (0.0254, 0.0508,
        /// 0.0762) becomes [1, 3, 2].
        /// </summary>
        static void _CopyVector(Vector3d v1, double[] target, int target_base)
        {
            target[target_base] = v1.x * RSCALE;
            target[target_base+1] = v1.z * RSCALE;
            target[target_base+2] = v1.y * RSCALE;
        }

        public static double[] Vec3a(Vector3d v1)
        {
            var ret = new double[3];
            _CopyVector(v1, ret, 0);
            return ret;
        }

        public static float[] Vec3a(Vector3 v1)
        {
            return new float[] { v1.x * (float)RSCALE, v1.z * (float)RSCALE, v1.y * (float)RSCALE };
        }

        public static double[] Vec3a(List<Vector3d> v_list)
        {
            var r = new double[3 * v_list.Count];
            for (var i=0; i<v_list.Count; ++i)
                _CopyVector(v_list[i], r, i * 3);
            return r;
        }

        public static double Scale(double input)
        {
            return input * RSCALE;
        }

        /// <summary>
        /// The top three entries of the last column are divided by SCALE before the matrix is
        /// written out through _MATRIX_INDEX, reversing QCommand.Matrix.
        /// </summary>
        public static double[] Matrix16a(Matrix4x4d matrix)
        {
            var res = new double[16];
            for (var i=0; i<3; ++i)
                matrix[i, 3] *= RSCALE;
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                    res[_MATRIX_INDEX[r * 4 + c]] = matrix[r, c];
            }
            return res;
        }

        public static float[] Matrix16a(Matrix4x4 matrix)
        {
            var res = new float[16];
            Matrix16a(matrix, res);
            return res;
        }

        /// <summary>
        /// result must hold at least 16 floats. Matrix4x4 is a struct, so the scaling is applied to
        /// this method's copy and the caller's matrix is unchanged.
        /// </summary>
        public static void Matrix16a(Matrix4x4 matrix, float[] result)
        {
            for (var i = 0; i < 3; ++i)
                matrix[i, 3] *= (float)RSCALE;
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                    result[_MATRIX_INDEX[r * 4 + c]] = matrix[r, c];
            }
        }

        /// <summary>
        /// Packs red into the low byte, green into the next and blue into the third, and drops
        /// alpha; the inverse of QCommand.ColRGB.
        /// </summary>
        public static uint ColRGB(Color c)
        {
            Color32 color = (Color32)c;
            return (uint)color.r | ((uint)color.g << 8) | ((uint)color.b << 16);
        }
        #endregion
    }

    [Serializable]
    public class KSimpleCommand : KBase
    {
        public KSimpleCommand(string cmd)
        {
            this.cmd = cmd;
        }

        public string cmd;        // "login", "players", "last_players", "undo", "redo", "save", "update_0", "update_1" (json only)
    }

    [Serializable]
    public class KWarning : KBase
    {
        public string cmd = "warning";          // "warning"
        public string html_text;                // warning html_text, in rich text format (json only)
    }

    [Serializable]
    public class KMyWindow : KBase
    {
        public string cmd = "my_window";        // "my_window"
        public long hwnd;                       // Window handle, to send VK_CONTROL SendMessage
        public int vrsketch_version;            // 4=VRSketch4
    }

    [Serializable]
    public class KRefreshCDef : KBase
    {
        public string cmd = "refresh_cdef";
        public int id;
    }

    /// <summary>
    /// (Single-use class, but this conforms IBinaryConnection interface)
    /// </summary>
    internal class SocketBinaryConnection : IBinaryConnection
    {
        readonly Socket socket;

        public SocketBinaryConnection(Socket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// Waits with Socket.Select in 5-second rounds (its timeout is in microseconds) until the
        /// socket is readable, then reads at most stop - start bytes. A return of 0 or less ends
        /// the receiving thread.
        /// </summary>
        public int Receive(byte[] input, int start, int stop)
        {
            try
            {
                while (true)
                {
                    var rSockets = new System.Collections.ArrayList();
                    rSockets.Add(socket);
                    Socket.Select(rSockets, new System.Collections.ArrayList(), new System.Collections.ArrayList(), 5000000);    // 5 seconds
                    if (rSockets.Count > 0)
                        break;
                }
                return socket.Receive(input, start, stop - start, SocketFlags.None);
            }
            catch (SocketException e)
            {
                // Any socket error returns -1, which callers treat like end of stream.
                if (e.SocketErrorCode != SocketError.Shutdown && e.SocketErrorCode != SocketError.Interrupted) // if it is, want to silently fail like this
                    Debug.LogWarning(e);
                return -1;
            }
        }

        public void SendAll(byte[] rawdata)
        {
            // Send may accept fewer bytes than given; that case is only flagged by the assertion.
            int len = socket.Send(rawdata);
            Debug.Assert(len == rawdata.Length);
        }

        public void Shutdown()
        {
            try {
                socket.Shutdown(SocketShutdown.Both);
            } catch (SocketException) {
                /* ignored because we are just trying to be nice on shutdowns of talking to
                 * the server. If the server has already exited for whatever reason, this call is just going to
                 * throw on exit. */
            }
        }
    }

    /// <summary>
    /// Base class for sharing code between LocalServerConnection and VRSketchCloud.
    /// </summary>
    internal abstract class GenericThreadConnection
    {
        #region Input (incoming) stuff

        /// <summary>
        /// Commands parsed by the receiving thread wait here until the main loop takes them with
        /// GetCommand; the bound is measured with QCommand's SizeEstimate.
        /// </summary>
        BoundedSizeQueue<QCommand> in_queue = new BoundedSizeQueue<QCommand>(20 * 1024 * 1024);

        /// <summary>
        /// Tracks the unconsumed region [recv_start, recv_end) of a growing receive buffer.
        /// </summary>
        class Demultiplexer
        {
            byte[] input = new byte[8192];
            int recv_start = 0;
            int recv_end = 0;

            public byte[] PrepareInput()
            {
                // Keeps at least 512 free bytes after recv_end. When less than 256 bytes have been
                // consumed at the front, the buffer is doubled. Otherwise the unconsumed bytes are
                // moved to the front, e.g. with 8192 bytes, start 5000 and end 7800, 2800 bytes
                // move and end becomes 2800.
                if (recv_end + 512 > input.Length)
                {
                    if (recv_start < 256)
                        Array.Resize(ref input, input.Length * 2);
                    else
                    {
                        Array.Copy(input, recv_start, input, 0, recv_end - recv_start);
                        recv_end -= recv_start;
                        recv_start = 0;
                    }
                }
                return input;
            }

            public int Start
            {
                get { return recv_start; }
                set { recv_start = value; }
            }

            public int End
            {
                get { return recv_end; }
                set { recv_end = value; }
            }
        }
        #endregion

        #region Output (outgoing) stuff

        Queue<KBase> out_queue = new Queue<KBase>();
        /// <summary>
        /// Signalled whenever packets are queued or the receiving thread ends, so Th_RunOut wakes
        /// up from its wait.
        /// </summary>
        AutoResetEvent out_queue_ready = new AutoResetEvent(false);

        IBinaryConnection binary_conn;

        /// <summary>
        /// Volatile because StopEarlyMessageMode clears it on one thread while Th_RunIn reads it on
        /// the receiving thread.
        /// </summary>
        volatile EarlyCache early_cache;
        /// <summary>
        /// In early message mode, outgoing packets go straight through the EarlyCache callback, and
        /// the sending thread is started only by StopEarlyMessageMode.
        /// </summary>
        protected void Start(IBinaryConnection binary_conn, bool early_message_mode=false)
        {
            this.binary_conn = binary_conn;
            if (early_message_mode)
                early_cache = new EarlyCache(obj => Th_SendData(obj));
            BkgndThread.Start(Th_RunIn);
            if (!early_message_mode)
                BkgndThread.Start(Th_RunOut);
        }

        public void StopEarlyMessageMode()
        {
            // Only the first call after an early-mode Start has an effect, so the sending thread
            // is started once.
            if (early_cache != null)
            {
                early_cache.Done();
                early_cache = null;
                BkgndThread.Start(Th_RunOut);
            }
        }

        volatile bool disconnected = false;
        volatile bool stop_sending = false;

        protected abstract void LogOutboundPacket(string s);

        int Th_ReceiveAndDemultiplex(byte[] input, int start, int stop)
        {
            return binary_conn.Receive(input, start, stop);
        }

        int Th_ContinueReceiving(byte[] input, int start, int stop)
        {
            return binary_conn.Receive(input, start, stop);
        }

        void Th_RunIn()
        {
            try
            {
                var demultiplexer = new Demultiplexer();
                QCommand curr;
                bool stop = false;

                // Each pass reads one chunk and then parses as many complete messages from the
                // buffer as it holds.
                while (!stop)
                {
                    var input = demultiplexer.PrepareInput();
                    int recv_length = Th_ReceiveAndDemultiplex(input, demultiplexer.End, input.Length);
                    if (recv_length <= 0)
                        break;
                    total_bytes += recv_length;
                    demultiplexer.End += recv_length;
                    while (true)
                    {
                        // ProcessIncomingData advances the start only when it returns a command;
                        // on null the partial message stays in the buffer for the next read.
                        int recv_start = demultiplexer.Start;
                        curr = ProcessIncomingData(input, ref recv_start, demultiplexer.End, ref stop);
                        demultiplexer.Start = recv_start;
                        if (curr == null)
                            break;
                        total_raw_bytes += curr.rawlength;
                        // Read once into a local so the null check and the call use the same
                        // object even if StopEarlyMessageMode runs meanwhile.
                        var ec = early_cache;
                        if (ec == null)
                            in_queue.LockEnqueue(curr);
                        else
                        {
                            try
                            {
                                // A SocketException here stops the receiving loop; it is logged
                                // and the loop ends like a disconnection.
                                ec.Th_Enqueue(curr, in_queue);
                            }
                            catch (SocketException e)
                            {
                                Debug.LogWarning(e);
                                stop = true;
                                break;
                            }
                        }

                        // Once everything received is consumed, the indices reset to 0 so the
                        // buffer can be reused from its start.
                        if (demultiplexer.Start == demultiplexer.End)
                        {
                            demultiplexer.Start = demultiplexer.End = 0;
                            break;
                        }
                    }
                }
                // The byte difference printed counts JSON text plus 0 terminators, because
                // total_raw_bytes holds only raw payload bytes.
                Debug.Log(GetType().Name + " received a total of " + total_bytes + " bytes (" + (total_bytes - total_raw_bytes) + " in json)");
                // A synthetic "disconnected" command tells the main loop, through the same queue,
                // that no more commands will arrive.
                curr = new QCommand();
                curr.cmd = "disconnected";
                in_queue.LockEnqueue(curr);
            }
            finally
            {
                disconnected = true;
                out_queue_ready.Set();  // just so that Th_RunOut can stop
            }
        }

        QCommand ProcessIncomingData(byte[] input, ref int recv_start_in_out, int recv_end, ref bool stop)
        {
            var recv_start = recv_start_in_out;

            // Messages are delimited by a 0 byte; with no terminator yet, null is returned and
            // nothing is consumed.
            var idx = Array.IndexOf(input, (byte)0, recv_start, recv_end - recv_start);
            if (idx < 0 || idx >= recv_end)
                return null;
            var s = Encoding.UTF8.GetString(input, recv_start, idx - recv_start);
            var curr = new QCommand();
            FromJsonOverwrite(s, curr);
            recv_start = idx + 1;
            // Raw bytes follow the terminator. Those already in the input buffer are copied first,
            // and the rest are read directly into buf, bypassing the demultiplexer.
            if (curr.rawlength > 0)
            {
                var got = recv_end - recv_start;
                if (got > curr.rawlength)
                    got = curr.rawlength;
                // the buffer grows as the raw bytes actually arrive, up to the announced rawlength
                byte[] buf = new byte[Math.Min(curr.rawlength, Math.Max(got, input.Length))];
                Array.Copy(input, recv_start, buf, 0, got);
                recv_start += got;
                while (got < curr.rawlength)
                {
                    if (got == buf.Length)
                        Array.Resize(ref buf, (int)Math.Min((long)buf.Length * 2, curr.rawlength));
                    var x = Th_ContinueReceiving(buf, got, buf.Length);
                    // A closed or failed connection in the middle of a payload ends receiving
                    // without returning a partial command.
                    if (x <= 0)
                    {
                        stop = true;
                        return null;
                    }
                    total_bytes += x;
                    got += x;
                }
                if (got != curr.rawlength)
                {
                    Debug.LogAssertion("IBinaryConnection.Receive() got more data than asked for");
                    stop = true;
                    return null;
                }
                curr._rawdata = buf;
            }
            else
                curr._rawdata = Array.Empty<byte>();
            // The start index is written back only on success, so an incomplete message is parsed
            // again from its beginning later.
            recv_start_in_out = recv_start;
            return curr;
        }

        void Th_SendData(KBase packet)
        {
            // Wire form: the JSON text, one 0 byte, then the packet's raw bytes, if any, with no
            // further framing.
            string packet_input=JsonUtility.ToJson(packet);
            if (packet.LogOutboundPacket)
                LogOutboundPacket(packet_input);
            var buf = Encoding.UTF8.GetBytes(packet_input);
            var n = buf.Length;
            Array.Resize(ref buf, n + 1);
            buf[n] = 0;
            total_out_bytes += n + 1;
            binary_conn.SendAll(buf);
            var rawdata = packet.GetRawData();
            if (rawdata != null)
            {
                total_out_bytes += rawdata.Length;
                binary_conn.SendAll(rawdata);
            }
        }

        void Th_RunOut()
        {
            try
            {
                // Runs until the receiving thread marks the connection disconnected and signals
                // out_queue_ready.
                while (!disconnected)
                {
                    // Ordinary packets are sent first in FIFO order; the single pending position
                    // packet goes only after the FIFO is empty.
                    while (out_queue.Count > 0 || out_queue_position_packet != null)
                    {
                        KBase item;
                        lock (out_queue)
                        {
                            if (out_queue.Count > 0)
                                item = out_queue.Dequeue();
                            else
                            {
                                item = out_queue_position_packet;
                                if (item == null)
                                    break;
                                out_queue_position_packet = null;
                            }
                        }
                        Th_SendData(item);
                    }
                    out_queue_ready.WaitOne();
                }
            }
            catch (SocketException) { }
            finally
            {
                // Once sending has stopped, OutQueueReady empties the queues, and later calls keep
                // them empty, so packets do not pile up.
                stop_sending = true;
                Debug.Log(GetType().Name + " sent a total of " + total_out_bytes + " bytes");
                OutQueueReady();
            }

        }

        void OutQueueReady()
        {
            if (stop_sending)
            {
                lock (out_queue)
                {
                    out_queue_position_packet = null;
                    out_queue.Clear();
                }
            }
            else
                out_queue_ready.Set();
        }

        KBase out_queue_position_packet;
        bool out_queue_pending_flush;
        bool out_queue_one_shot_event;

        /// <summary>
        /// Callable from any thread; the lock guards both the FIFO and the position slot against
        /// the sending thread.
        /// </summary>
        public void SendObj(KBase packet)
        {
            lock (out_queue)
            {
                if (packet.IsPositionPacket)
                    out_queue_position_packet = packet;
                else
                    out_queue.Enqueue(packet);
            }
            SentLatestPacket(packet);
        }

        /// <summary>
        /// Every packet, position packets included, is appended to the FIFO in list order; an empty
        /// list neither queues anything nor wakes the sender.
        /// </summary>
        public void SendObjs(List<KBase> objs)
        {
            KBase latest = null;
            lock (out_queue)
            {
                foreach (var obj in objs)
                {
                    latest = obj;
                    out_queue.Enqueue(latest);
                }
            }
            if (latest != null)
                SentLatestPacket(latest);
        }

        /// <summary>
        /// Wakes the sender, then on multiplayer connections records whether the last packet wants
        /// a feedback flush and schedules at most one pending OutQueuePendingFlush through
        /// SceneLoader.OneShotEvent.
        /// </summary>
        void SentLatestPacket(KBase packet)
        {
            OutQueueReady();

            if (!(binary_conn is VRSketchCloud.MultiPlayerNetworking))
                return;

            out_queue_pending_flush = packet.FollowedByFeedbackFlush;
            if (out_queue_pending_flush && !out_queue_one_shot_event)
            {
                out_queue_one_shot_event = true;
                SceneLoader.OneShotEvent(OutQueuePendingFlush);
            }
        }

        /// <summary>
        /// Sends the feedback packet only if the packet sent most recently still asks for one.
        /// Because KFeedbackFlush returns false for FollowedByFeedbackFlush, sending it clears the
        /// flag and schedules nothing new.
        /// </summary>
        void OutQueuePendingFlush()
        {
            out_queue_one_shot_event = false;
            if (out_queue_pending_flush)
                SendObj(_feedback_singleton_obj);
        }

        [Serializable]
        public class KFeedbackFlush : KBase
        {
            public string cmd = "feedback";

            public override bool FollowedByFeedbackFlush => false;
        }

        /// <summary>
        /// One shared instance is reused for every flush; it carries no per-call state.
        /// </summary>
        static readonly KFeedbackFlush _feedback_singleton_obj = new KFeedbackFlush();

        #endregion

        #region Methods exposed for the main loop

        public QCommand GetCommand()
        {
            return in_queue.LockNonBlockingDequeue();
        }

        public void Shutdown()
        {
            binary_conn.Shutdown();
        }

        /// <summary>
        /// Becomes true when the receiving thread exits, for any reason.
        /// </summary>
        public bool IsDisconnected()
        {
            return disconnected;
        }

        long total_bytes=0;
        long total_raw_bytes=0;
        long total_out_bytes=0;

        #endregion

        #region JSON utility methods

        /// <summary>
        /// Invalid JSON is logged, with its first 200 characters escaped, and the exception is
        /// rethrown; on the receiving thread this ends Th_RunIn.
        /// </summary>
        public static void FromJsonOverwrite(string json, object result_object)
        {
            try
            {
                JsonUtility.FromJsonOverwrite(json, result_object);
            }
            catch
            {
                Debug.LogError("invalid JSON: " + Escape(json, 200));
                throw;
            }
        }

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonUtility.FromJson<T>(json);
            }
            catch
            {
                Debug.LogError("invalid JSON: " + Escape(json, 200));
                throw;
            }
        }

        /// <summary>
        /// Keeps printable ASCII except '&lt;', '&gt;' and '\', writes every other character as its
        /// code in angle brackets, and stops after maxlen characters, e.g. "a\n" becomes
        /// "a&lt;10&gt;".
        /// </summary>
        static string Escape(string txt, int maxlen)
        {
            StringBuilder s = new StringBuilder();
            if (maxlen > txt.Length)
                maxlen = txt.Length;
            for (int i = 0; i < maxlen; i++)
            {
                char c = txt[i];
                if (c>=' ' && c<='~' && c!='<' && c!='>' && c!='\\')
                    s.Append(c);
                else
                    s.Append("<" + (int)c + ">");
            }
            return s.ToString();
        }
        #endregion
    }
}
