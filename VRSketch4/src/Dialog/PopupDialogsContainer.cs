using System;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Opens the popup dialogs, at most one of each class at a time. Each dialog is built from its
    /// view (what the engine's prefab holds; DialogViews registers them) and placed in front of the
    /// controller that asked for it, or of 'in_front_of'.
    /// </summary>
    public class PopupDialogsContainer : MonoBehaviour
    {
        readonly Dictionary<Type, Func<GameObject>> views = new Dictionary<Type, Func<GameObject>>();
        readonly Dictionary<Type, PopupDialog> open_dialogs = new Dictionary<Type, PopupDialog>();
        int open_count;

        /// <summary>
        /// 'build' returns the dialog's root, inactive, with a PopupDialog and a T on it.
        /// </summary>
        public void SetView<T>(Func<GameObject> build) where T : Component
        {
            views[typeof(T)] = build;
        }

        static PopupDialogsContainer Instance => SceneLoader.Get<PopupDialogsContainer>();

        /// <summary>
        /// Replaces an open dialog of the same class. 'move_closer' (0 to 1) brings it nearer to
        /// the controller; a modal dialog takes the input from the other dialogs until it closes;
        /// a temporary one closes when the current tool operation ends; for 'delay' seconds the
        /// new dialog ignores the pointer, so the press that opened it doesn't land in it.
        /// </summary>
        public static T OpenDialog<T>(Controller ctrl, float move_closer = 0f, Transform in_front_of = null,
                                      bool modal = false, bool temporary = false, float delay = 0.2f) where T : Component
        {
            var container = Instance;
            CloseDialog<T>();
            var root = container.views[typeof(T)]();
            var dialog = root.GetComponent<PopupDialog>();
            dialog.dialog_type = typeof(T);
            dialog.modal = modal;
            dialog.temporary = temporary;
            dialog.open_order = ++container.open_count;
            dialog.ready_time = Time.unscaledTime + delay;
            root.GetComponent<CanvasGroup>().interactable = delay <= 0f;
            container.open_dialogs[typeof(T)] = dialog;

            Place(root.transform, ctrl, move_closer, in_front_of);
            root.SetActive(true);
            return root.GetComponent<T>();
        }

        static void Place(Transform tr, Controller ctrl, float move_closer, Transform in_front_of)
        {
            var head = Baroque.GetHeadTransform();
            Vector3 eye = head != null ? head.position : new Vector3(0f, 1.6f, 0f);
            Vector3 pos;
            if (in_front_of != null)
            {
                // Slightly towards the viewer, so it shows over that object.
                pos = in_front_of.position + (eye - in_front_of.position).normalized * 0.05f;
            }
            else if (ctrl != null)
            {
                Vector3 dir = ctrl.position - eye;
                dir.y = 0f;
                if (dir.sqrMagnitude < 1e-6f)
                    dir = head != null ? head.forward : Vector3.forward;
                pos = ctrl.position + dir.normalized * (0.25f - 0.15f * move_closer) + Vector3.up * 0.1f;
            }
            else
            {
                Vector3 fwd = head != null ? head.forward : Vector3.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 1e-6f)
                    fwd = Vector3.forward;
                pos = eye + fwd.normalized * 0.6f - Vector3.up * 0.15f;
            }
            Vector3 look = pos - eye;
            // A canvas shows its face to whoever looks along its forward axis.
            tr.SetPositionAndRotation(pos, look.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(look) : Quaternion.identity);
        }

        public static T GetDialog<T>() where T : Component
        {
            var container = Instance;
            if (container == null || !container.open_dialogs.TryGetValue(typeof(T), out var dialog) || !dialog)
                return null;
            return dialog.GetComponent<T>();
        }

        public static void CloseDialog<T>() where T : Component
        {
            var container = Instance;
            if (container != null && container.open_dialogs.TryGetValue(typeof(T), out var dialog) && dialog)
                dialog.DoCloseDialog();
        }

        /// <summary>
        /// Shows the dialog see-through (or opaque again), e.g. while a tool works behind it.
        /// </summary>
        public static void ReplaceMaterialWithTransparent<T>(bool transparent) where T : Component
        {
            var dlg = GetDialog<T>();
            if (dlg != null)
                dlg.GetComponent<CanvasGroup>().alpha = transparent ? 0.35f : 1f;
        }

        internal static void Forget(PopupDialog dialog)
        {
            var container = Instance;
            if (container != null && dialog.dialog_type != null &&
                container.open_dialogs.TryGetValue(dialog.dialog_type, out var d) && ReferenceEquals(d, dialog))
                container.open_dialogs.Remove(dialog.dialog_type);
        }

        internal static IEnumerable<PopupDialog> OpenDialogs()
        {
            var container = Instance;
            if (container == null)
                yield break;
            foreach (var dialog in new List<PopupDialog>(container.open_dialogs.Values))
                if (dialog)
                    yield return dialog;
        }
    }


    /// <summary>
    /// On the root of each open popup dialog: closing it, and whether it takes pointer input now.
    /// </summary>
    public class PopupDialog : MonoBehaviour
    {
        internal Type dialog_type;
        internal bool modal, temporary;
        internal int open_order;
        internal float ready_time;
        internal Action on_close;
        bool closed;

        public void DoCloseDialog()
        {
            if (closed)
                return;
            closed = true;
            PopupDialogsContainer.Forget(this);
            gameObject.DestroyGameObject();
            on_close?.Invoke();
        }

        /// <summary>
        /// Closes the dialog opened as temporary, if one is open.
        /// </summary>
        public static void CloseExistingTemporaryDialog()
        {
            foreach (var dialog in PopupDialogsContainer.OpenDialogs())
                if (dialog.temporary)
                    dialog.DoCloseDialog();
        }

        void OnDestroy()
        {
            PopupDialogsContainer.Forget(this);
        }

        /// <summary>
        /// Input is taken after the opening delay, and, while modal dialogs are open, only by the
        /// most recent of them.
        /// </summary>
        void Update()
        {
            bool blocked = Time.unscaledTime < ready_time;
            foreach (var other in PopupDialogsContainer.OpenDialogs())
                if (other.modal && other.open_order > open_order)
                    blocked = true;
            GetComponent<CanvasGroup>().interactable = !blocked;
        }

        /// <summary>
        /// False when a CanvasGroup above 'c' refuses input, as Selectables check it.
        /// </summary>
        internal static bool AcceptsInput(Component c)
        {
            for (var t = c.transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled)
                {
                    if (!g.interactable)
                        return false;
                    if (g.ignoreParentGroups)
                        break;
                }
            }
            return true;
        }
    }
}
