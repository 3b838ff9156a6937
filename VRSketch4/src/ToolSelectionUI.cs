using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using VRSketch4;

/// <summary>
/// The tool box. Its children are the GrayTool entries, most of them carrying a tool; each
/// controller has a ToolController with the tool selected on it. Every frame it calls the update
/// events in the order of UpdateEventNum with the controllers present; the tools run from the
/// TOOL event once a model is loaded (StartupActivate).
///
/// Pressing the touchpad (ToolSelection button) while no tool is in use opens the tool box at
/// that controller; the finger on the touchpad points at an entry, laid out like the entries'
/// local positions, and releasing the button chooses it. While a tool is in use, the touchpad
/// press cancels it instead. The Menu button opens the popup menu of the controller's tool.
/// </summary>
public class ToolSelectionUI : MonoBehaviour
{
    public enum UpdateEventNum
    {
        TOOLBOX,
        TOOL,
        POPUPDLGTOOL,
        DRAGCAMERA,
        TEXTONCTRL,
        SERIALIZE,
    }

    /// <summary>
    /// The events that ToolBase.SuspendControllersUpdate clears while a modal dialog or popup is
    /// shown. TOOL comes first: ToolBase.ControllersUpdateWasSuspended looks at it.
    /// </summary>
    public static readonly UpdateEventNum[] _UE_SUSPEND = {
        UpdateEventNum.TOOL, UpdateEventNum.TOOLBOX, UpdateEventNum.POPUPDLGTOOL,
    };

    readonly ControllersUpdateEvent[] update_events =
        new ControllersUpdateEvent[Enum.GetValues(typeof(UpdateEventNum)).Length];
    ToolController[] tool_controllers;
    string[] allowed_tool_names;

    class ButtonState
    {
        internal bool touchpad, menu;
    }
    ButtonState[] button_states;
    int last_toolbox_frame = -2;

    Controller toolbox_ctrl;
    GrayTool toolbox_hover;

    public bool tools_activated { get; private set; }

    /// <summary>
    /// The selection is shown while a controller holds a tool that can edit it.
    /// </summary>
    public bool show_selection
    {
        get
        {
            if (tool_controllers != null)
                foreach (var tc in tool_controllers)
                    if (tc != null && tc.tool != null && tc.tool.EditToolMode().Item2)
                        return true;
            return false;
        }
    }

    void Awake()
    {
        SetUpdateEvent(UpdateEventNum.TOOLBOX, ToolBoxUpdate);
    }

    void Start()
    {
        SceneLoader.Get<PointCloudStarter>().AddGrayTool(this);
        foreach (var tool in GetComponentsInChildren<ToolBase>(true))
            tool.PrepareMenuOptions(AddGrayedTool);
    }

    void Update()
    {
        var controllers = Baroque.GetControllers().Where(c => c.isActiveAndEnabled).ToArray();
        for (int i = 0; i < update_events.Length; i++)
            update_events[i]?.Invoke(controllers);
        if (tools_activated)
            T_Teleport.DoJoystickTrackingForContinuousMovement(controllers);
    }

    public void SetUpdateEvent(UpdateEventNum num, ControllersUpdateEvent ev)
    {
        update_events[(int)num] = ev;
    }

    public ControllersUpdateEvent GetUpdateEvent(UpdateEventNum num)
    {
        return update_events[(int)num];
    }

    /// <summary>
    /// A tool's extra entry goes right after the tool's own entry, or at the end.
    /// </summary>
    void AddGrayedTool(GrayTool grayed_tool, GrayTool parent_tool)
    {
        grayed_tool.transform.SetParent(transform, false);
        if (parent_tool != null && parent_tool.transform.parent == transform)
            grayed_tool.transform.SetSiblingIndex(parent_tool.transform.GetSiblingIndex() + 1);
    }

    GrayTool[] Entries()
    {
        return GetComponentsInChildren<GrayTool>(true);
    }

    List<ToolBase> Tools()
    {
        var result = new List<ToolBase>();
        foreach (var gray in Entries())
        {
            var tb = gray.GetComponent<ToolBase>();
            if (tb != null)
                result.Add(tb);
        }
        return result;
    }

    public ToolBase GetTool(int index)
    {
        var tools = Tools();
        return index >= 0 && index < tools.Count ? tools[index] : null;
    }

    /// <summary>
    /// The tool selected on this controller, or null while the tools are not active.
    /// </summary>
    public ToolBase GetTool(Controller ctrl)
    {
        return GetToolController(ctrl).tool;
    }

    ToolController GetToolController(Controller ctrl)
    {
        var tc = ctrl.GetAdditionalData(ref tool_controllers);
        if (tc.ctrl == null)
        {
            tc.Initialize(this, ctrl);
            if (tools_activated)
                ActivateOn(tc);
        }
        return tc;
    }

    void ActivateOn(ToolController tc)
    {
        if (!IsAllowed(tc.GetSelectedTool()))
        {
            int first = Tools().FindIndex(IsAllowed);
            if (first >= 0)
                tc.SetSelectedTool(first, GetTool(first).name);
        }
        if (tc.GetSelectedTool() != null)
            tc.ActivateTool();
    }

    bool IsAllowed(ToolBase tb)
    {
        return tb != null && IsAllowed(tb.GetComponent<GrayTool>());
    }

    /// <summary>
    /// The tool box offers its active entries (the inactive ones carry tools that other tools or
    /// dialogs start). A tutorial offers only the tool with its pointer; the model's
    /// configuration may also list by name the entries offered.
    /// </summary>
    bool IsAllowed(GrayTool gray)
    {
        if (gray == null || !gray.gameObject.activeSelf)
            return false;
        var model = SceneLoader.Get<Model>();
        if (model != null && model.tutorialTool != null && gray.executeCmd == null
                && gray.toolPrefab != model.tutorialTool)
            return false;
        if (allowed_tool_names != null && allowed_tool_names.Length > 0
                && !allowed_tool_names.Contains(gray.name))
            return false;
        return true;
    }

    /// <summary>
    /// Called once the model is loaded: the tools start running.
    /// </summary>
    public void StartupActivate()
    {
        if (tools_activated)
            return;
        tools_activated = true;
        ToolBase.ActivateOverlays();
        foreach (var ctrl in Baroque.GetControllers())
            ActivateOn(GetToolController(ctrl));
    }

    /// <summary>
    /// Called when the model is replaced: whatever tool is in use is cancelled and the tools
    /// stop until the next StartupActivate.
    /// </summary>
    public void StartupDeactivate()
    {
        if (!tools_activated)
            return;
        CloseToolBox();
        ToolBase.CancelFollowTool();
        if (tool_controllers != null)
            foreach (var tc in tool_controllers)
                if (tc != null)
                    tc.DeactivateTool();
        ToolBase.DeactivateOverlays();
        tools_activated = false;
    }

    public void UpdateAllowedActions(string[] values_str)
    {
        allowed_tool_names = values_str;
        if (tools_activated && tool_controllers != null)
            foreach (var tc in tool_controllers)
                if (tc != null && tc.ctrl != null && !IsAllowed(tc.GetSelectedTool()))
                {
                    if (ToolBase.GetCurrentlyUsedTool() == tc.tool)
                        ToolBase.CancelFollowTool();
                    ActivateOn(tc);
                }
        if (toolbox_hover != null && !IsAllowed(toolbox_hover))
            toolbox_hover = null;
    }

    /// <summary>
    /// The hover selections and an open tool box are made from the model as it was.
    /// </summary>
    public void ModelWasUpdated(bool orient_anim_only)
    {
        ToolPopupMenu.ClearHoverSelections();
        if (!orient_anim_only)
            CloseToolBox();
    }

    /// <summary>
    /// Cancels the tool in use; if the running tool is lost, cancels through the controllers'
    /// tools, which leaves the tools idle.
    /// </summary>
    public void ToolCancel()
    {
        var tb = ToolBase.GetCurrentlyUsedTool();
        if (tb != null)
        {
            tb.Cancel();
            return;
        }
        if (tool_controllers != null)
            foreach (var tc in tool_controllers)
                if (tc != null && tc.tool != null)
                {
                    tc.Cancel();
                    return;
                }
    }

    /// <summary>
    /// The tool box (or a change of tool) is possible only while the tools run idle on a model
    /// whose textures are loaded, with nothing modal shown.
    /// </summary>
    public bool CanShowMenuNow()
    {
        if (!tools_activated || ToolBase.ControllersUpdateWasSuspended() || ToolBase.CurrentlyUsingSomeTool)
            return false;
        var model = SceneLoader.Get<Model>();
        return model != null && model.allowed_actions != null && model.allowed_actions[Model.AA_EDITING]
            && model.geometry != null && model.geometry.textures_complete;
    }

    /// <summary>
    /// Chooses an entry on the controller: runs its command, or selects its tool there.
    /// </summary>
    public void ChangeSelectedTool(Controller ctrl, GrayTool gray)
    {
        if (gray.executeCmd != null)
        {
            gray.executeCmd(ctrl);
            return;
        }
        var tb = gray.GetComponent<ToolBase>();
        int index = Tools().IndexOf(tb);
        if (index < 0)
            return;
        if (ToolBase.GetCurrentlyUsedTool() != null)
            ToolBase.CancelFollowTool();
        var tc = GetToolController(ctrl);
        tc.SetSelectedTool(index, tb.name);
        if (tools_activated)
            tc.ActivateTool();
        tb.HandleClickToolBoxButton();
    }

    void OpenToolBox(Controller ctrl)
    {
        toolbox_ctrl = ctrl;
        toolbox_hover = null;
        FollowController();
    }

    void CloseToolBox()
    {
        toolbox_ctrl = null;
        toolbox_hover = null;
    }

    void FollowController()
    {
        transform.SetPositionAndRotation(toolbox_ctrl.position, toolbox_ctrl.rotation);
    }

    /// <summary>
    /// The touchpad square (-1 to 1) is stretched over the rectangle around the entries' local
    /// positions; the entry nearest to the finger's point is the one pointed at.
    /// </summary>
    GrayTool EntryAtTouchpad(Vector2 touch)
    {
        var entries = Entries().Where(IsAllowed).ToArray();
        if (entries.Length == 0)
            return null;
        Vector2 min = entries[0].transform.localPosition, max = min;
        foreach (var e in entries)
        {
            Vector2 p = e.transform.localPosition;
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        Vector2 center = (min + max) * 0.5f, half = (max - min) * 0.5f;
        Vector2 target = center + Vector2.Scale(touch, half);
        GrayTool best = null;
        float best_d = float.PositiveInfinity;
        foreach (var e in entries)
        {
            float d = ((Vector2)e.transform.localPosition - target).sqrMagnitude;
            if (d < best_d)
            {
                best_d = d;
                best = e;
            }
        }
        return best;
    }

    void ToolBoxUpdate(Controller[] controllers)
    {
        // After a suspension, buttons held or released in between are not new presses.
        bool continuous = last_toolbox_frame == Time.frameCount - 1;
        last_toolbox_frame = Time.frameCount;

        if (toolbox_ctrl != null && !controllers.Contains(toolbox_ctrl))
            CloseToolBox();

        foreach (var ctrl in controllers)
        {
            var st = ctrl.GetAdditionalData(ref button_states);
            bool touchpad_down = continuous && ctrl.touchpadPressed && !st.touchpad;
            bool menu_down = continuous && ctrl.menuPressed && !st.menu;
            st.touchpad = ctrl.touchpadPressed;
            st.menu = ctrl.menuPressed;

            if (ctrl == toolbox_ctrl)
            {
                FollowController();
                if (ctrl.touchpadPressed)
                {
                    if (ctrl.touchpadTouched)
                        toolbox_hover = EntryAtTouchpad(ctrl.touchpadPosition);
                }
                else
                {
                    var chosen = toolbox_hover;
                    CloseToolBox();
                    if (chosen != null && CanShowMenuNow())
                        ChangeSelectedTool(ctrl, chosen);
                }
            }
            else if (touchpad_down && tools_activated)
            {
                if (ToolBase.CurrentlyUsingSomeTool)
                    ToolCancel();
                else if (toolbox_ctrl == null && CanShowMenuNow())
                    OpenToolBox(ctrl);
            }

            if (menu_down && tools_activated && toolbox_ctrl == null)
                ToolPopupMenu.ActionMenuClick(ctrl, ToolBase.GetToolBaseForController(ctrl));
        }
    }
}
