using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using VRSketchTutorial;
using VRSketchCloud;
using VRSketch4.Dialog;

namespace VRSketch4 {
// This class stick across the app and keeps the global TCP
// connection between the VR frontend and the Plug.
//
// In particular it stores the current Model object (defined in Model.cs)
//
// At the moment, this one class gets ALL the messages and dispatches
// to the appropriate other classes (Model, CreateBase, Selection, ExecuteOp...)
//
// This also checks version numbers on startup.

public class NetworkConn : MonoBehaviour {

public const string VRSKETCH_VERSION = "23.0.0";
public const int RB_VERSION_ID = 230000;

public const bool LISTEN_LOCAL = true;
public const bool LISTEN_CLOUD = true;

public const int ESF_OPEN_SKETCHUP_GROUP = 1;
public const int ESF_EDIT_NATIVE_GROUP = 2;
public const int ESF_SKETCHUP_ON_MACOSX = 4;
public const int ESF_NO_FIX_BBOX = 8;

public const string PLATFORM = "win64";

const int DU_FEEDBACK = 0;
const int DU_SELECTION = 1;
const int DU_REUPDATE = 2;
const int DU_CHANGELAYERS = 3;
const int DU_STARTPOINTCLOUD = 4;
const int _DU_TOTAL = 5;

public string cloud_base_url = "https://cloud.example";

//----------------------Logging and opening sockets---------------

public O_HeadSetAndController ghostHeadset, ghostController;  // We create ghost hands so that other players can see us
public O_Geometry o_geometry; // set from the editor
public LessonManager1 lessonManager; // set from the editor
public CloudNetworking cloudNetworkingPrefab; // set from the editor, so that it can be instantiated independently at any time
public MultiPlayer multiPlayerPrefab; // set from the editor

Model model;
StatEvent initial_model_stat_event;
TcpListener listener;
LocalThreadConnection local_conn;
CloudNetworking cloud_conn;
BaroqueUI.Timed.Time model_load_start_time;
string temporary_model_id;
static int _COUNT;
ActivityDetector activity_detector;

bool model_is_updating = true;
Action[] done_updating = new Action[_DU_TOTAL];

public long sketchup_version { get; private set; }
public long ruby_version { get; private set; }
public int extra_support_flags { get; private set; }

public bool CouldOpenSketchupGroups {
    get => (extra_support_flags & ESF_OPEN_SKETCHUP_GROUP) != 0;
}
public bool CouldOpenGroupsNatively {
    get => (extra_support_flags & ESF_EDIT_NATIVE_GROUP) != 0;
}
public bool OpenGroupsNatively {
    get => CouldOpenGroupsNatively && (!CouldOpenSketchupGroups || SettingsOptions.GetOpenGroupsNativelyOption());
}
public bool DontFixBoundingBoxAfterLoad {
    get => (extra_support_flags & ESF_NO_FIX_BBOX) != 0;
}

public float model_load_time { get; private set; }

void Start() {
    model = SceneLoader.Get<Model>();

    try {
        listener = new TcpListener(IPAddress.Loopback, 17352);
        listener.Start();
    } catch (SocketException e) {
        listener = null;
        BkgndThread.Start(() => {
            MessageBox.Show(String.Format("Error setting up connection on loopback port {0}\n\n{1}",
                                    17352, e), "VR Sketch");
        });
    }

    SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(ToolSelectionUI.UpdateEventNum.SERIALIZE,
                                                      SerializePosition);

    // Restore settings
    SkyboxPicker.LoadFromRegistry();
    if (SkyboxPicker.AlwaysHideWarehouse)
        TableauChanger.UpdateTableau(TableauChanger.Tableau.Outside);
    CustomWarehouse.LoadFromRegistry();

    AddAmplifyOcclusion.Setup();
    foreach (var cam in Baroque.GetAllCameras())
        cam.useOcclusionCulling = false;
}

private bool HardwareTooOld()
{
#if !TESTING
    if (OVRPlugin.GetSystemHeadsetType() == OVRPlugin.SystemHeadset.Oculus_Quest) {
        if (!MessageBoxDialog.IsMessageBoxVisible)
            MessageBoxDialog.OpenInToolbar(
                "Quest 1 no longer supported",
                MessageBoxDialog.RED,
                "You need to force your Quest 1 to install the version 17 of VR Sketch.  For details and the reason, see:\nhttps://cloud.example/quest1");
        return true;
    }
#endif
    return false;
}

// ----------------------------------------
//  Main half of communication functions.


void Log(string msg) {
    Debug.Log("[" + _COUNT.ToString() + "] " + msg);
    _COUNT++;
}

void OnApplicationQuit() {
    // This is called before "OnDestroy()".  Too late for
    // Start()->StartCoroutine(): it interrupts further
    // OnDestroy()...  So call directly any "save" function here

    if (model != null)
        model.SavePositionInExistingModel();
    if (listener != null)
        listener.Stop();

    ShutdownConn();

    WarehouseData.ClearTemporaryStorage();
    CustomWarehouse.RemoveOldFile();

    // kill also when testing in editor: run_background_job.exe keeps running,
    // and a second (invisible) instance of VR Sketch cannot be launched
    System.Diagnostics.Process.GetCurrentProcess().Kill();
}

public enum RecordOrPlay { None, Record, RecordPausedBlink1, RecordPausedBlink2, Play,
                           DonePlaying };

public RecordOrPlay IsRecordingOrPlayingVideo()
{
    return RecordOrPlay.None;
}

public void StopVideo()
{
}

public void ShutdownConn()
{
    StopVideo();
    if (local_conn != null) {
        local_conn.Shutdown();
        local_conn = null;
        DownloadStats.show_main = false;
    }
    if (cloud_conn != null) {
        cloud_conn.Shutdown();
        cloud_conn = null;
    }

    SceneLoader.OneShotEvent(() => SettingsDialog.RefreshCurrentPage());
}

public void AcceptedCloudConnection(IBinaryConnection local_binary_conn,
                                    CloudNetworking cloud_conn,
                                    bool early_message_mode)
{
    ShutdownConn();
    local_conn = new LocalThreadConnection(local_binary_conn,
                                           early_message_mode);
    this.cloud_conn = cloud_conn;
    DownloadStats.show_main = true;
}

private void AcceptNewConnection()
{
    try {
        Socket socket = listener.AcceptSocket();
        Log("Accepted connection from " + socket.RemoteEndPoint);
        ShutdownConn();
        local_conn = new LocalThreadConnection(socket);

        local_conn.SendObj(new KMyWindow() {
            hwnd = MessageBox.GetMyWindow(),
            vrsketch_version = RB_VERSION_ID,
        });
        DownloadStats.show_main = false;
    }
    catch (SocketException e) {
        Debug.LogWarning("Newly accepted connection error: " + e);
    }
}

void FixedUpdate()
{
    // Stay in listening mode
    if (listener != null && listener.Pending()) {
        AcceptNewConnection();
    }

    // Process incoming commands until exhausted
    while (local_conn != null) {
        QCommand cmd = local_conn.GetCommand();
        if (cmd == null)
            break;

        ProcessIncomingLocalCommand(local_conn, cmd);
    }

    // Video playback
    if (video != null)
        video.DoFixedUpdate();
}


public void HideRestOfModelSettingChanged()
{
    DoWhenNotUpdating(2, () => {
        if (local_conn != null && model.geometry != null) {
            int[] empty = new int[0];
            model.StartUpdate(empty, null, null);  // compute which group instances need to be hidden etc.
            model.geometry.bkgnd_thread.RFlush();  // start applying this (possibly in background)
        }
    });
}

public void ChangeVisibleLayers()
{
    DoWhenNotUpdating(3, () => {
        if (model.cloud_layers) {
            model.geometry.bkgnd_thread.RSetLayersForCloud(model.all_layers);
            int[] empty = new int[0];
            model.StartUpdate(empty, null, null);  // compute which group instances need to be hidden etc.
            model.geometry.bkgnd_thread.RFlush();  // start applying this (possibly in background)
        }
    });
}

//-----------------------------------------

void LogCommand(QCommand command, bool from_cloud)
{
}

//-----------------------------------------

void ModelIsNowLoaded(bool orient_anim_only = false)
{
    model_is_updating = false;

    if (SceneLoader.Get<CreateBase>().IsLoadingModel()) {
        SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
        SceneLoader.Get<CreateBase>().DoneLoadingModel();
        SceneLoader.Get<ToolSelectionUI>().StartupActivate();
        SceneLoader.Get<SplashScreen>().CompleteLoadingModel();
        model.frameAroundGroups = SettingsRendering.GetOptionGroupsFrame();

        SceneLoader.OneShotEvent(() => {
            if (model.initial_scale != 0) {
                Model.TeleportingBase.got_any_teleports_since_last_clear = 1;
                return;
            }

            if (model.all_scenes != null) {
                foreach (var scene in model.all_scenes) {
                    if (SettingsScenes.IsSceneAuto(scene.name)
                        && Model.TeleportingBase.got_any_teleports_since_last_clear == 0) {
                        model.TeleportCommand(scene.v_location, scene.hidden_layers);
                    }
                }
            }

            if (Model.TeleportingBase.got_any_teleports_since_last_clear == 0) {
                if (!DontFixBoundingBoxAfterLoad) {
                    var tel = new Model.TeleportingBackToWarehouse { fadeout_time = 0,
                                                                    telep_back = false };
                    tel.Start();
                }
                Model.TeleportingBase.got_any_teleports_since_last_clear = -1;
            }
        });

        initial_model_stat_event.Fire("model load");
        model.geometry.bkgnd_thread.EmitModelStats();

        if (model_load_start_time.seconds != 0) {
            model_load_time = BaroqueUI.Timed.time - model_load_start_time;
            Debug.Log("Model loaded in " + model_load_time.ToString() + " seconds");
            model_load_start_time.seconds = 0;
        }

        SceneLoader.OneShotEvent(() => SettingsDialog.RefreshCurrentPage());

        orient_anim_only = false;
        SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
    }
    else {
        if (!orient_anim_only)
            model.WarehouseDisappearsIfHighlyOutOfBounds();
        SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
    }
    SceneLoader.Get<Selection>().UpdateComplete(orient_anim_only);
    if (!orient_anim_only)
        model.UpdateAxesAndEditTransform();

    for (int i = 0; i < _DU_TOTAL; i++)
        if (done_updating[i] != null) {
            var act = done_updating[i];
            done_updating[i] = null;
            act();
        }

    model.ChangeHoleInGround();
}

public delegate void OperationExecuter(KBase obj);


//-------------Across initial passes------------------------

void CmdClearModel(LocalThreadConnection local_conn,
                   Vector3d[] min_max, float initial_scale = 0, int num_cdef_estimates = 1,
                   bool tutorial = false, long sketchup_version = 0,
		           long ruby_version = 0, int extra_support_flags = 0)
{
    lessonManager.StopTutorial();

    if (cloud_conn == null)
        RemoveCloudNetworking();
    Model.TeleportingBase.ClearAllTeleports();

    model.SavePositionInExistingModel();

    this.sketchup_version = sketchup_version;
    this.ruby_version = ruby_version;
    if (IsViewingCloudModel()) {
        extra_support_flags |= ESF_EDIT_NATIVE_GROUP;
        extra_support_flags &= ~ESF_OPEN_SKETCHUP_GROUP;
    }
    if ((extra_support_flags & (ESF_OPEN_SKETCHUP_GROUP | ESF_EDIT_NATIVE_GROUP)) == 0)
        extra_support_flags |= ESF_OPEN_SKETCHUP_GROUP;
    this.extra_support_flags = extra_support_flags;

    model_is_updating = true;
    model.SetupEmptyModel(min_max, initial_scale, tutorial);

    SceneLoader.Get<CustomizeController>().StartCustomizing();
    SceneLoader.Get<SplashScreen>().ShowSplashScreen(num_cdef_estimates, local_conn.mp_session);

    SceneLoader.Get<NoteLines>().ClearNoteLines();
    SceneLoader.Get<PointCloudStarter>().ClearPointCloud();
    SettingsRendering.AdjustDisplayQuality();

    SceneLoader.Get<CustomSceneData>().ClearCustomSceneData();

    model.geometry.bkgnd_thread.progress = (msg, orient_anim_only) => {
        Debug.Assert(msg == "Flush");
        SceneLoader.OneShotEvent(() => {
            var g = model.geometry;
            if (g == null)
                return;
            if (g.large_sketches[0].WaitingToFlush) {
                SceneLoader.OneShotEvent(() => {
                    if (model.geometry == g && local_conn == this.local_conn)
                        ModelIsNowLoaded(orient_anim_only);
                });
            }
            else if (this.local_conn == local_conn)
                ModelIsNowLoaded(orient_anim_only);
        });
    };
    model.geometry.bkgnd_thread.refresh_cdef = cdef => {
        if (cdef.cdef_id != null)
            local_conn.SendObj(new KRefreshCDef { id = cdef.cdef_id.Value });
    };
    ExecuteOp.RemoveBlinkingGameObjects(0);  // remove potential feedback corresponding to the last voice command '%'

    model_load_time = 0;
    model_load_start_time = BaroqueUI.Timed.time;
}

void CmdCustomSceneData(string name, byte[] rawdata)
{
    SceneLoader.Get<CustomSceneData>().SetCustomSceneData(name, rawdata);
}

void CmdMaterials(string[] material_names, Matrix4x4d edit_transform)
{
    model.SetEditTransform(edit_transform);
    SceneLoader.Get<Materials>().SetNames(material_names);
}

void CmdStartUpdate(Matrix4x4d axes_transform, int[] id_list, double[] path_group_id = null,
                    string[] undo_history = null, int undone_ops = 0)
{
    model.SetAxesTransform(axes_transform);

    if (undo_history == null)
        undo_history = Array.Empty<string>();

    model.SetUndoHistory(undo_history, undone_ops);

    if (path_group_id == null)
        path_group_id = Array.Empty<double>();  // older Plugin, all top-level instances

    SourceMaterial[] model_materials = SceneLoader.Get<Materials>().GetAllModelMaterials();
    model.StartUpdate(id_list, path_group_id, model_materials);
    model_is_updating = true;
}

//-------------Across several passes------------------------

void CmdSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate = null,
                    int flags = 0, string name = null, QDynComp[] dyncomps = null)
{
    model.geometry.bkgnd_thread.RSetEntities(cdef_id, rawdata, bounds_estimate, flags, name, dyncomps);
    SceneLoader.Get<SplashScreen>().ProgressReceiveCDef();
}

void CmdModelComplete(int num_textures=0)
{
    model.geometry.bkgnd_thread.RFlush();
    SceneLoader.Get<SplashScreen>().CompleteReceivedAllCDefs(num_textures);
}

void CmdTexturesComplete(string[] skm_directories = null)
{
    LocalFilesSkmReader.Initialize(skm_directories);
    RemoteSkmReader.Initialize();
    MaterialSkmContent.ClearCache();

    //model.geometry used to be a singleton object, but now it is discarded whenever we change the model.
    model.geometry.textures_complete = true;
    SceneLoader.Get<SplashScreen>().CompleteReceivedAllTextures();
    if (local_conn != null)
        local_conn.StopEarlyMessageMode();
}
int feedback_id = -1;   // -1=not started any feedback, 0=active off voice feedback (max 3 actions atm), N=cancel all VF with IDs < N

void CmdCancelWait(int command_id) {

    if (command_id == 0)
        feedback_id = 0;    // First VF message is cancelable and it turns the id 0 off any following VF.
    else if (feedback_id != 0 && command_id > feedback_id)   // command_id==0 means not only remove voice feedback but also everything like wait animation.
        feedback_id = command_id;

    DoWhenNotUpdating(0, () => {
        ExecuteOp.RemoveBlinkingGameObjects(feedback_id);
        feedback_id = -1; // not running VF anymore
    });
}

QCommand _latest_selection_command;

void _PushUpdateLatestSelection()
{
    DoWhenNotUpdating(1, () => {
        using (var read_lock = SceneLoader.Get<Model>().geometry.TryReadAccess()) {
            if (read_lock == null) {
                SceneLoader.OneShotEvent(_PushUpdateLatestSelection);
                return;
            }
            QCommand command = _latest_selection_command;
            _latest_selection_command = null;

            var group = read_lock.CurrentGroup();
            int uid = group.gdef.cdef.cdef_id.Value;
            if (uid != command.id)
                return;
            SceneLoader.Get<Selection>().SetSelection(command.id_list,
                                                      QCommand.Vec3dList(command.v));
        }
    });
}

void ProcessSelectionCmd(QCommand command)
{
    bool proceed = _latest_selection_command == null;
    _latest_selection_command = command;
    if (proceed)
        _PushUpdateLatestSelection();
}

//-----------Main dispatcher-----------

void ProcessIncomingLocalCommand(LocalThreadConnection local_conn, QCommand command)
{
    // --- position of the plugin's head and hands
    if (string.IsNullOrEmpty(command.cmd)) {
        local_conn.ReceiveRemotePlayerPosition(command._rawdata);
    }
    else if (command.cmd == "mouse") {
        var reporter = SceneLoader.Get<MouseReporter>();
        if (command.v == null)
            reporter.MouseInactive();
        else
            reporter.MouseActive(QCommand.Vec3dList(command.v));
    }
    else {
        LogCommand(command, cloud_conn != null);

        switch (command.cmd) {

        //---------

        case "clearmodel": {
            string model_id = (command.history != null && command.history.Length != 0
                          ? command.history[0] : null);
            if (model_id != null && model_id == temporary_model_id) {
                model.geometry.bkgnd_thread.RClearGeometry();
                break;
            }
            temporary_model_id = model_id;
            if (command.id !=RB_VERSION_ID && (command.id>-10000 || command.id<-19999)&&local_conn.check_version){
                // The version and id should be different only when connecting over WIFI.
                // Don't ask about it when we are connected to Sketchup on local machine.
                SceneLoader.OneShotEvent(() => MessageBoxDialog.OpenMessageBoxDialog(null,
                    "Version mismatch", MessageBoxDialog.RED,
                    "This is VR Sketch " + VRSKETCH_VERSION + " (code " + RB_VERSION_ID.ToString()
                    + "). But the internal version of the SketchUp extension is "
                    + command.id.ToString() + ". Please close and restart VR Sketch."));
            }
            CmdClearModel(local_conn, QCommand.Vec3dList(command.transform),
                          command.v.Length > 3 ? (float)command.v[3] : 0,
                          (int)command.v[0], (command.v.Length > 1 && command.v[1] != 0),
                          command.v.Length > 2 ? (long)command.v[2] : 0,
			              command.id,
			              (int)command.v.GetValueOrDefault(4));
            initial_model_stat_event.Rearm();
            break;
        }

        case "setentities":
            CmdSetEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform),
                           (command.v != null && command.v.Length > 0) ? (int)command.v[0] : 0,
                           command.name, command.dyncomp);
            break;
        case "addentities":
            model.geometry.bkgnd_thread.RAddEntities(command.id, command._rawdata, QCommand.Vec3dList(command.transform), command.name, command.dyncomp);
            break;
        case "auto_transform_cdefs_done":
            model.geometry.bkgnd_thread.RStartUpdate(new int[]{}, command.v, null, null);
            model.geometry.bkgnd_thread.RFlush();
            break;
        case "remove_cdefs":
            model.geometry.bkgnd_thread.RRemoveCDefs(command.id_list);
            break;
        case "modelcomplete":
            CmdModelComplete((int)command.v[0]);
            break;
        case "cancelwait":
            CmdCancelWait(command.id);
            break;
        case "texturescomplete":
            CmdTexturesComplete(command.names);
            break;
        case "updatecomplete":
            model.geometry.bkgnd_thread.RFlush();
            break;

        //---------

        case "custom_scene_data":
            CmdCustomSceneData(command.name, command._rawdata);
            break;

        case "teleport":
            model.TeleportCommand(command.v, null);
            break;

        case "setconfig":
            if (command.name == "cloud_server") {
                // recorded multiedit models contain this setting when the recording
                // is to be played in an intranet with a custom URL
                cloud_base_url = command.names[0];
            }
            else {
                model.SetConfig(command.name, command.v, command.names, null, cloud_conn != null);
            }
            break;
         case "start_update":
            CmdStartUpdate(QCommand.Matrix(command.transform), command.id_list, command.v,
                           command.history, command.undone_ops);
            break;

        case "materials":
            CmdMaterials(command.names, QCommand.Matrix(command.transform));
            break;
        case "material":
            SceneLoader.Get<Materials>().ImportMaterial(command);
            break;
        case "texture":
            SceneLoader.Get<Materials>().ImportTexture(command);
            SceneLoader.Get<SplashScreen>().ProgressReceiveTexture();
            break;
        case "selection":
            if (!OpenGroupsNatively)
                ProcessSelectionCmd(command);
            break;
        case "selection_client":
            if (OpenGroupsNatively && command.undone_ops == NativeGroupClientId)
                ProcessSelectionCmd(command);
            break;
        case "shadow_info":
            model.SetShadowAndFogInfoFromNetwork(command.v, command.transform);
            break;

        case "select_mat":
            // "material_selected" command ignored for now
            model.materials.TryReplaceMaterialByName(command.name);
            break;

        case "new_mat":
            MaterialBaseContent.GotMsgNewMat(command.name);
            break;

        //--------- placed by users only in Client=Plugin

        case "components":
            SettingsComponents.UpdateComponentList(command);
            break;
        case "component_thumbnail":
            SettingsComponents.UpdateComponentThumbnail(command);
            break;

         case "notes":
            SceneLoader.Get<NoteLines>().SetNoteLines(command.notes, command._rawdata);
            break;
         case "notes_delta":
            SceneLoader.Get<NoteLines>().SetNoteLinesDelta(command, command._rawdata);
            break;

         case "found_faces":
            T_Pencil.got_msg_found_faces = true;
            break;

         case "scenes":
            model.all_scenes.Clear();
            foreach (string s in command.names) {
                model.all_scenes.Add(new Model.Scene { name = s });
            }
            SettingsScenes.UpdatedSceneList();
            break;

         case "set_scene":
            if (command.id < model.all_scenes.Count) {
                model.all_scenes[command.id].v_location = command.v;
                model.all_scenes[command.id].hidden_layers = command.id_list;
            }
            break;

         case "layers": {
            var all_layers_ = new Model.Layer[command.names.Length];
            for (int i = 0; i< command.names.Length; i++) {
                bool visible = (command.id_list[i] & 1) != 0;
                all_layers_[i] = new Model.Layer {
                    name = command.names[i],
                    self_visible = visible, default_visible = visible,
                };
            }

            if (command.history != null) {
                HashSet<int> expanded_folders = new HashSet<int>(SettingsLayers.EnumLayerFolders().Where(
                    fld => fld.expanded).Select(fld => fld.entity_id));
                var dict = new Dictionary<int, Model.LFolder>();
                foreach (string input in command.history) {
                    string[] splitted = input.Split(new[] { ':' }, 2);
                    if (splitted.Length != 2)
                        continue;
                    bool nam_self_visible = !splitted[0].EndsWith("!");
                    string[] splitted_ids = splitted[0].TrimEnd('!').Split(',');
                    int[] id_and_parent_id = splitted_ids.Select((string s) => {
                        if (!int.TryParse(s, out var n))
                            n = -1;
                        return n;
                    }).ToArray();
                    if (id_and_parent_id.Length < 2)
                        continue;
                    int nam_folder_id = id_and_parent_id[0];
                    dict.TryGetValue(id_and_parent_id[1], out var nam_parent_folder);

                    var new_valid_folder = new Model.LFolder { name=splitted[1],
                                                               folder=nam_parent_folder,
                                                               self_visible=nam_self_visible,
                                                               default_visible=nam_self_visible,
                                                               entity_id=nam_folder_id,
                                                               expanded=expanded_folders.Contains(nam_folder_id) };
                    dict[nam_folder_id] = new_valid_folder;

                    for (int i = 2; i < id_and_parent_id.Length; i++) {
                        int index = id_and_parent_id[i];
                        if (index >= 0 && index < all_layers_.Length)
                            all_layers_[index].folder = new_valid_folder;
                    }
                }
            }

            model.all_layers = all_layers_;
            if ((command.v).GetValueOrDefault(0) > 0) {
                model.cloud_layers = true;
                model.geometry.bkgnd_thread.RSetLayersForCloud(all_layers_);
            }
            SettingsLayers.UpdatedLayerList();
            break; }

//--------- placed by users only in Server=Ruby mode

        case "debug":
            Debug.Log("net debug: " + command.name);
            break;

        case "start_tutorial":
            lessonManager.StartTutorial(command.id);
            break;

        case "start_tutorial_video":
            lessonManager.StartTutorialVideo(command._rawdata);
            break;

        case "load_remote_model": {
            LoadRemoteModel(command.name);
            break; }
        case "model_filename":
            model.filename = command.name;
            model.model_guid = command.names.GetValueOrDefault(0);
            model.RestorePositionInNewModel();
            break;
        case "model_filename_save":
            switch (command.id) {
            case 0:
                ShowMessageBox("Error", true, $"Failed to save file '{command.name}'");
                break;
            case 1:
                model.filename = command.name;
                model.model_guid = command.names.GetValueOrDefault(0, model.model_guid);
                SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary,
                                                            "saved", null);
                break;
            case -1:
                ShowMessageBox($"Save model...", false, $"This model will be saved in the file\n{command.name}", click_ok: ctrl => {
                        T_Select.ExecuteSave(command.name);
                },force_non_modal:false);
                break;
            case -2:
                ShowMessageBox("Error", true, $"File saving is disabled in SketchUp");
                break;
            }
            break;

        case "skm_loaded":
            RemoteSkmReader.CommandSkmLoaded(command);
            break;

        case "point_cloud":
            DoWhenNotUpdating(4, () => SceneLoader.Get<PointCloudStarter>().CommandPointCloud(command, RealLocalConnection));
            break;

        case "point_cloud_data":
            SceneLoader.Get<PointCloudStarter>().CommandPointCloudData(command);
            break;

        case "recdata":
            var dlg = PopupDialogsContainer.GetDialog<AudioDlgPlayer>();
            if (dlg != null)
            dlg.RecDataCommand(command); // replaces the voice buffer with the one described in recdata
            break;

        case "text_on_controller":
            if (command.names != null && command.names.Length >= 2)
                ShowMessageBox(command.names[0], false, command.names[1]);
            else
                SetErrorTextOnController(command.name);
            break;
        case ("private_warehouse_reply"):
            WarehouseData.PrivateSearchResult.CommandReply(command);
            break;

        //---------
        case "disconnected":
            ShutdownConn();
            Log("Lost connection");
            break;

        default: UnityEngine.Debug.LogWarning("[" + (_COUNT-1).ToString()
                                            + "] Unexpected local command: " + command.cmd);
            break;
        }
    }
}

void RemoveCloudNetworking()
{
    CloudNetworking cloudNetworking = FindObjectOfType<CloudNetworking>();
    if (cloudNetworking != null && cloudNetworking != default)
        cloudNetworking.gameObject.DestroyGameObject();
}

public void LoadRemoteModel(string url, string base_url = null)
{
    if (base_url is null)
        base_url = this.cloud_base_url;

    bool check_for_basic_url = !url.StartsWith("multiedit:");

    if (check_for_basic_url && !CloudNetworking.IsValidRemoteModel(base_url, url)) {
        Debug.LogError("not a valid remote model url: " + url);
        return;
    }

    ShutdownConn();
    RemoveCloudNetworking();

    if (!check_for_basic_url) {
        var collab_code = FindObjectOfType<CollabCode>();
        if (collab_code == null) {
            SceneLoader.Get<SplashScreen>().ShowCollabScreenNote(console_start: true);
            collab_code = FindObjectOfType<CollabCode>();
            Debug.Assert(collab_code != null);
        }
        collab_code.SendCodeFromNetworkConn(url.Substring("multiedit:".Length));
    }
    else {
        CloudNetworking cloudNetworking = Instantiate(cloudNetworkingPrefab);
        cloudNetworking.LoadRemoteModel(base_url, url);
    }
}

//-------------Controller/Headset positions---Thread running SerializePosition()--------

void SerializePosition(BaroqueUI.Controller[] controllers)
{
    if (!model_is_updating)
        SendPositionUpdate();

    if (video != null)
        video.DoPositionUpdate();
}

void SendPositionUpdate()
{
    if (local_conn != null && !local_conn.IsDisconnected())
        local_conn.SendPositionUpdate();
    if (cloud_conn != null && !cloud_conn.IsDisconnected())
        cloud_conn.SendPositionUpdate();
    activity_detector.Ping();
}


     //-----------------------------------------

public bool ExecuteOperations(List<KBase> descriptions, bool report_errors=true)
{
    if (descriptions.Count == 0)
        return false;

    if (local_conn != null && !local_conn.IsDisconnected()) {
        local_conn.SendObjs(descriptions);
        return true;
    }

    if (!report_errors)
        return false;

    string short_text;
    if (local_conn != null && local_conn.IsDisconnected())
        short_text = "Lost\nSkUp";
    else
        short_text = "No\nEdits";
    SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary,
                                                short_text, null);
    return false;
}

public OperationExecuter GetThreadedOperationExecuter() {
    var conn = local_conn;
    return obj => {
        if (conn != null && !conn.IsDisconnected())
            conn.SendObj(obj);
    };
}

public static void SetErrorTextOnController(string text)
{
    SceneLoader.OneShotEvent(() =>
        SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Temporary, text
    ));
}

public static void ReportGenericNetworkError()
{
    string short_text;
    short_text = "Network\nError";
    SetErrorTextOnController(short_text);
}

public bool ExecuteDirectOperation(KBase op)
{
    if (local_conn != null && !local_conn.IsDisconnected()) {
        local_conn.SendObj(op);
        return true;
    }
    return false;
}

public void SendWarning(string html_text)
{
    List<KBase> warning = new List<KBase>() { new KWarning() { html_text = html_text } };
    ExecuteOperations(warning);
}

public bool IsConnectedForEdits()
{
    return (local_conn != null && !local_conn.IsDisconnected() && cloud_conn == null &&
            !model.allowed_actions[Model.AA_READONLY]);
}

/// True if connected to a remote (cloud) server.  The behavior is the same
/// as the local server except that undo go back at the start of the multiedit
/// session.
public bool IsConnectedRemotely()
{
    return cloud_conn != null && !cloud_conn.IsDisconnected();
}

public bool IsViewingCloudModel()
{
    return cloud_conn != null;
}

public void CloudExecuteOperations(List<object> operations)
{
    if (IsConnectedRemotely())
        cloud_conn.CloudExecuteOperations(operations);
}

/// True if connected collaboratively, either remotely or by using the Plugin as a server
public bool IsConnectedCollaboratively(out MultiPlayerNetworking mp_session)
{
    mp_session = (local_conn is LocalThreadConnection conn && !conn.IsDisconnected() ? conn.mp_session : null);
    return mp_session != null;
}

/// True if connected collaboratively, either remotely or by using the Plugin as a server
public bool IsConnectedMultiplayer(out IMultiPlayerNetworking mpnet)
{
    if (IsConnectedCollaboratively(out var lmp))
        mpnet = lmp;
    else if (IsConnectedRemotely())
        mpnet = cloud_conn;
    else
        mpnet = null;
    return mpnet != null && mpnet.GetMultiPlayer() != null;
}

public int NativeGroupClientId {
    get {
        if (IsConnectedCollaboratively(out var lmp))
            return lmp.SelfClientId;
        return 0;
    }
}

//--------------------End operations------------------------------

void DoWhenNotUpdating(int index, Action act)
{
    if (model_is_updating)
        done_updating[index] = act;
    else
        act();
}

//----------------------Begin/end operation infrastructure---------------

VideoReaderWriter video = null;

public bool CheckRubyVersion(long req_ruby_version)
{
    if (ruby_version >= req_ruby_version)
        return true;
    ShowMessageBox("Error", true,
        "This command cannot be completed because the 'VR Sketch' extension inside SketchUp is too old.");
    return false;
}

//----------------------------Messages.

Queue<Action> pending_message_boxes = null;

IEnumerator ShowNextPendingMessageBoxes()
{
    while (true) {
        yield return null;
        if (pending_message_boxes.Count == 0) {
            pending_message_boxes = null;
            yield break;
        }
        if (!MessageBoxDialog.IsMessageBoxVisible && !model_is_updating)
            pending_message_boxes.Dequeue()();
    }
}

public void ShowMessageBox(string title, bool is_red, string text,
                    System.Action<Controller, bool> click_yes_no = null,
                    System.Action<Controller> click_ok = null,
                    bool force_non_modal = false,
                    string force_ok_text_with_cancel = null,
                    Transform in_front_of = null)
{
    SceneLoader.OneShotEvent(delegate {
        if (pending_message_boxes == null)
        {
            pending_message_boxes = new Queue<Action>();
            StartCoroutine(ShowNextPendingMessageBoxes());
        }
        // Queue it
        pending_message_boxes.Enqueue(() => {
            MessageBoxDialog.OpenInToolbar(title, is_red ? MessageBoxDialog.RED : MessageBoxDialog.BLACK,
                                           text, click_yes_no, click_ok, force_non_modal,
                                           force_ok_text_with_cancel, in_front_of);
        });
    });  // end enqueue
}

public bool RealLocalConnection {
    get => local_conn != null && local_conn.real_local_connection;
}

//-----------------------------------------

class LocalThreadConnection : GenericThreadConnection
{
    public bool check_version { get; private set; } = true;
    internal bool real_local_connection = false;
    BaroqueUI.Timed.Time next_sending_position;

    internal MultiPlayerNetworking mp_session;

    public LocalThreadConnection(IBinaryConnection binary_conn, bool early_message_mode)
    {
        check_version = false;
        mp_session = binary_conn as MultiPlayerNetworking;
        Start(binary_conn, early_message_mode);
    }
    public LocalThreadConnection(Socket socket)
    {
        real_local_connection = true;
        Start(new SocketBinaryConnection(socket), !real_local_connection);
    }
    protected override void LogOutboundPacket(string s)
    {
        UnityEngine.Debug.Log(s);
    }
    public void ReceiveRemotePlayerPosition(byte[] rawdata)
    {
        if (mp_session != null)
            mp_session.ReceiveRemotePlayerPosition(rawdata);
    }
    public void SendPositionUpdate()
    {
        if (mp_session != null) {
            mp_session.SendPositionUpdate(this);
            return;
        }
        if (BaroqueUI.Timed.time < next_sending_position)
            return;
        next_sending_position = BaroqueUI.Timed.time + 0.1f;  // 10x per second

        Model model = SceneLoader.Get<Model>();
        Transform model_transform = model.transform;

        List<float> matrix16s_flags = new List<float>();

        Vector3? notepencil_2d_pos = null;

        //NB: the unit is the Unity meter

        Transform head_transform = Baroque.GetHeadTransform();
        Matrix4x4 head_inside_model = (model_transform.worldToLocalMatrix
                                    * head_transform.localToWorldMatrix);
        float[] matrix16 = KApplyGeometry.Matrix16a(head_inside_model);
        if (CheckFinite.IsFinite(matrix16)) {
            matrix16s_flags.Add(0);
            matrix16s_flags.AddRange(matrix16);

            var pos_3 = new Vector3(0.0f, -0.13f, -0.221f);
            var pos_5 = model_transform.InverseTransformPoint(
                            head_transform.TransformPoint(pos_3));
            notepencil_2d_pos = pos_5
                + new Vector3(0, 0.38f / model_transform.localScale.y, 0);

            if (ScalerRotater.ModelIsStraightUp() && model_transform.localScale.y > 0.3183f) {
                var horizontal = head_inside_model.MultiplyVector(Vector3.forward);
                horizontal.y = 0;
                if (horizontal.sqrMagnitude < 1e-10)   // in case of looking up
                    horizontal = Vector3.forward;

                var rotation = Quaternion.LookRotation(horizontal, Vector3.up);
                float new_scale = 1 / model_transform.localScale.y;
                Matrix4x4 ortho = Matrix4x4.TRS(pos_5, rotation,
                                                new_scale * Vector3.one);
                KApplyGeometry.Matrix16a(ortho, matrix16);

                if (CheckFinite.IsFinite(matrix16)) {
                    matrix16s_flags.Add(1);
                    matrix16s_flags.AddRange(matrix16);
                }
            }

            foreach (var controller in Baroque.GetControllers())
            {
                Transform t = null;
                var m = controller.controllerModel;
                if (controller.isTrackingWithSomeConfidence)
                {
                    t = controller.transform;
                }

                if (t != null)
                {
                    Matrix4x4 controller_inside_model = (model_transform.worldToLocalMatrix
                                                              * t.localToWorldMatrix);
                    int flag;
                    if (m == Controller.Model.OculusTouch ||
			            m == Controller.Model.PicoNeo3    ||
                        m == Controller.Model.Other) {
                        if (controller.index == 1) {
                            // mirror the controller position
                            controller_inside_model *= Matrix4x4.Scale(new Vector3(-1, 1, 1));
                        }
                        flag = 4;
                    }
                    else flag = 3;

                    KApplyGeometry.Matrix16a(controller_inside_model, matrix16);
                    if (CheckFinite.IsFinite(matrix16)) {
                        matrix16s_flags.Add(flag);
                        matrix16s_flags.AddRange(matrix16);
                    }
                }
            }
        }

        Vector3 new_teleport_position;
        Quaternion new_teleport_rotation;
        int new_teleport_center_layer;
        if (SceneLoader.Get<Teleporter>().GetDestinationPosRot(out new_teleport_position,
                                                         out new_teleport_rotation,
                                                         out new_teleport_center_layer)) {
            Matrix4x4 new_teleport = Matrix4x4.TRS(new_teleport_position, new_teleport_rotation, 1 * Vector3.one);

            KApplyGeometry.Matrix16a(new_teleport, matrix16);
            if (CheckFinite.IsFinite(matrix16))
                {
            matrix16s_flags.Add(2);
            matrix16s_flags.AddRange(matrix16);
                }
        }

        KPositionMsg msg = new KPositionMsg { m = matrix16s_flags.ToArray() };
        if (notepencil_2d_pos != null) {
            float[] xy = KApplyGeometry.Vec3a(notepencil_2d_pos.Value);
            if (CheckFinite.IsFinite(xy))
                msg.v = xy;
        }
        SendObj(msg);
    }
}

}
}
