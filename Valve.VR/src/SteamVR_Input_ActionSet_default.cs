namespace Valve.VR
{
    /// <summary>
    /// Each property reads through SteamVR_Actions, which calls GetCopy on a shared instance that
    /// stays unset until SteamVR_Actions.PreInitialize runs. Read these only after that. The
    /// properties are virtual, so a subclass can return other instances.
    /// </summary>
    public class SteamVR_Input_ActionSet_default : SteamVR_ActionSet
    {
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_Main
        /// </summary>
        public virtual SteamVR_Action_Boolean Main {
            get { return SteamVR_Actions.default_Main; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_Main2
        /// </summary>
        public virtual SteamVR_Action_Boolean Main2 {
            get { return SteamVR_Actions.default_Main2; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_ToolSelection
        /// </summary>
        public virtual SteamVR_Action_Boolean ToolSelection {
            get { return SteamVR_Actions.default_ToolSelection; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_GrabGrip
        /// </summary>
        public virtual SteamVR_Action_Boolean GrabGrip {
            get { return SteamVR_Actions.default_GrabGrip; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_Menu
        /// </summary>
        public virtual SteamVR_Action_Boolean Menu {
            get { return SteamVR_Actions.default_Menu; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_Pose
        /// </summary>
        public virtual SteamVR_Action_Pose Pose {
            // The only pose action in this set. It is kept out of the boolean, single and vector
            // arrays and out of actionsNonPoseNonSkeletonIn.
            get { return SteamVR_Actions.default_Pose; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_TrackpadPosition
        /// </summary>
        public virtual SteamVR_Action_Vector2 TrackpadPosition {
            get { return SteamVR_Actions.default_TrackpadPosition; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_TrackpadTouch
        /// </summary>
        public virtual SteamVR_Action_Boolean TrackpadTouch {
            get { return SteamVR_Actions.default_TrackpadTouch; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_ThumbstickPosition
        /// </summary>
        public virtual SteamVR_Action_Vector2 ThumbstickPosition {
            get { return SteamVR_Actions.default_ThumbstickPosition; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_TriggerPressure
        /// </summary>
        public virtual SteamVR_Action_Single TriggerPressure {
            get { return SteamVR_Actions.default_TriggerPressure; }
        }
        /// <summary>
        /// Use this to get the copy you can bind callbacks to: SteamVR_Actions.default_Haptic
        /// </summary>
        public virtual SteamVR_Action_Vibration Haptic {
            // The only output action, created from the /out/ path. Every other property here is an
            // input action.
            get { return SteamVR_Actions.default_Haptic; }
        }
    }
}
