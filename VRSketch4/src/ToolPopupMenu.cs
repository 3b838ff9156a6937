/*
 * Builds and shows the popup menu for a controller's current tool. Hover selections are kept per
 * controller in one shared static array, and ClearHoverSelections empties them for every
 * controller at once. ActionMenuClick gathers the common edit options from hovered items, then the
 * tool's own commands below them, then cross-tool commands above, then video-stop commands below,
 * and finally a multiplayer mute toggle on top. The merge helpers put separators only between
 * non-empty groups.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;
using System;

namespace VRSketch4 {

public static class ToolPopupMenu {

    static List<Selection.Select>[] hover_selections;

    public static void ClearHoverSelections() {
        if (hover_selections != null)
            foreach (List<Selection.Select> lst in hover_selections)
                if (lst != null)
                    lst.Clear();
    }

    public static void AddHoverSelection(BaroqueUI.Controller ctrl, Selection.Select closest) {
        // Gets this controller's list from the shared hover_selections array.
        List<Selection.Select> hv_sel = ctrl.GetAdditionalData(ref hover_selections);
        hv_sel.Add(closest);
    }

    /// <summary>
    /// Appends lst2, with a separator only when lst1 already has items, so the menu never starts
    /// with a separator.
    /// </summary>
    static void MergeBelow(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2) {
        if (lst2.Any()) {
            if (lst1.Count > 0)
                lst1.Add(PopupMenuItem.separator);
            lst1.AddRange(lst2);
        }
    }
    /// <summary>
    /// Example: lst1 has 3 items and lst2 has 2. After inserting, the count is 5, which is more
    /// than 2, so a separator goes at index 2 between the groups.
    /// </summary>
    static void MergeAbove(List<PopupMenuItem> lst1, IEnumerable<PopupMenuItem> lst2) {
        int cnt = lst2.Count();
        if (cnt > 0) {
            lst1.InsertRange(0, lst2);
            if (lst1.Count > cnt)
                lst1.Insert(cnt, PopupMenuItem.separator);
        }
    }

    static void AddCommandsForRecordOrPlay(List<PopupMenuItem> all_cmds) {
    }
    static void AddCommandsForCloudNetworking(BaroqueUI.Controller ctrl, List<PopupMenuItem> all_cmds) {
        var netconn = SceneLoader.Get<NetworkConn>();
        VRSketchCloud.IMultiPlayerNetworking iconn;
        if (netconn.IsConnectedMultiplayer(out iconn)) {
            var mp = iconn.GetMultiPlayer();
            // The mute entry is checked while voice data is not being sent, and clicking it flips
            // that flag.
            MergeAbove(all_cmds, new PopupMenuItem[]{
                new PopupMenuItem("mute", PopupMenuItem.CheckedIf(!mp.IsSendingVoiceData), () => { mp.IsSendingVoiceData = !mp.IsSendingVoiceData; },
                           "when you are muted,\nother people cannot hear you")
            });
        }
    }

    public static void ActionMenuClick(BaroqueUI.Controller controller, ToolBase tool) {
        // Tools that do not enable the menu button get no menu at all.
        if (tool == null || !tool.EnableMenuButton())  return;
        List<PopupMenuItem> all_cmds;
        var tool_mode = tool.EditToolMode();
        // When Item2 of the edit mode is true, hovered items that are directly editable supply the
        // common edit options.
        if (tool_mode.Item2) {
            var hv_sel = controller.GetAdditionalData(ref hover_selections).Where(item => item.IsDirectlyEditable());
            all_cmds = ToolBase.FindTool<T_Select>().PrepareCommonMenuOptionsForAnyEditTool(hv_sel);
        } else
            all_cmds = new List<PopupMenuItem>();

        var tool_cmds = tool.ToolMenuCommands(controller);
        // A null command list stops the whole menu, while an empty list still lets the other
        // groups show.
        if (tool_cmds == null)  return;
        MergeBelow(all_cmds, tool_cmds);
        var cross_cmds = new List<PopupMenuItem>();
        T_SectionPlane.AddSectionPlaneCommands(cross_cmds);
        T_TapeMeasure.AddGuidePointCommands(cross_cmds);
        MergeAbove(all_cmds, cross_cmds);
        if (PhotoImageFrame.video_recording != null)
            MergeBelow(all_cmds, PhotoImageFrame.StopVideoMenuCommands());

        AddCommandsForCloudNetworking(controller, all_cmds);
        AddCommandsForRecordOrPlay(all_cmds);

        // A placeholder entry with no action is added so the popup is never shown empty.
        if (all_cmds.Count == 0)
            all_cmds.Add(new PopupMenuItem("<i>no options</i>", null, null));

        Dialog.PopupMenu.ShowPopup(controller, all_cmds);
    }
}

}
