/*
 * Loads and stores the user's VR options, and backs the controls of the Options page of the
 * settings dialog. Each static getter reads its registry key on first use, caches the parsed value
 * in a static field and then returns the cached value. Each setter updates the cache and calls
 * MessageBox.WriteRegistryLazy. PreparePanel sets every control from the getters and then attaches
 * a handler that writes the changed value back. Some changes queue a refresh of the page through
 * SceneLoader.OneShotEvent, so the controls show the value that was actually stored.
 */
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog {
    public class SettingsOptions : PageDlg {
        public SliderWithText toolboxSizeSlider;
        public Toggle toolboxFixedToggle;
        public Toggle toolboxScaleOrRotateToggle;
        public Toggle toolboxShowAllTools;
        public Toggle toolboxContinuousMovement;
        public Toggle toolboxWalkThroughWalls;
        public Dropdown toolboxTurnAngle;
        public SliderWithText snapSlider;
        public Toggle roundAlongAxesToggle;
        public Dropdown openGroupsNatively;
        public Toggle rememberLocationToggle;

        /// <summary>
        /// Here 0 means "not loaded yet", unlike the nullable fields below, which use null for
        /// that.
        /// </summary>
        static int option_toolbox_size = 0;
        static bool? option_toolbox_fixed = null;
        static bool? option_restrict_scale_or_rotate = null;
        static bool? option_open_groups_natively = null;
        static bool? option_show_all_tools = null;
        /// <summary>
        /// Holds bit flags: bit 1 turns continuous movement on, and bit 2 turns walking through
        /// walls on.
        /// </summary>
        static int? option_continuous_movement = null;
        static int? option_turn_angle = null;
        static int? option_snap_scale_mm = null;
        static bool? option_snap_round_distance = null;
        static bool? option_remember_location = null;

        public static int GetToolboxSize() {
            // Since 0 is the "not loaded" marker, a stored "0" is parsed again on every call and 0
            // is returned each time. A missing or unparseable value gives 100.
            if (option_toolbox_size == 0) {
                string val = MessageBox.ReadRegistry("unity_toolbox_size", "");
                if (val == "" || !int.TryParse(val, out option_toolbox_size))
                    option_toolbox_size = 100;
            }
            return option_toolbox_size;
        }

        public static bool GetToolboxFixed() {
            if (!option_toolbox_fixed.HasValue) {
                string val = MessageBox.ReadRegistry("unity_toolbox_fixed", "");
                int x;
                // True only for a stored integer other than 0. A missing key or a non-numeric
                // value gives false.
                option_toolbox_fixed = val != "" && int.TryParse(val, out x) && x != 0;
            }
            return option_toolbox_fixed.Value;
        }

        public static bool GetRestrictScaleOrRotateOption() {
            if (!option_restrict_scale_or_rotate.HasValue) {
                string val = MessageBox.ReadRegistry("unity_restrict_scale_or_rotate", "");
                int x;
                option_restrict_scale_or_rotate = val != "" && int.TryParse(val, out x) && x != 0;
            }
            return option_restrict_scale_or_rotate.Value;
        }

        public static bool GetOpenGroupsNativelyOption() {
            if (!option_open_groups_natively.HasValue) {
                string val = MessageBox.ReadRegistry("unity_open_groups_natively", "");
                int x;
                option_open_groups_natively = val != "" && int.TryParse(val, out x) && x != 0;
            }
            return option_open_groups_natively.Value;
        }

        public static bool GetShowAllToolsOption() {
            if (!option_show_all_tools.HasValue) {
                string val = MessageBox.ReadRegistry("unity_show_all_tools", "");
                int x;
                option_show_all_tools = val != "" && int.TryParse(val, out x) && x != 0;
            }
            return option_show_all_tools.Value;
        }

        public static bool GetContinuousMovementOption() => (GetContinuousMovementOptionFlags() & 1) != 0;
        public static bool GetWalkThroughWallsOption() => (GetContinuousMovementOptionFlags() & 2) != 0;

        private static int GetContinuousMovementOptionFlags() {
            if (!option_continuous_movement.HasValue) {
                // The tutorial always gets 0, and this result is not cached, so the registry is
                // read once the tutorial is over.
                if (SceneLoader.Get<Model>().tutorial)
                    return 0;
                string val = MessageBox.ReadRegistry("unity_continuous_movement", "");
                // No value is stored yet. Continuous movement is turned on in memory only, and a
                // welcome box is queued that explains the option.
                if (val == "") {
                    option_continuous_movement = 1;  // 1 == enabled
                    SceneLoader.OneShotEvent(() =>
                        SceneLoader.Get<NetworkConn>().ShowMessageBox(
                            "Welcome to VR Sketch!",
                            false,
                            "We attempt to give you the most comfortable experience for"
                            + " long sessions.  A notable exception to this rule"
                            + " is 'continuous movements'.  This is an often-requested"
                            + " feature that lets you walk around (joystick up/down,"
                            + " or top/bottom of the touchpad). It is more natural at"
                            + " first try than the alternative: teleporting.\n"
                            + "\n"
                            + "However, it is known to cause motion sickness to some"
                            + " people, either quickly or after a while.  In that case,"
                            + " please take a break, and consider disabling this"
                            + " feature for the best experience.  The option 'continuous"
                            + " movement' is in the context menu for the teleport tool"
                            + " (B/Menu button), as well as in the Options page of the"
                            + " settings dialog box.",
                            null, ctrl => SetContinuousMovementOptionFlags(option_continuous_movement.Value),
                            true, "Got it!", null));
                }
                else if (!int.TryParse(val, out int x))
                    option_continuous_movement = 0;
                else
                    option_continuous_movement = x;
            }
            return option_continuous_movement.Value;
        }

        public static void SetContinuousMovementOption(bool value) {
            int x = GetContinuousMovementOptionFlags();
            // Changes only bit 1 and keeps the walk-through-walls bit. For example, flags 3 with
            // value false become 2.
            if (value) x |= 1; else x &= ~1;
            SetContinuousMovementOptionFlags(x);
        }

        public static void SetWalkThroughWallsOption(bool value) {
            int x = GetContinuousMovementOptionFlags();
            if (value) x |= 2; else x &= ~2;            
            SetContinuousMovementOptionFlags(x);
        }

        private static void SetContinuousMovementOptionFlags(int value) {
            option_continuous_movement = value;
            MessageBox.WriteRegistryLazy("unity_continuous_movement", value.ToString());
            // Queues a page refresh so PreparePanel runs the getters again. This also updates
            // whether the walk-through-walls toggle can be used.
            Refresh();
        }

        private static void Refresh() {
            SceneLoader.OneShotEvent(() => SettingsDialog.RefreshPage<SettingsOptions>());
        }

        /// <summary>
        /// Handles a change of the dropdown. Index 0 maps to false and any higher index to true.
        /// </summary>
        void SetOpenGroupsNativelyOption(int value) {
            bool new_value = value > 0;
            var conn = SceneLoader.Get<NetworkConn>();

            // When the connection cannot support the option, the refresh puts the dropdown back to
            // its real value. A message is shown only if the user tried to pick index 1.
            if (!conn.CouldOpenGroupsNatively) {
                Refresh();
                if (new_value)
                    conn.ShowMessageBox("Cannot set to 'local'", false,
                        "This option only works when connected with a Sketchup"
                        + " in which VR Sketch 22 or later is installed.\n"
                        + $"(SkUp={conn.ruby_version}/flags={conn.extra_support_flags})", null, null,
                        false, null, transform);
                return;
            }
            // This check applies to switching back to index 0. Switching to true passes it
            // silently.
            if (!conn.CouldOpenSketchupGroups) {
                Refresh();
                if (!new_value)
                    conn.ShowMessageBox("Cannot set to 'shared'", false,
                        "This option cannot be set to 'shared' with Sketchup on Mac older"
                        + " than Sketchup 2020.", null, null,
                        false, null, transform);
                return;
            }

            if (!new_value) {
                // going from open_groups_natively=True to False:
                // check that no group is open currently
                int containing_groups = 0;
                // Walks from the current group up through its parents, counting each level whose
                // parent definition contains a natively opened group. It stops at the root or at
                // the first parent without that flag.
                using (var _1 = SceneLoader.Get<Model>().geometry.WaitReadAccess()) {
                    for (GroupGeometry gg = _1.CurrentGroup();
                         gg.parent != null && gg.parent.gdef.contains_natively_opened_group;
                         gg = gg.parent) {
                        containing_groups += 1;
                    }
                }
                if (containing_groups > 0) {
                    Refresh();
                    // Matches the wording to the count. For example, 1 gives "There is 1 group or
                    // component ... close it", and 2 gives "There are 2 groups or components ...
                    // close them".
                    string be = containing_groups == 1 ? "is" : "are";
                    string s = containing_groups == 1 ? "" : "s";
                    string it = containing_groups == 1 ? "it" : "them";
                    conn.ShowMessageBox("Close groups first", true,
                        $"There {be} {containing_groups} group{s} or component{s}"
                        + " currently opened in VR Sketch and not in Sketchup.  You must"
                        + $" close {it} first.",
                        null, null, false, null, transform);
                    return;
                }
            }
            // Reached only after every check passes, so a refused change never touches the cache
            // or the registry.
            option_open_groups_natively = new_value;
            MessageBox.WriteRegistryLazy("unity_open_groups_natively", new_value ? "1" : "0");
        }

        public static int GetJoystickTurnAngleOption() {
            if (!option_turn_angle.HasValue) {
                string val = MessageBox.ReadRegistry("unity_joystick_turn_angle", "");
                // A missing or unparseable value gives 30 degrees.
                if (val == "" || !int.TryParse(val, out int x))
                    x = 30;
                option_turn_angle = x;
            }
            return option_turn_angle.Value;
        }


        /// <summary>
        /// Converts millimetres to metres. For example, the default 22 mm gives 0.022.
        /// </summary>
        public static double GetSnapScale() => GetSnapScaleMm() * 0.001f;

        public static int GetSnapScaleMm() {
            if (!option_snap_scale_mm.HasValue) {
                string val = MessageBox.ReadRegistry("unity_snapscale", "");
                // Falls back to a second key when the first is empty. If neither holds an integer,
                // the default is 22 mm.
                if (val == "")
                    val = MessageBox.ReadRegistry("cfg_snapscale3", "");
                if (val == "" || !int.TryParse(val, out int x))
                    x = 22;
                option_snap_scale_mm = x;
            }
            return option_snap_scale_mm.Value;
        }
        /// <summary>
        /// Maps millimetres to the snap slider's position on two linear pieces, with finer steps
        /// below 30 mm. For example, 22 mm gives 10, 30 mm gives 14 and 50 mm gives 18.
        /// </summary>
        static float ToLogScale(int mm) => mm < 30 ? 0.5f * mm - 1 : 0.20f * mm + 8;
        /// <summary>
        /// The inverse of ToLogScale, with the break at slider value 15. For example, 10 gives 22
        /// mm, 14 gives 30 mm and 18 gives 50 mm, rounded to whole millimetres.
        /// </summary>
        static int FromLogScale(float value) { return UnityEngine.Mathf.RoundToInt(value < 15 ? 2 * value + 2 : 5 * value - 40); }

        public static bool GetSnapRoundDistanceOption() {
            if (!option_snap_round_distance.HasValue) {
                string val = MessageBox.ReadRegistry("unity_snap_round_distance", "");
                // Defaults to true when the key is missing or not numeric. Only a stored value of
                // 0 or below turns it off.
                option_snap_round_distance = val == "" || !int.TryParse(val, out int x) || x > 0;
            }
            return option_snap_round_distance.Value;
        }

        public static bool GetRememberLocationOption() {
            if (!option_remember_location.HasValue) {
                string val = MessageBox.ReadRegistry("unity_remember_location", "");
                // Unlike rounding, this defaults to false. Only a stored positive integer turns it
                // on.
                option_remember_location = val != "" && int.TryParse(val, out int x) && x > 0;
            }
            return option_remember_location.Value;
        }

        public override void PreparePanel() {
            // Each control drops its listeners before its value is set, so setting the value fires
            // no handler, and repeated PreparePanel calls do not stack handlers.
            toolboxContinuousMovement.onValueChanged.RemoveAllListeners();
            toolboxContinuousMovement.isOn = GetContinuousMovementOption();
            toolboxContinuousMovement.onValueChanged.AddListener(SetContinuousMovementOption);

            toolboxWalkThroughWalls.onValueChanged.RemoveAllListeners();
            // Walking through walls can be changed only while continuous movement is on. The
            // continuous-movement setter refreshes the page to update this.
            toolboxWalkThroughWalls.interactable = GetContinuousMovementOption();
            toolboxWalkThroughWalls.isOn = GetWalkThroughWallsOption();
            toolboxWalkThroughWalls.onValueChanged.AddListener(SetWalkThroughWallsOption);

            openGroupsNatively.onValueChanged.RemoveAllListeners();
            // The dropdown shows the connection's current state, not the cached option field.
            openGroupsNatively.value = SceneLoader.Get<NetworkConn>().OpenGroupsNatively ? 1 : 0;
            openGroupsNatively.onValueChanged.AddListener(SetOpenGroupsNativelyOption);

            {
                int[] ANGLES = new int[] { 90, 45, 30, 15, 1, 0 };
                toolboxTurnAngle.onValueChanged.RemoveAllListeners();
                int angle = GetJoystickTurnAngleOption();
                int ang_i = 0;
                // Picks the last listed angle at or above the stored angle, so values between
                // entries round up. For example, 30 gives index 2, 20 also gives index 2 (30
                // degrees), 0 gives index 5, and anything above 45 stays at index 0.
                for (int i = 1; i < ANGLES.Length; i++)
                    if (angle <= ANGLES[i])
                        ang_i = i;
                toolboxTurnAngle.value = ang_i;
                toolboxTurnAngle.onValueChanged.AddListener((value) => {
                    option_turn_angle = ANGLES[value];
                    MessageBox.WriteRegistryLazy("unity_joystick_turn_angle", option_turn_angle.Value.ToString());
                });
            }

            toolboxSizeSlider.onValueChanged.RemoveAllListeners();
            // The slider works in steps of 5 percent. For example, 100% gives slider value 20, and
            // the handler turns 20 back into 100 with RoundToInt(20 * 5).
            toolboxSizeSlider.value = GetToolboxSize() / 5f;
            toolboxSizeSlider.getShortText = () => GetToolboxSize().ToString() + "%";
            toolboxSizeSlider.onValueChanged.AddListener((value) => {
                option_toolbox_size = UnityEngine.Mathf.RoundToInt(value * 5);
                MessageBox.WriteRegistryLazy("unity_toolbox_size", option_toolbox_size.ToString());
            });

            toolboxFixedToggle.onValueChanged.RemoveAllListeners();
            toolboxFixedToggle.isOn = GetToolboxFixed();
            toolboxFixedToggle.onValueChanged.AddListener((value) => {
                option_toolbox_fixed = value;
                MessageBox.WriteRegistryLazy("unity_toolbox_fixed", value ? "1" : "0");
            });

            toolboxScaleOrRotateToggle.onValueChanged.RemoveAllListeners();
            toolboxScaleOrRotateToggle.isOn = GetRestrictScaleOrRotateOption();
            toolboxScaleOrRotateToggle.onValueChanged.AddListener((value) => {
                option_restrict_scale_or_rotate = value;
                MessageBox.WriteRegistryLazy("unity_restrict_scale_or_rotate", value ? "1" : "0");
            });

            toolboxShowAllTools.onValueChanged.RemoveAllListeners();
            toolboxShowAllTools.isOn = GetShowAllToolsOption();
            toolboxShowAllTools.onValueChanged.AddListener((value) => {
                option_show_all_tools = value;
                MessageBox.WriteRegistryLazy("unity_show_all_tools", value ? "1" : "0");
            });

            snapSlider.onValueChanged.RemoveAllListeners();
            snapSlider.value = ToLogScale(GetSnapScaleMm());
            snapSlider.getShortText = () => GetSnapScaleMm().ToString() + "mm";
            snapSlider.onValueChanged.AddListener((value) => {
                option_snap_scale_mm = FromLogScale(value);
                // Writes the value through the getter, which returns the field set just above. It
                // then queues the top-level scale update, so the new snap step is used.
                MessageBox.WriteRegistryLazy("unity_snapscale", GetSnapScaleMm().ToString());
                SceneLoader.OneShotEvent(() => ToolBase.ChangedTopLevelScalePositionRotation(false, false));
            });

            roundAlongAxesToggle.onValueChanged.RemoveAllListeners();
            roundAlongAxesToggle.isOn = GetSnapRoundDistanceOption();
            roundAlongAxesToggle.onValueChanged.AddListener((value) => {
                option_snap_round_distance = value;
                MessageBox.WriteRegistryLazy("unity_snap_round_distance", value ? "1" : "0");
            });

            rememberLocationToggle.onValueChanged.RemoveAllListeners();
            rememberLocationToggle.isOn = GetRememberLocationOption();
            rememberLocationToggle.onValueChanged.AddListener((value) => {
                option_remember_location = value;
                MessageBox.WriteRegistryLazy("unity_remember_location", value ? "1" : "0");
            });
        }
    }
}
