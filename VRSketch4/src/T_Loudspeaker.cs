/*
 * Tool that plays a text note's sound. Each controller carries a CtrlDpy slot filled by SetDpy.
 * Hovering requires an edit connection, highlights the bound display's loudspeaker and shows
 * "play". Pressing starts the sound through T_Text.StartSound.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
	public class T_Loudspeaker : ToolBase
	{
		class CtrlDpy
		{
			public TextNoteDisplay dpy;
		}
		CtrlDpy[] ctrl_dpys;

		public void SetDpy(BaroqueUI.Controller ctrl, TextNoteDisplay dpy)
		{
			ref CtrlDpy ct = ref ctrl.GetAdditionalData<CtrlDpy>(ref ctrl_dpys);
			ct.dpy = dpy;
		}

		protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            var netconn = SceneLoader.Get<NetworkConn>();
            if (!netconn.IsConnectedForEdits())
			{
				// Without an edit connection, the tool shows the can't-use pointer and declines
				// the hover.
				OverlayPointer(GetPos(controller), GetRot(controller), selection.cantUseToolPrefab);
				CustomHint(controller, "not connected");
				return false;
			}

			ref CtrlDpy ct = ref controller.GetAdditionalData<CtrlDpy>(ref ctrl_dpys);
			TextNoteDisplay dpy = ct.dpy;
			if (dpy != null)
            {
				dpy.HighlightLoudspeaker(true);
				CustomHint(controller, "play");
			}
			// StartSound runs only when the press is detected, and it is reached even when no
			// display is bound.
			return PressDown(controller) && T_Text.StartSound(controller, dpy, auto_close: true);
		}
	}
}
