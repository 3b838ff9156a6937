/*
 * When the loudspeaker tool is fetched for a controller, this binds it to the TextNoteDisplay
 * found under this object's grandparent. It also refuses any controller whose current tool is a
 * T_Text.
 */
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
	public class LocalToolForLoudspeaker : LocalTool
	{
		public override ToolBase FetchLocalToolBase(BaroqueUI.Controller ctrl)
		{
			var r = base.FetchLocalToolBase(ctrl);
			var dpy = transform.parent.parent.GetComponentInChildren<TextNoteDisplay>();
			((T_Loudspeaker)r).SetDpy(ctrl, dpy);
			return r;
		}

		protected override bool AcceptController(BaroqueUI.Controller ctrl)
        {
			var tool_selection = SceneLoader.Get<ToolSelectionUI>();
			var curr_tool = tool_selection.GetTool(ctrl);
			return !(curr_tool is T_Text);
		}
	}
}
