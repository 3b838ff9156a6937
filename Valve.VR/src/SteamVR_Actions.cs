/*
 * Registers one action set and eleven actions with SteamVR_Input, then fills the typed action
 * arrays that SteamVR_Input keeps. PreInitialize drives the whole sequence. It creates the set and
 * has SteamVR_Input build set dictionaries. It then creates each action from its path and sorts
 * the actions into arrays by direction and value type. Last, it has SteamVR_Input build action
 * dictionaries and finish the sets. The private static fields hold the created objects, and the
 * public getters return GetCopy of them, so the getters depend on those fields being assigned
 * first.
 */
namespace Valve.VR
{
    public class SteamVR_Actions
    {
        /// <summary>
        /// Each private field is assigned once, in PreInitActions, and is unset before that. The
        /// public getters read these fields instead of calling Create again.
        /// </summary>
        private static SteamVR_Action_Boolean p_default_Main;
        private static SteamVR_Action_Boolean p_default_Main2;
        private static SteamVR_Action_Boolean p_default_ToolSelection;
        private static SteamVR_Action_Boolean p_default_GrabGrip;
        private static SteamVR_Action_Boolean p_default_Menu;
        private static SteamVR_Action_Pose p_default_Pose;
        private static SteamVR_Action_Vector2 p_default_TrackpadPosition;
        private static SteamVR_Action_Boolean p_default_TrackpadTouch;
        private static SteamVR_Action_Vector2 p_default_ThumbstickPosition;
        private static SteamVR_Action_Single p_default_TriggerPressure;
        /// <summary>
        /// Haptic is the only action created under an out path. The other ten fields use in paths.
        /// </summary>
        private static SteamVR_Action_Vibration p_default_Haptic;
        
        /// <summary>
        /// Every getter returns GetCopy of its field rather than the field itself.
        /// InitializeActionArrays reads through these getters, so the arrays hold GetCopy results
        /// and not the raw fields.
        /// </summary>
        public static SteamVR_Action_Boolean default_Main {
            get {
                return p_default_Main.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Boolean default_Main2 {
            get {
                return p_default_Main2.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Boolean default_ToolSelection {
            get {
                return p_default_ToolSelection.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Boolean default_GrabGrip {
            get {
                return p_default_GrabGrip.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Boolean default_Menu {
            get {
                return p_default_Menu.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Pose default_Pose {
            get {
                return p_default_Pose.GetCopy<SteamVR_Action_Pose>();
            }
        }
        
        public static SteamVR_Action_Vector2 default_TrackpadPosition {
            get {
                return p_default_TrackpadPosition.GetCopy<SteamVR_Action_Vector2>();
            }
        }
        
        public static SteamVR_Action_Boolean default_TrackpadTouch {
            get {
                return p_default_TrackpadTouch.GetCopy<SteamVR_Action_Boolean>();
            }
        }
        
        public static SteamVR_Action_Vector2 default_ThumbstickPosition {
            get {
                return p_default_ThumbstickPosition.GetCopy<SteamVR_Action_Vector2>();
            }
        }
        
        public static SteamVR_Action_Single default_TriggerPressure {
            get {
                return p_default_TriggerPressure.GetCopy<SteamVR_Action_Single>();
            }
        }
        
        public static SteamVR_Action_Vibration default_Haptic {
            get {
                return p_default_Haptic.GetCopy<SteamVR_Action_Vibration>();
            }
        }
        
        /// <summary>
        /// Sorts the eleven actions into the arrays SteamVR_Input keeps per direction and type. It
        /// must run after PreInitActions, because each entry is read through a getter that uses a
        /// field set there.
        /// </summary>
        private static void InitializeActionArrays() {
            SteamVR_Input.actions = new SteamVR_Action[] {
                    default_Main,
                    default_Main2,
                    default_ToolSelection,
                    default_GrabGrip,
                    default_Menu,
                    default_Pose,
                    default_TrackpadPosition,
                    default_TrackpadTouch,
                    default_ThumbstickPosition,
                    default_TriggerPressure,
                    default_Haptic};
            // Inputs are all actions except Haptic, which gives 10 entries. One action can sit in
            // several arrays: Main appears in actions, actionsIn, actionsBoolean and
            // actionsNonPoseNonSkeletonIn.
            SteamVR_Input.actionsIn = new ISteamVR_Action_In[] {
                    default_Main,
                    default_Main2,
                    default_ToolSelection,
                    default_GrabGrip,
                    default_Menu,
                    default_Pose,
                    default_TrackpadPosition,
                    default_TrackpadTouch,
                    default_ThumbstickPosition,
                    default_TriggerPressure};
            // Haptic is both the sole output and the sole vibration action, so these two arrays
            // have one entry each.
            SteamVR_Input.actionsOut = new ISteamVR_Action_Out[] {
                    default_Haptic};
            SteamVR_Input.actionsVibration = new SteamVR_Action_Vibration[] {
                    default_Haptic};
            SteamVR_Input.actionsPose = new SteamVR_Action_Pose[] {
                    default_Pose};
            // Six booleans, one single, two Vector2 and one pose make up the ten inputs: 6 + 1 + 2
            // + 1 = 10.
            SteamVR_Input.actionsBoolean = new SteamVR_Action_Boolean[] {
                    default_Main,
                    default_Main2,
                    default_ToolSelection,
                    default_GrabGrip,
                    default_Menu,
                    default_TrackpadTouch};
            SteamVR_Input.actionsSingle = new SteamVR_Action_Single[] {
                    default_TriggerPressure};
            SteamVR_Input.actionsVector2 = new SteamVR_Action_Vector2[] {
                    default_TrackpadPosition,
                    default_ThumbstickPosition};
            // No Vector3 or skeleton actions exist in this set, so these two arrays are assigned
            // empty rather than left unassigned.
            SteamVR_Input.actionsVector3 = new SteamVR_Action_Vector3[] {
                    };
            SteamVR_Input.actionsSkeleton = new SteamVR_Action_Skeleton[] {
                    };
            // Holds the inputs minus Pose. There are no skeleton actions to drop, so nine of the
            // ten inputs remain.
            SteamVR_Input.actionsNonPoseNonSkeletonIn = new ISteamVR_Action_In[] {
                    default_Main,
                    default_Main2,
                    default_ToolSelection,
                    default_GrabGrip,
                    default_Menu,
                    default_TrackpadPosition,
                    default_TrackpadTouch,
                    default_ThumbstickPosition,
                    default_TriggerPressure};
        }
        
        /// <summary>
        /// Creates each action from its path string. The generic type argument fixes which typed
        /// arrays the action is placed in later.
        /// </summary>
        private static void PreInitActions() {
            p_default_Main = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/Main");
            p_default_Main2 = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/Main2");
            p_default_ToolSelection = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/ToolSelection");
            p_default_GrabGrip = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/GrabGrip");
            p_default_Menu = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/Menu");
            p_default_Pose = SteamVR_Action.Create<SteamVR_Action_Pose>("/actions/default/in/Pose");
            p_default_TrackpadPosition = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/default/in/TrackpadPosition");
            p_default_TrackpadTouch = SteamVR_Action.Create<SteamVR_Action_Boolean>("/actions/default/in/TrackpadTouch");
            p_default_ThumbstickPosition = SteamVR_Action.Create<SteamVR_Action_Vector2>("/actions/default/in/ThumbstickPosition");
            p_default_TriggerPressure = SteamVR_Action.Create<SteamVR_Action_Single>("/actions/default/in/TriggerPressure");
            p_default_Haptic = SteamVR_Action.Create<SteamVR_Action_Vibration>("/actions/default/out/Haptic");
        }
        /// <summary>
        /// Holds the only action set. It is assigned in StartPreInitActionSets and read through the
        /// _default getter.
        /// </summary>
        private static SteamVR_Input_ActionSet_default p__default;
        
        public static SteamVR_Input_ActionSet_default _default {
            get {
                return p__default.GetCopy<SteamVR_Input_ActionSet_default>();
            }
        }
        
        /// <summary>
        /// Creates the set whose path "/actions/default" is the prefix shared by every action path
        /// in PreInitActions.
        /// </summary>
        private static void StartPreInitActionSets() {
            p__default = SteamVR_ActionSet.Create<SteamVR_Input_ActionSet_default>("/actions/default");
            // The array entry is read through the _default getter, so the Create call above must
            // come first. This set is the only entry in actionSets.
            SteamVR_Input.actionSets = new SteamVR_ActionSet[] {
                    _default};
        }

        /// <summary>
        /// Steps run in a fixed order. The set exists before the set dictionaries are built. The
        /// actions exist before the arrays are filled through their getters. The action
        /// dictionaries and the set finish come only after the arrays are assigned.
        /// </summary>
        public static void PreInitialize(){
            StartPreInitActionSets();

            SteamVR_Input.PreinitializeActionSetDictionaries();

            // Must come before InitializeActionArrays, whose getters call GetCopy on the fields
            // set here.
            PreInitActions();

            InitializeActionArrays();
            
            // Runs after every SteamVR_Input array above has been assigned, including the two
            // empty ones.
            SteamVR_Input.PreinitializeActionDictionaries();

            SteamVR_Input.PreinitializeFinishActionSets();
        }
    }
}
