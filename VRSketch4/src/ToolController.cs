/*
 * Tracks which tool index one controller has selected and switches that controller to the matching
 * tool from the selection UI. Initialize must run before the other methods, since they use the
 * stored UI and controller. ActivateTool switches only when the tool differs from the last one
 * switched to, and ForceSwitching clears that memory so the next activation switches again.
 */
using UnityEngine;
using Sentry;


namespace VRSketch4 {
public class ToolController {
    public ToolSelectionUI tsel_ui;
    public BaroqueUI.Controller ctrl;
    public int selected_tool { get; private set; }
    public ToolBase tool;
    public ToolBase prev_tool;

    public void Initialize(ToolSelectionUI tsel_ui, BaroqueUI.Controller ctrl) {
        this.tsel_ui = tsel_ui;
        this.ctrl = ctrl;
        selected_tool = 0;
    }

    public void ActivateTool() {
        tool = tsel_ui.GetTool(selected_tool);
        if (tool != prev_tool) {
            prev_tool = tool;
            tool.SwitchToToolOnController(ctrl);
        }
    }
    public void ForceSwitching() {
        prev_tool = null;
    }
    public void DeactivateTool() {
        // Cancels the active tool before dropping it, so the tool can end its ongoing work.
        Cancel();
        tool = null;
    }
    public void Cancel() {
        if (tool != null)
            tool.Cancel();
    }

    public override string ToString() {
        return string.Format("[ToolController {0} {1}]", selected_tool, tool);
    }

    public void SetSelectedTool(int index, string tool_name) {
        // Reselecting the current index returns early, so no breadcrumb is recorded for it.
        if (selected_tool == index)  return;
        selected_tool = index;
        ReportTool(ctrl, tool_name);
    }

    public static void ReportTool(BaroqueUI.Controller ctrl, string tool_name) {
        // The breadcrumb names the controller index and the tool, for example "Tool1: select".
        SentrySdk.AddBreadcrumb(string.Format("Tool{0}: {1}", ctrl.index, tool_name));
    }

    public ToolBase GetSelectedTool() => tsel_ui.GetTool(selected_tool);
}
}
