using BaroqueUI;
using VRSketch4;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
	public class LocalTool : MonoBehaviour
	{
		// value in range(-inf, inf); used to break ties:
		// the local tool with the higher priority wins
		public float localToolPriority;
		// once found, cache these components

		private const int default_layer_mask = 1;
		private ToolBase local_tool;

		public virtual ToolBase FetchLocalToolBase(Controller ctrl)
		{
			if (local_tool == null)
			{
				local_tool = GetComponentInParent<ToolBase>();
				Debug.Assert(local_tool != null, "no ToolBase from LocalTool in " + gameObject.name);
			}
			return local_tool;

		}
		private static Collider[] FindColliders(Controller ctrl)
		{
			return FindColliders(ctrl.position);
		}
		public static Collider[] FindColliders(Vector3 position)
		{
			// Only colliders on layer mask 1 within 3.5 cm count, and trigger colliders are
			// ignored.
			return Physics.OverlapSphere(position, 0.035f, default_layer_mask, QueryTriggerInteraction.Ignore);
		}
		public static bool CtrlIsOver(Controller ctrl, PopupDialogCanvas pdc)
		{
			var colliders = FindColliders(ctrl);
			foreach (var c in colliders)
				// search in parents to take into account the fact that a child of
				// pdc may be the one with the collider
				if (c.GetComponentInParent<PopupDialogCanvas>() == pdc)
					return true;
			return false;
		}
		
		public static LocalTool FromController(Controller ctrl)
		{
			LocalTool best = null;
			var colliders = FindColliders(ctrl);
			if (colliders.Length > 0)
			{
				float besta = float.NegativeInfinity;
				foreach (var collider in colliders)
				{
					var local_tool = collider.GetComponent<LocalTool>();
					if (local_tool != null)
					{
						float a = local_tool.GetLocalToolPriority(ctrl.position);
						// AcceptController is asked only of a candidate that would beat the
						// current best, so a refusal leaves besta unchanged.
						if (a > besta && local_tool.AcceptController(ctrl))
						{
							besta = a;
							best = local_tool;
						}
					}
				}
			}
			return best;
		}

		/// <summary>
		/// Ties break on how far the controller sits in front of the tool along its forward axis.
		/// With equal localToolPriority, a controller 2 cm in front (+0.02) beats one 1 cm behind
		/// (-0.01).
		/// </summary>
		private float GetLocalToolPriority(Vector3 ctrl_pos) => localToolPriority + Vector3.Dot(ctrl_pos - transform.position, transform.forward);

		/// Return true if the controller should be accepted by this local_tool
		/// There may already be another candidate, but with lower localToolPriority
		virtual protected bool AcceptController(Controller ctrl) => true;
	}
}
