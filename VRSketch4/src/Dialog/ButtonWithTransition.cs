/*
 * A Unity UI Button that, after the base Button applies its own visual transition, passes each new
 * state to the optional onStateTransition callback.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
	public class ButtonWithTransition : Button
    {
        public delegate void StateTransition(TransitionState state);
        public StateTransition onStateTransition { get; set; }

        /// <summary>
        /// The base SelectionState is cast straight to this type, so each value here must keep the
        /// same number as its counterpart there.
        /// </summary>
        public enum TransitionState // Copied from Selectable, where it's unfortunately "protected"
        {
            Normal = 0,
            Highlighted = 1,
            Pressed = 2,
            Disabled = 4,
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            if (onStateTransition != null)
                onStateTransition((TransitionState)state);
        }
    }
}
