using System;
using System.Linq;
using UnityEngine;

namespace VRSketch4.DynComp
{
    /// <summary>
    /// A group shown at another value of its animation than the model's (a dynamic component's
    /// simple animation: one variable, a position along or a rotation around one of the group's
    /// axes). The group's geometry gets its own animation slot in the huge sketch, whose matrix
    /// moves it from the model's position; nothing is sent to the desktop modeller.
    /// </summary>
    public class AnimationContext
    {
        public readonly GroupGeometry ggeom;
        public readonly GroupDefinition.Animation animation;
        readonly byte slot;
        double shown, target, start;
        float time_moving;
        int sequence_index;

        /// <summary>A click plays the group's animation: it has a simple one.</summary>
        public static bool GroupIsClickable(GroupDefinition gdef)
        {
            return gdef.animation != null;
        }

        /// <summary>
        /// Animated at all: a simple animation, or a dynamic component reacting to clicks with an
        /// animation too complex to play here.
        /// </summary>
        public static bool IsAnimated(GroupDefinition gdef)
        {
            return gdef.animation != null || (gdef.TryGetDynCompAttributes(out var attrs)
                   && attrs.Keys.Any(key => key.Equals("onclick", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The model-space matrix that moves the group from its model position to 'value'. X, Z, Y
        /// are positions along the group's axes 0, 1, 2 (metres), RotX, RotZ, RotY turns (degrees,
        /// the desktop modeller's sense) around those axes through the group's origin.
        /// </summary>
        public static Matrix4x4d DeltaMatrix(GroupGeometry ggeom, GroupDefinition.Animation animation, double value)
        {
            double d = value - animation.current;
            int v = (int)animation.variable;
            var m = ggeom.matrix;
            var axis = m.MultiplyVector(Vector3d.FromAxis(v % 3)).normalized;
            if (v < (int)GroupDefinition.Animation.RotFirst)
                return Matrix4x4d.GetTranslationMatrix(axis * d);
            var q = Quaterniond.AngleAxis(-d, axis);
            Vector3d center = m.ExtractPosition();
            return Matrix4x4d.GetTranslationRotationMatrix(center - q * center, q);
        }

        internal AnimationContext(GroupGeometry ggeom, byte slot)
        {
            this.ggeom = ggeom;
            this.slot = slot;
            animation = ggeom.gdef.animation;
            shown = target = start = animation.current;
            ggeom.geometry.bkgnd_thread.RSetAnimation(ggeom, ggeom._hs_anim, slot);
        }

        internal byte Slot => slot;
        internal double Value => shown;
        internal bool IsMoving => shown != target;
        internal Matrix4x4d Delta => DeltaMatrix(ggeom, animation, shown);

        void Show()
        {
            ggeom.GetLargeSketch().SetAnimationMatrix(slot, (Matrix4x4)Delta);
        }

        /// <summary>
        /// Plays to the next value: the next one of the sequence if there is one, else the end of
        /// the range farther from where it goes now.
        /// </summary>
        internal void Click()
        {
            var seq = animation.sequence;
            if (seq != null)
            {
                sequence_index = (sequence_index + 1) % seq.Length;
                target = seq[sequence_index];
            }
            else
                target = Math.Abs(target - animation.maximum) < Math.Abs(target - animation.minimum)
                         ? animation.minimum : animation.maximum;
            start = shown;
            time_moving = 0;
        }

        /// <summary>
        /// Moves on towards the target; 'speed' is the duration in seconds of the whole move (one
        /// second if not given), and 'ease_in'/'ease_out' (percent) give a smooth start/end.
        /// </summary>
        internal void Step(float dt)
        {
            if (!IsMoving)
                return;
            time_moving += dt;
            float duration = animation.speed > 0 ? animation.speed : 1f;
            float t = Mathf.Clamp01(time_moving / duration);
            float f = (animation.ease_in > 0 || animation.ease_out < 100) ? Mathf.SmoothStep(0, 1, t) : t;
            shown = t >= 1 ? target : start + (target - start) * f;
            Show();
        }

        /// <summary>Shows 'value' now, within the animation's range.</summary>
        internal void DragTo(double value)
        {
            double lo = Math.Min(animation.minimum, animation.maximum);
            double hi = Math.Max(animation.minimum, animation.maximum);
            shown = target = Math.Max(lo, Math.Min(hi, value));
            Show();
        }

        /// <summary>
        /// The value reached by dragging from 'grab' to 'pos' (model coordinates), starting at
        /// 'grab_value': the distance along the axis, or the angle turned around it.
        /// </summary>
        internal double ValueFromDrag(Vector3d grab, Vector3d pos, double grab_value)
        {
            int v = (int)animation.variable;
            var m = ggeom.matrix;
            var axis = m.MultiplyVector(Vector3d.FromAxis(v % 3)).normalized;
            if (v < (int)GroupDefinition.Animation.RotFirst)
                return grab_value + Vector3d.Dot(pos - grab, axis);
            Vector3d center = m.ExtractPosition();
            var from = Vector3.ProjectOnPlane((Vector3)(grab - center), (Vector3)axis);
            var to = Vector3.ProjectOnPlane((Vector3)(pos - center), (Vector3)axis);
            return grab_value - Vector3.SignedAngle(from, to, (Vector3)axis);
        }

        /// <summary>Gives the geometry back to the model's position, unless 'no_visibility'.</summary>
        internal void Stop(bool no_visibility)
        {
            if (!no_visibility)
                ggeom.geometry.bkgnd_thread.RCancelAnimations(slot);
        }
    }
}
