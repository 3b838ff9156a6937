/*
 * Drives a popup dialog that plays, records and erases the sound attached to one text note. Start
 * captures the note's entity id and component geometry, then ReloadDpy sends an audio play request
 * through NetworkConn. RecDataCommand takes a header command that sets the page count, and later
 * commands whose raw pages feed an AudioClipReader child. A Mode value, set only through
 * SetButtonsActive, decides which buttons, labels and scrollbar state are live. Per-frame
 * coroutines animate the wave icon and advance playback or recording until the mode changes, and a
 * recording goes through an AudioClipWriter child and is committed or erased with text-tool
 * operations.
 */
using BaroqueUI;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;


namespace VRSketch4 {
    namespace Dialog {

        public class AudioDlgPlayer : MonoBehaviour {
            public RawImage waveIconImage;
            public Color waveIconDisabled, waveIconReady, waveIconPlay, waveIconRecord;
            public ScrollbarWithClick scrollbar;
            public Button playButton, pauseButton, recButton, closeButton;
            public Text recordingText;
            /// <summary>
            /// Empty is what MakeEmpty sets, with zero pages and the record button usable; Nothing
            /// also disables recording and is used briefly while the dialog reloads.
            /// </summary>
            enum Mode { Nothing, Empty, ReadyToPlay, Playing, Recording };

            /// <summary>
            /// Display of the note this dialog serves; it must be assigned before Start runs or the
            /// dialog destroys itself, and TextNotesUpdated looks it up again after every notes
            /// update.
            /// </summary>
            internal TextNoteDisplay dpy;
            int text_entity_id;
            GroupGeometry text_ggeom;
            /// <summary>
            /// Value of v[1] from the last accepted header; together with num_pages it lets a
            /// repeated header for the same recording be ignored.
            /// </summary>
            double text_date;
            /// <summary>
            /// Page count announced by the header; zero means nothing to play, which ClickPlay and
            /// ClickPause turn into MakeEmpty.
            /// </summary>
            int num_pages;
            RectTransform waveIconRtr;
            /// <summary>
            /// auto_start is true when the note already had sound at Start, so the first accepted
            /// header starts playback; it is cleared after that header and when a recording ends.
            /// </summary>
            bool auto_start, current_text_selected;
            bool _auto_close;
            /// <summary>
            /// Acts only on a change: turning it on selects the close button, turning it off
            /// deselects the popup. While it is on, recording is disabled and finishing playback
            /// destroys the dialog instead of rewinding.
            /// </summary>
            internal bool AutoClose
            {
                get => _auto_close;
                set {
                    if (_auto_close != value) {
                        _auto_close = value;
                        if (_auto_close)
                            closeButton.Select();
                        else
                            PopupDialogCanvas.Deselect();
                    }
                }
            }

            Coroutine sb_pos_changing;

            /// <summary>
            /// Reader and writer each live on their own child GameObject under this dialog, and
            /// destroying that GameObject is how playback or recording is stopped.
            /// </summary>
            AudioClipReader clip_reader;
            AudioClipWriter clip_writer;
            Mode current_mode;

            /// <summary>
            /// The text_notes_updated subscription made here is removed in OnDestroy. If dpy was
            /// never assigned, the dialog removes itself before touching any other field.
            /// </summary>
            void Start()
            {
                if (dpy == null) {      // error
                    DestroyExtensions.DestroyGameObject(gameObject);
                    return;
                }
                text_entity_id = dpy.entity_id;
                text_ggeom = dpy.entity_ggeom;

                waveIconRtr = waveIconImage.rectTransform;
                SetButtonsActive(Mode.Nothing);

                TextNotes.text_notes_updated += TextNotesUpdated;

                auto_start = dpy.has_sound;
                ReloadDpy();

                scrollbar.onPointerUp += ScrollbarClicked;
            }

            /// <summary>
            /// Requests the sound only while dpy still refers to the entity and component geometry
            /// captured in Start and reports sound; any mismatch or missing sound resets to the
            /// empty state.
            /// </summary>
            void ReloadDpy()
            {
                if (dpy != null && dpy.entity_id == text_entity_id && dpy.entity_ggeom == text_ggeom &&
                    dpy.has_sound) {
                    var ops = new System.Collections.Generic.List<KBase>();
                    ops.Add(new KAudioSubcmdPlay { text_id = text_entity_id, cdef_id = (int)text_ggeom.gdef.cdef.cdef_id });
                    SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
                }
                else {
                    MakeEmpty();
                }
            }

            /// <summary>
            /// Destroying the reader here also means data pages that arrive afterwards are dropped
            /// until ClickPlay creates a new one.
            /// </summary>
            void MakeEmpty()
            {
                num_pages = 0;
                SetButtonsActive(Mode.Empty);
                if (clip_reader != null)
                    DestroyExtensions.DestroyGameObject(clip_reader.gameObject);
                clip_reader = null;
            }

            public void RecDataCommand(QCommand command)
            {
                // one command has header with v containing the text id and sound size,
                // the next commands have no header and follow the sound data.
                if (command.v != null && command.v.Length >= 2) {
                    // A header is accepted only if v[0] matches this text and, when an id list is
                    // present, its first id matches the component; a mismatch empties the player.
                    int text_id = (int)command.v[0];       // float -> int
                    if (text_id != text_entity_id) {
                        MakeEmpty();
                        return;
                    }
                    if (command.id_list != null && command.id_list.Length >= 1) {
                        int cdef_id = command.id_list[0];
                        if (cdef_id != text_ggeom.gdef.cdef.cdef_id) {
                            MakeEmpty();
                            return;
                        }
                    }
                    // Same date, format 1 and page count as the loaded recording, so the header is
                    // a repeat and the player keeps its state. Example: v = [42, 5.0, 1, 10]
                    // arriving after an identical header returns here.
                    if (command.v[1] == text_date && command.v[2] == 1 && (int)command.v[3] == num_pages)
                        return;

                    // A new recording: the old reader and pages are discarded first. A format
                    // other than 1 shows an error and leaves text_date unchanged, so a later valid
                    // header is not mistaken for a repeat.
                    MakeEmpty();
                    if (command.v.Length >= 3) {
                        if (command.v[2] != 1) {
                            NetworkConn.SetErrorTextOnController("bad\nformat");
                            return;
                        }
                        num_pages = (int)command.v[3];
                        // ClickPlay creates the reader that the following data commands fill;
                        // ClickPause leaves it absent, so pages arriving before Play is pressed
                        // are dropped.
                        if (auto_start)
                            ClickPlay();
                        else
                            ClickPause();
                    }
                    text_date = command.v[1];
                    auto_start = false;
                }
                else {
                    // Data commands carry the page index in command.id and the bytes in _rawdata.
                    if (clip_reader != null)
                        clip_reader.AddPage(command.id, command._rawdata);
                }
            }

            /// <summary>
            /// Every mode change passes through here. It also destroys any clip writer, so
            /// recording code must create the writer after switching to Recording and call
            /// StopWriting before leaving it.
            /// </summary>
            void SetButtonsActive(Mode mode)
            {
                current_mode = mode;
                SetButtonActive(playButton, mode == Mode.ReadyToPlay);
                SetButtonActive(pauseButton, mode == Mode.Playing);
                // Recording is offered in Empty, ReadyToPlay (where the button erases) and
                // Recording (where it stops), but not while playing, in auto-close mode, or when
                // the component holding the text is inactive.
                SetButtonActive(recButton, mode != Mode.Nothing && mode != Mode.Playing && !AutoClose
                                           && text_ggeom.is_active_self);
                string str; string tooltip;
                bool scrollbar_enabled = false;
                switch (mode) {
                case Mode.Recording:
                    (str, tooltip) = ("■", "stop recording");
                    waveIconImage.color = waveIconRecord;
                    break;
                case Mode.ReadyToPlay:
                    (str, tooltip) = ("<size=40>✖</size>", "erase recording");
                    waveIconImage.color = waveIconReady;
                    scrollbar_enabled = true;
                    break;
                case Mode.Playing:
                    (str, tooltip) = ("<size=40>✖</size>", "");
                    waveIconImage.color = waveIconPlay;
                    scrollbar_enabled = true;
                    break;
                // Covers Nothing and Empty: the record label with the disabled colour, and the
                // scrollbar rewound to the start.
                default:
                    (str, tooltip) = ("●", "record");
                    waveIconImage.color = waveIconDisabled;
                    scrollbar.value = 0;
                    break;
                }
                // An inactive component replaces every non-empty tooltip; the empty Playing
                // tooltip stays empty.
                if (!text_ggeom.is_active_self && tooltip != "")
                    tooltip = "(must first open the component containing this text)";
                scrollbar.interactable = scrollbar_enabled;
                scrollbar.gameObject.SetActive(mode != Mode.Recording);
                recordingText.gameObject.SetActive(mode == Mode.Recording);

                // The record button's first two children both carry the label text.
                for (int i = 0; i < 2; i++)
                    recButton.transform.GetChild(i).GetComponent<Text>().text = str;
                recButton.GetComponent<HintInPopupDialog>().hint = tooltip;
                if (clip_writer != null)
                    DestroyExtensions.DestroyGameObject(clip_writer.gameObject);
                clip_writer = null;
                // Full amplitude, so the icon keeps its 100-unit height whenever no coroutine
                // animates it.
                SetWaveIconAmplitude(1);
            }

            /// <summary>
            /// Besides the interactable flag, the button's second child is shown only while the
            /// button is usable.
            /// </summary>
            void SetButtonActive(Button btn, bool active)
            {
                btn.interactable = active;
                btn.transform.GetChild(1).gameObject.SetActive(active);
            }

            /// <summary>
            /// Needs a positive page count and otherwise falls back to the empty state. The reader
            /// is created once and reused, and each call starts a fresh wave coroutine that
            /// prefetches from the chosen page.
            /// </summary>
            public void ClickPlay()
            {
                if (num_pages <= 0)
                {
                    MakeEmpty();
                    return;
                }
                SetButtonsActive(Mode.Playing);
                SetWaveIconAmplitude(0);

                if (clip_reader == null) {
                    var go = new GameObject("clip reader");
                    go.transform.parent = transform;
                    go.transform.localPosition = Vector3.zero;
                    clip_reader = go.AddComponent<AudioClipReader>();
                }
                // Example: value 0.35 with 10 pages gives page 3; value 1 gives page 10, which is
                // past the end, so playback rewinds to page 0.
                int download_page = (int)(scrollbar.value * num_pages);
                if (download_page >= num_pages) {
                    scrollbar.value = 0;
                    download_page = 0;
                }
                clip_reader.StartPlaying(download_page, num_pages);
                StartCoroutine(_AudioWavePlaying(download_page));
            }

            /// <summary>
            /// Returns true, after showing a message box, when recording must not start: the voice
            /// network is active or microphone permission is missing.
            /// </summary>
            bool PreventRecordingIfDSoundRunningToo()
            {
                if (VRSketchCloud.DSoundNetwork.dsoundnetwork_active) {
                    SceneLoader.Get<NetworkConn>().ShowMessageBox(
                        "Cannot record sound", true,
                        "Recording while also sending your voice to connected people: " +
                           "this is not supported yet");
                    return true;
                }
                if (!VRSketch4.Dialog.SettingsMicrophone.AudioPermission) {
                    SceneLoader.Get<NetworkConn>().ShowMessageBox(
                        "Cannot record sound", true,
                        "The audio recording permission was not granted.  " +
                           "See the 'Audio' page of the settings dialog");
                    return true;
                }
                return false;
            }

            /// <summary>
            /// One button with three roles chosen by current_mode: start recording from Empty, stop
            /// and commit from Recording, erase from ReadyToPlay. Playback is stopped first in
            /// every case by destroying the reader.
            /// </summary>
            public void ClickRec()
            {
                // stop the player, in case we're still playing
                if (clip_reader != null)
                    DestroyExtensions.DestroyGameObject(clip_reader.gameObject);
                clip_reader = null;

                // With the component inactive only the buttons are refreshed, which also refreshes
                // the tooltip explaining why.
                if (!text_ggeom.is_active_self) {
                    SetButtonsActive(current_mode);
                    return;
                }

                switch (current_mode) {
                case Mode.Empty: {
                    if (PreventRecordingIfDSoundRunningToo())
                        return;
                    // The mode is switched before the writer is created, since SetButtonsActive
                    // destroys any existing writer.
                    SetButtonsActive(Mode.Recording);
                    SetWaveIconAmplitude(0);
                    var go = new GameObject("clip recording");
                    go.transform.parent = transform;
                    go.transform.localPosition = Vector3.zero;
                    clip_writer = go.AddComponent<AudioClipWriter>();
                    StartCoroutine(_AudioWaveRecording());
                    break;
                }
                case Mode.Recording: {
                    // StopWriting must run before SetButtonsActive destroys the writer; only on
                    // success is the note marked as recorded (record = 1) and the text tool's
                    // record-set operation applied.
                    if (clip_writer != null && clip_writer.StopWriting()) {
                        var tr = ExecuteOp.GetNativeGroupTransform();
                        var operations = new System.Collections.Generic.List<KBase>
                          { new T_Text.KMoveText { id = text_entity_id, record = 1,
                                                   text = "enter text..."},
                            ToolBase.FindTool<T_Text>().apply_record_set };
                        ExecuteOp.ExecuteOperations(tr, operations, ExecuteOp.BlinkSelected.Ignore);
                    }
                    // The player then reloads from the display without auto-playing the new
                    // recording.
                    SetButtonsActive(Mode.Nothing);
                    auto_start = false;
                    ReloadDpy();
                    break;
                }
                case Mode.ReadyToPlay: {
                    // Erase sends record = -1 with the text tool's erase operation, and clearing
                    // the display's sound flag makes later reloads end in MakeEmpty instead of
                    // requesting the erased sound.
                    var tr = ExecuteOp.GetNativeGroupTransform();
                    var operations = new System.Collections.Generic.List<KBase>
                        { new T_Text.KMoveText { id = text_entity_id, record = -1,
                                                 text = "enter text..."},
                          ToolBase.FindTool<T_Text>().apply_record_erase };
                    ExecuteOp.ExecuteOperations(tr, operations, ExecuteOp.BlinkSelected.Ignore);
                    if (dpy != null && dpy.entity_id == text_entity_id && dpy.entity_ggeom == text_ggeom)
                        dpy.has_sound = false;
                    MakeEmpty();
                    break;
                }
                }
            }

            /// <summary>
            /// True when the popup reports that any controller is pressing something in it; the
            /// playing coroutine then leaves the scrollbar to the user.
            /// </summary>
            bool AnyCtrlPressed()
            {
                var popup = GetComponentInChildren<PopupDialogCanvas>();
                bool any_ctrl = false;
                foreach (var c in Baroque.GetControllers())
                    any_ctrl |= popup.CurrentlyPressing(c) != null;
                return any_ctrl;
            }

            /// <summary>
            /// Runs once per frame while Playing with a reader present; destroying the reader or
            /// changing mode ends it.
            /// </summary>
            IEnumerator _AudioWavePlaying(int download_page)
            {
                while (current_mode == Mode.Playing && clip_reader != null) {
                    SetWaveIconAmplitude(clip_reader.Amplitude);

                    if (!AnyCtrlPressed()) {
                        // At the end, the controls return to ReadyToPlay with the scrollbar full,
                        // unless AutoClose is set, in which case the whole dialog is destroyed.
                        if (clip_reader.Finished) {
                            if (!AutoClose) {
                                scrollbar.value = 1;
                                SetButtonsActive(Mode.ReadyToPlay);
                            }
                            else {
                                DestroyExtensions.DestroyGameObject(gameObject);
                            }
                            yield break;
                        }
                        // avoid "jumps", smoothly set the scrollbar's value:
                        int curpage = clip_reader.CurrentPage;
                        float pos = (float)curpage / (float)num_pages;
                        float old_pos = scrollbar.value;
                        // Frame-rate independent smoothing: at 90 frames per second exp(-9/90) is
                        // about 0.905, so the scrollbar covers about 9.5 percent of the remaining
                        // distance each frame.
                        pos = Mathf.Lerp(pos, old_pos, Mathf.Exp(-9.0f * Time.deltaTime));
                        scrollbar.value = pos;

                        // Keeps up to 16 pages requested ahead of the page being played, at most
                        // one per frame; download_page advances even when the reader says the page
                        // need not be asked for.
                        if (download_page - curpage < 16) {
                            if (clip_reader.ShouldAskForPage(download_page)) {
                                var ops = new System.Collections.Generic.List<KBase>();
                                ops.Add(new KAudioSubcmdPage { p = download_page });
                                SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
                            }
                            download_page++;
                        }
                    }
                    else
                        AutoClose = false;

                    yield return null;
                }
            }

            /// <summary>
            /// Animates the icon from the writer's amplitude until the mode changes, the writer
            /// disappears or the writer finishes on its own.
            /// </summary>
            IEnumerator _AudioWaveRecording()
            {
                while (current_mode == Mode.Recording && clip_writer != null && !clip_writer.Finished) {
                    SetWaveIconAmplitude(clip_writer.Amplitude);
                    yield return null;
                }
                // Still Recording means the writer finished by itself; the dialog returns to
                // Nothing and reloads, without the StopWriting call or the record-set operations
                // that ClickRec sends.
                if (current_mode == Mode.Recording) {    // record too long?  stop it
                    SetButtonsActive(Mode.Nothing);
                    auto_start = false;
                    ReloadDpy();
                }
            }

            /// <summary>
            /// Stops the reader but keeps it, then moves the scrollbar back half a page. Example:
            /// 10 pages at 0.3 becomes 0.25, so ClickPlay resumes at page 2 instead of 3.
            /// </summary>
            public void ClickPause()
            {
                if (num_pages <= 0) { MakeEmpty(); return; }
                if (clip_reader != null)
                    clip_reader.StopPlaying();
                SetButtonsActive(Mode.ReadyToPlay);
                scrollbar.value -= 0.5f / (float)num_pages;
            }

            /// <summary>
            /// A pointer release on the scrollbar only matters while playing: playback restarts
            /// from the new position.
            /// </summary>
            void ScrollbarClicked()
            {
                if (current_mode == Mode.Playing && num_pages > 0)
                    ClickPlay();
            }

            /// <summary>
            /// Maps amplitude 0..1 to an icon height of 1..100; for example 0.5 gives 50.5.
            /// </summary>
            void SetWaveIconAmplitude(float amplitude)
            {
                float size = amplitude * 99 + 1;
                waveIconRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            }

            /// <summary>
            /// The notes event is static, so without this the destroyed dialog would still be
            /// called.
            /// </summary>
            void OnDestroy()
            {
                TextNotes.text_notes_updated -= TextNotesUpdated;
            }

            /// <summary>
            /// A vanished note closes the dialog; reloading is skipped while recording because
            /// MakeEmpty or a mode change would destroy the writer.
            /// </summary>
            void TextNotesUpdated()
            {
                dpy = SceneLoader.Get<TextNotes>().GetTextNoteDisplayById(text_entity_id, text_ggeom);
                if (dpy == null)    // deleted text; close dialog and dtop audioplayer
                    GetComponent<PopupDialog>().DoCloseDialog();
                else if (current_mode != Mode.Recording)
                    ReloadDpy();
            }


            /// <summary>
            /// Operation asking for one page of the current sound, sent by the playing coroutine.
            /// </summary>
            [Serializable]
            public class KAudioSubcmdPage : KBase
            {
                public string cmd = "audio";
                public int p;           // page number
            }

            /// <summary>
            /// Operation requesting the sound of a text note, sent by ReloadDpy with the note id
            /// and its component's cdef id.
            /// </summary>
            [Serializable]
            public class KAudioSubcmdPlay : KBase
            {
                public string cmd = "audio", subcmd = "play";
                public int text_id;      // id of text note to play
                public int cdef_id;      // id of component to which text note is attached
            }
        }
    }
}
