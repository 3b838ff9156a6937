/*
 * Point cloud reader that fetches files over the network connection. ReadAllBytes registers one
 * pending answer per path and sends a single point_cloud_read request for it, then blocks the
 * calling thread until GotData stores the bytes and signals the answer's event. The dictionary,
 * guarded by locking on itself, is shared between the reading threads and the thread that delivers
 * replies.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using BAPointCloudRenderer.CloudController;


namespace VRSketch4
{
    public class PointCloudNetworkReader : IPointCloudReader
    {
        string pathname;
        Dictionary<string, DataAnswer> data_answers;
        NetworkConn.OperationExecuter executer;

        public PointCloudNetworkReader(string pathname)
        {
            this.pathname = pathname;
            this.data_answers = new Dictionary<string, DataAnswer>();
            this.executer = SceneLoader.Get<NetworkConn>().GetThreadedOperationExecuter();
        }

        [Serializable]
        public class KPointCloudRead : KBase
        {
            public string cmd = "point_cloud_read";
            public string basepath;
            public string relname;
            public override bool FollowedByFeedbackFlush { get { return false; } }
        }

        class DataAnswer
        {
            internal byte[] bytes;
            internal ManualResetEvent ev = new ManualResetEvent(false);
        }

        public byte[] ReadAllBytes(string path, bool ping_only = false)
        {
            DataAnswer da;
            lock (data_answers)
            {
                // Concurrent reads of the same path share one entry and one request.
                if (!data_answers.TryGetValue(path, out da))
                {
                    var command = new KPointCloudRead { basepath = pathname, relname = path };
                    da = new DataAnswer();
                    data_answers.Add(path, da);
                    executer.Invoke(command);
                }
            }

            // A ping only sends the request; the entry stays in place, so a later full read waits
            // on the same answer instead of requesting again.
            if (ping_only)
                return null;

            // If the bytes have already arrived, no wait is needed.
            if (da.bytes == null)
                da.ev.WaitOne();

            // the entry is removed, so that reading the file again requests it again
            lock (data_answers) {
                data_answers.Remove(path);
                // A reader that already holds this DataAnswer still gets its bytes after removal,
                // because it keeps its own reference.
                return da.bytes;
            }
        }

        public void GotData(string basepath, string path, byte[] rawdata)
        {
            // Replies for another base path belong to a different reader and are dropped.
            if (basepath != pathname)
                return;

            DataAnswer da;
            lock (data_answers)
            {
                if (!data_answers.TryGetValue(path, out da))
                {
                    // data that was not requested is ignored, except for .hrc files
                    if (!path.EndsWith(".hrc"))
                        return;

                    // An unrequested .hrc file is stored ahead of time, so a later ReadAllBytes
                    // finds the bytes already present and sends no request.
                    da = new DataAnswer();
                    data_answers.Add(path, da);
                }
                da.bytes = rawdata;
            }
            // The event is set outside the lock, which wakes every thread waiting on this answer.
            da.ev.Set();
        }
    }
}
