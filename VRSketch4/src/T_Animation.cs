using System;
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using VRSketch4.DynComp;

namespace VRSketch4
{
    /// <summary>
    /// Plays the animations of dynamic components, started by the teleport tool: a click from a
    /// distance plays the animation to its next value, a press on the component drags it along its
    /// animation (a short click plays it too). The groups stay shown where their animation put them
    /// until the model changes or T_EditAnimation starts, which this tool also starts (from the
    /// selection menu) and whose edits it plays once the model comes back.
    /// </summary>
    public class T_Animation : ToolBase
    {
        public enum DrawMode
        {
            HighlightAtDistance,     // a click from afar plays it
            HighlightLocal,          // it can only be reached by hand
            Invalid,                 // too complex to play here
        }

        internal KApplyGeometry apply_set_animation { get; private set; }
        /// <summary>
        /// Set by T_EditAnimation before it sends an edit: the group to play once the model update
        /// arrives (0: none), and whether it did.
        /// </summary>
        public int auto_click_when_model_updated;
        public bool model_was_updated;

        static readonly Dictionary<GroupGeometry, AnimationContext> shown = new Dictionary<GroupGeometry, AnimationContext>();
        static readonly bool[] slot_used = new bool[HugeSketch.ANIMATION_MAX + 1];
        /// <summary>The animated groups of the model, found once; null when to be found again.</summary>
        static List<GroupGeometry> finder;
        static GroupGeometry last_highlighted;

        AnimationContext dragging;
        GroupGeometry clicked;
        Vector3d grab_position;
        double grab_value;
        bool moved;

        protected override void InitializeTool()
        {
            apply_set_animation = KApplyGeometry.Prebuild("Set animation", null);
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");   // started by T_Teleport
        }

        public override (bool, bool) EditToolMode() => (false, false);

        static Coroutine stepping;

        /// <summary>
        /// Plays 'ctx' to its next value; the animations move on at each frame while any moves
        /// (a coroutine of the scene, as this tool's own object is usually inactive).
        /// </summary>
        static void Play(AnimationContext ctx)
        {
            ctx.Click();
            if (stepping == null)
                stepping = SceneLoader.StartCustomCoroutine(StepAnimations());
        }

        static IEnumerator StepAnimations()
        {
            bool moving = true;
            while (moving)
            {
                yield return null;
                moving = false;
                foreach (var ctx in shown.Values)
                {
                    ctx.Step(Time.deltaTime);
                    moving |= ctx.IsMoving;
                }
            }
            stepping = null;
        }

        static AnimationContext GetContext(GroupGeometry ggeom)
        {
            if (shown.TryGetValue(ggeom, out var ctx))
                return ctx;
            for (int slot = HugeSketch.ANIMATION_MIN; slot <= HugeSketch.ANIMATION_MAX; slot++)
                if (!slot_used[slot])
                {
                    slot_used[slot] = true;
                    return shown[ggeom] = new AnimationContext(ggeom, (byte)slot);
                }
            return null;
        }

        /// <summary>
        /// Returns true when the tool must be used on 'ctrl' (until the trigger is released).
        /// </summary>
        public bool StartAnimation(bool at_distance, GroupGeometry ggeom, Controller ctrl)
        {
            if (!AnimationContext.GroupIsClickable(ggeom.gdef))
                return false;
            var ctx = GetContext(ggeom);
            if (ctx == null)
                return false;
            clicked = ggeom;
            dragging = null;
            if (at_distance)
                Play(ctx);
            else
            {
                dragging = ctx;
                grab_position = GetPos(ctrl);
                grab_value = ctx.Value;
                moved = false;
            }
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (dragging != null)
            {
                var pos = GetPos(follow_ctrl);
                moved |= Vector3d.Distance(pos, grab_position) > selection.DistanceVertexMin();
                if (moved)
                    dragging.DragTo(dragging.ValueFromDrag(grab_position, pos, grab_value));
                CustomHint(follow_ctrl, "drag animated component");
            }
            HighlightAnimationGroup(follow_ctrl, clicked, dragging != null ? DrawMode.HighlightLocal
                                                                            : DrawMode.HighlightAtDistance);
        }

        protected override void HandleAccept()
        {
            if (dragging != null && !moved)
                Play(dragging);
            HandleCancel();
        }

        protected override void HandleCancel()
        {
            dragging = null;
            clicked = null;
        }

        protected override bool AlwaysStopAfterTriggerRelease() => true;

        /// <summary>
        /// Gives all the groups back to their model position, except, with 'must_ask', those still
        /// playing, which are left to finish; 'no_visibility' forgets them without touching the
        /// display (which the caller rebuilds).
        /// </summary>
        public static void DeactivateAnimations(bool no_visibility, bool must_ask)
        {
            foreach (var ctx in new List<AnimationContext>(shown.Values))
            {
                if (must_ask && ctx.IsMoving)
                    continue;
                ctx.Stop(no_visibility);
                shown.Remove(ctx.ggeom);
                slot_used[ctx.Slot] = false;
            }
        }

        static bool TryGetShownBounds(GroupGeometry ggeom, Matrix4x4d delta, out NotAlignedBounds nabounds)
        {
            using (var access = model.geometry.TryReadAccess())
            {
                nabounds = default(NotAlignedBounds);
                if (access == null)
                    return false;
                nabounds = new NotAlignedBounds(access.ComputeBounds(ggeom.gdef.cdef), delta * ggeom.matrix);
                return true;
            }
        }

        static Matrix4x4d ShownDelta(GroupGeometry ggeom)
        {
            return shown.TryGetValue(ggeom, out var ctx) ? ctx.Delta : Matrix4x4d.identity;
        }

        public static void HighlightAnimationGroup(Controller ctrl, GroupGeometry ggeom, DrawMode mode)
        {
            if (ggeom == null || !TryGetShownBounds(ggeom, ShownDelta(ggeom), out var nabounds))
                return;
            Color color = mode == DrawMode.HighlightAtDistance ? Selection.ADD_COLOR
                        : mode == DrawMode.HighlightLocal ? Selection.SELECTED_COLOR : Selection.DELETE_COLOR;
            OverlayBoxEdges(nabounds, Selection.GetMaterial(color), HALFTHICK_LINE);
            if (ggeom != last_highlighted)
                SendHapticPulse(ctrl, true);
            last_highlighted = ggeom;
        }

        /// <summary>
        /// For T_EditAnimation: shows the group, and where its current animation takes it.
        /// </summary>
        public static void ActivateAnimationForEdit(Controller ctrl, GroupGeometry ggeom)
        {
            HighlightAnimationGroup(ctrl, ggeom, DrawMode.HighlightLocal);
            var anim = ggeom.gdef.animation;
            if (anim == null)
                return;
            double end = Math.Abs(anim.maximum - anim.current) > Math.Abs(anim.minimum - anim.current)
                         ? anim.maximum : anim.minimum;
            if (TryGetShownBounds(ggeom, AnimationContext.DeltaMatrix(ggeom, anim, end), out var nabounds))
                OverlayBoxEdges(nabounds, Selection.GetMaterial(Color.gray), 0);
        }

        /// <summary>
        /// The animated group around the controller (the smallest one, for nested ones).
        /// </summary>
        public static bool TryFindHover(Controller ctrl, out GroupGeometry ggeom)
        {
            ggeom = null;
            var pos = GetPos(ctrl);
            float best = float.PositiveInfinity;
            using (var access = model.geometry.TryReadAccess())
            {
                if (access == null)
                    return false;
                foreach (var g in AnimatedGroups())
                {
                    var bounds = access.ComputeBounds(g.gdef.cdef);
                    bounds.Expand((float)selection.DistanceFaceMin());
                    var local = g.inverse_original.MultiplyPoint(Matrix4x4d.Inverse(ShownDelta(g)).MultiplyPoint(pos));
                    if (bounds.Contains((Vector3)local) && bounds.size.sqrMagnitude < best)
                    {
                        best = bounds.size.sqrMagnitude;
                        ggeom = g;
                    }
                }
            }
            return ggeom != null;
        }

        /// <summary>Call with a read access held.</summary>
        static List<GroupGeometry> AnimatedGroups()
        {
            if (finder == null)
            {
                finder = new List<GroupGeometry>();
                var todo = new List<GroupGeometry> { model.geometry.topggeom };
                while (todo.Count > 0)
                {
                    var g = todo.Pop();
                    if (g.parent != null && AnimationContext.IsAnimated(g.gdef))
                        finder.Add(g);
                    todo.AddRange(g.children);
                }
            }
            return finder;
        }

        public static void ResetAnimationFinder()
        {
            finder = null;
        }

        /// <summary>
        /// At the end of each model update: the groups shown animated go back to the model, and the
        /// group whose animation was just edited plays it.
        /// </summary>
        internal static void ModelWasUpdated()
        {
            finder = null;
            DeactivateAnimations(no_visibility: false, must_ask: false);
            var tool = FindTool<T_Animation>();
            if (tool == null)
                return;
            if (tool.CurrentlyUsingThisTool)
                tool.Cancel();
            tool.model_was_updated = true;
            int group_id = tool.auto_click_when_model_updated;
            tool.auto_click_when_model_updated = 0;
            if (group_id == 0)
                return;
            using (var access = model.geometry.WaitReadAccess())
                foreach (var g in AnimatedGroups())
                    if (g.gdef.group_id == group_id && AnimationContext.GroupIsClickable(g.gdef))
                    {
                        var ctx = GetContext(g);
                        if (ctx != null)
                            Play(ctx);
                        break;
                    }
        }

        /// <summary>
        /// Starts T_EditAnimation on 'ggeom' with 'ctrl', at the next frame.
        /// </summary>
        public void StartEditingAnimation(Controller ctrl, GroupGeometry ggeom)
        {
            SceneLoader.OneShotEvent(() =>
            {
                var edit = FindTool<T_EditAnimation>();
                if (GetCurrentlyUsedTool() == null && ctrl.isReady && edit.StartEditingAnimation(this, ggeom))
                    StartUsingTool(edit, ctrl);
            });
        }
    }
}
