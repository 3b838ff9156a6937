using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BAPointCloudRenderer.ObjectCreation;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[Collection("Engine")]
public class SessionTests
{
    const string Setting = "unity_cloud_server", Server = "localhost:17354";

    /// <summary>The session stand-in (serving cloud_model.json), once per test process, on this machine.</summary>
    static SessionTests()
    {
        Scene.StartPlug("Plug/cloud_model.json", "--serve", Server);
    }

    /// <summary>Runs in a new data folder whose settings point the session server's setting at the address.</summary>
    static void WithSetting(string address, System.Action run) =>
        SettingsDialogTests.WithNewDataFolder(file =>
        {
            MessageBox.WriteRegistry(Setting, address);
            run();
        });

    /// <summary>
    /// Another player: the test's own client of the session stand-in, which joins a session and
    /// keeps the commands that it receives; it sends what MultiPlayer sends ([int id][byte kind]...).
    /// </summary>
    sealed class OtherPlayer
    {
        readonly NetworkStream stream;
        readonly List<(JObject json, byte[] raw)> received = new List<(JObject, byte[])>();
        public readonly int Id;

        public OtherPlayer(string cmd, string name)
        {
            var address = Server.Split(':');
            while (stream == null)
                try { stream = new TcpClient(address[0], int.Parse(address[1])).GetStream(); }
                catch (SocketException) { Thread.Sleep(100); }     // the stand-in is starting
            Write(new JObject { ["cmd"] = cmd, ["name"] = name });
            new Thread(Read) { IsBackground = true }.Start();
            Assert.True(SpinWait.SpinUntil(() => Received("client_id").Any(), 5000));
            Id = (int)Received("client_id").First().json["id"];
        }

        void Read()
        {
            var reader = new BinaryReader(stream);
            var text = new List<byte>();
            try
            {
                while (true)
                {
                    byte b = reader.ReadByte();
                    if (b != 0)
                    {
                        text.Add(b);
                        continue;
                    }
                    var json = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    lock (received)
                        received.Add((json, reader.ReadBytes((int?)json["rawlength"] ?? 0)));
                    text.Clear();
                }
            }
            catch (IOException) { }     // the stand-in has gone
        }

        void Write(JObject json, byte[] raw = null)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString()).Concat(new byte[] { 0 }).Concat(raw ?? new byte[0]).ToArray();
            stream.Write(bytes, 0, bytes.Length);
        }

        public List<(JObject json, byte[] raw)> Received(string cmd)
        {
            lock (received)
                return received.Where(m => (string)m.json["cmd"] == cmd).ToList();
        }

        /// <summary>A `session` command: our id, the kind (0 pose, 2 rally), the floats.</summary>
        public void Send(byte kind, params float[] values)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(Id);
            w.Write(kind);
            if (kind == 0)
                w.Write((byte)1);      // the head only
            foreach (float f in values)
                w.Write(f);
            Write(new JObject { ["cmd"] = "session", ["rawlength"] = data.Length }, data.ToArray());
        }
    }

    static bool GhostAt(Vector3 p) => Scene.FramesUntil(() => SceneLoader.Get<Model>().transform.Cast<Transform>()
        .Any(t => t.name.StartsWith("ghostHeadset") && t.gameObject.activeSelf && (t.localPosition - p).magnitude < 1e-4f), 300);

    /// <summary>The Plug's load (sample_model.json, two layers), then the model that the session
    /// stand-in streams (cloud_model.json, one layer).</summary>
    static void LoadRemoteModel(string name)
    {
        Scene.LoadModel("sample_model.json", "--remote", name);
        Assert.True(Scene.FramesUntil(() => SceneLoader.Get<Model>().all_layers.Length == 1 && SceneLoader.Get<ToolSelectionUI>().tools_activated
                                            && Model.TeleportingBase.IsQueueEmpty), "the session's model did not load");
    }

    [Fact]
    public void AMultiEditSessionShowsTheOtherPlayersHeadFollowsItsRallyAndRalliesIt() => WithSetting(Server, () =>
    {
        var other = new OtherPlayer("multiedit", "CODE1");
        LoadRemoteModel("multiedit:CODE1");

        // Its head 1.6 m up at (1, 2) in the model, then its rally to the model's point (3, 0, -2).
        other.Send(0, 1, 1.6f, 2, 0, 0, 0, 1, 1);
        Assert.True(GhostAt(new Vector3(1, 1.6f, 2)), "no ghost at the other player's head");
        other.Send(2, 3, 0, -2);
        var model = SceneLoader.Get<Model>().transform;
        Vector3 Feet()
        {
            var head = BaroqueUI.Baroque.GetHeadTransform().position;
            return model.InverseTransformPoint(new Vector3(head.x, 0, head.z));
        }
        Assert.True(Scene.FramesUntil(() => (Feet() - new Vector3(3, 0, -2)).magnitude < 1e-3f && Model.TeleportingBase.IsQueueEmpty, 300), $"not rallied: {Feet()}");

        // The Teleport tool's menu (it takes no pointer input for its first 0.2 s): "rally everybody
        // here", a row of choices only while in a session, sends our feet's point to the other player.
        Scene.ChooseTool(-0.778f, -0.5f);
        Scene.Do("right pose 0.32 2.5 1.5\nframes 10\nright press Menu\nframes 3\nright release Menu\nframes 20");
        var item = GameObject.Find("Popup Menu/Items").transform.Cast<Transform>().Single(t => t.GetComponentsInChildren<UnityEngine.UI.Text>().Any(x => x.text.Contains("rally")));
        Scene.Do($"click Popup Menu/Items/{item.name}/Choice 0\nframes 10");
        Assert.True(SpinWait.SpinUntil(() => other.Received("").Any(m => m.raw[4] == 2), 5000), "no rally received");
        var rally = new BinaryReader(new MemoryStream(other.Received("").Last(m => m.raw[4] == 2).raw, 5, 12));
        Assert.True((new Vector3(rally.ReadSingle(), rally.ReadSingle(), rally.ReadSingle()) - Feet()).magnitude < 1e-3f);
    });

    [Fact]
    public void ACloudModelLoadsWithItsPointCloudReadFromTheServerAndShowsTheOtherViewers() => WithSetting(Server, () =>
    {
        const string Url = "https://cloud.test/models/point-cloud-model";
        var viewer = new OtherPlayer("join_viewers", Url);
        LoadRemoteModel(Url);
        ComputeBufMeshConfiguration cloud = null;
        Assert.True(Scene.FramesUntil(() => (cloud = Object.FindObjectOfType<ComputeBufMeshConfiguration>()) != null
            && ((List<Vector3>)typeof(ComputeBufMeshConfiguration).GetField("positions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cloud)).Count == 40));
        Assert.Contains(Scene.Received(), m => (string)m["cmd"] == "point_cloud_read" && (string)m["relname"] == "data/r/r7.bin");

        viewer.Send(0, -1, 1.5f, 0, 0, 0, 0, 1, 1);
        Assert.True(GhostAt(new Vector3(-1, 1.5f, 0)), "no ghost at the other viewer's head");
    });

    [Fact]
    public void ASessionCodeOrCloudModelThatNoServerAnswersShowsItsError() => WithSetting("localhost:17355", () =>     // no stand-in there
    {
        // The host's user starts a session from the model shown: "Not connected", closed by its OK.
        Scene.LoadModel("sample_model.json", "--remote", "multiedit:CODE2");
        Assert.True(Scene.FramesUntil(() => Object.FindObjectOfType<VRSketch4.Dialog.MessageBoxDialog>()?.titleText.text == "Not connected", 600));
        Scene.Do("frames 20\nclick MessageBoxDialog/Canvas/OK\nframes 10");      // (a new box takes no click for 0.2 s)
        Assert.False(VRSketch4.Dialog.MessageBoxDialog.IsMessageBoxVisible);
        // A cloud model: the controller's text says so.
        Scene.LoadModel("sample_model.json", "--remote", "https://cloud.test/models/none");
        Assert.True(Scene.FramesUntil(() => SceneLoader.Get<TextOnController>().GetComponentInChildren<UnityEngine.UI.Text>(true).text == "Network\nError", 600));
    });
}
