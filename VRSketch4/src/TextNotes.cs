using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// The model's texts (labels with an optional leader to the point they are attached to),
    /// shown as TextNoteDisplays when the "text labels" option is on. Each note has its own
    /// object under the model (model coordinates), holding the display (the text, facing the
    /// head, with a box collider to edit it), the leader, the dot or loudspeaker markers, and
    /// sphere colliders on the text pivot and the arrow end to move them. Colliders are on layer
    /// TEXT_NOTE_LAYER and switched on only once a tool looks for notes. Notes in the rest of
    /// the model (outside the open group) are grayed out and can't be picked.
    /// </summary>
    public class TextNotes : MonoBehaviour
    {
        public TextNoteDisplay textNotePrefab;     // with its TextMeshPro 'mesh' and a BoxCollider
        public MeshRenderer dotPrefab;
        public O_Pointer loudspeakerInactive, loudspeakerOnText;
        public Material loudspeakerHighlightMat;
        public Material leaderMaterial;
        public Color normalColor = Color.black;
        public Color hoverColor = new Color(0f, 0.35f, 1f);
        public Color eraseColor = Color.red;
        public Color grayedColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);

        public enum Highlighted { None, Hover, Erase, Grayed }

        /// <summary>After UpdateTextNotes or ClearTextNotes: the displays may have changed.</summary>
        public static event Action text_notes_updated;

        const int TEXT_NOTE_LAYER = 9;
        const float CHAR_WIDTH = 0.012f, LINE_HEIGHT = 0.025f;    // world size at scale 1
        const float HANDLE_RADIUS = 0.02f, ARROW_SIZE = 0.03f, LOUDSPEAKER_GAP = 0.03f;
        const float MIN_GLOBAL_SCALE = 0.25f;

        class Note
        {
            internal TextNoteDisplay dpy;
            internal Transform root;
            internal SphereCollider pivot_handle, arrow_handle;
            internal Mesh leader;
            internal Vector3d leader_pivot, leader_arrow;
            internal TextDefinition.Style leader_style;
        }

        readonly List<Note> notes = new List<Note>();
        Transform container;
        bool colliders_enabled;

        /// <summary>
        /// The world size of the notes: the text scale option, times the model's scale clamped
        /// to 0.25..1 (notes shrink with the model, but stay readable, and never grow past their
        /// real size).
        /// </summary>
        public static float GetClampedGlobalScale()
        {
            float model_scale = SceneLoader.Get<Model>().transform.lossyScale.y;
            return SettingsRendering.GetOptionTextScale() * Mathf.Clamp(model_scale, MIN_GLOBAL_SCALE, 1f);
        }

        /// <summary>Highlights the note for this frame and the next: call it every frame.</summary>
        public static void Highlight(TextNoteDisplay dpy, bool erase = false)
        {
            if (dpy.highlighted_index == Highlighted.Grayed)
                return;
            dpy.highlighted_index = erase ? Highlighted.Erase : Highlighted.Hover;
            dpy.highlighted_countdown = 2;
        }

        /// <summary>The two back ends of an arrow head at 'to', for a leader coming from 'from'
        /// (model coordinates).</summary>
        public static void ComputeArrowEnd(Vector3 from, Vector3 to, out Vector3 arrow_end1, out Vector3 arrow_end2)
        {
            Vector3 dir = to - from;
            float length = dir.magnitude;
            if (length < 1e-6f)
            {
                arrow_end1 = arrow_end2 = to;
                return;
            }
            dir /= length;
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 1e-6f)
                side = Vector3.Cross(dir, Vector3.right);
            side.Normalize();
            float model_scale = SceneLoader.Get<Model>().transform.lossyScale.y;
            float size = Mathf.Min(0.3f * length, ARROW_SIZE * GetClampedGlobalScale() / model_scale);
            arrow_end1 = to - dir * size + side * (0.4f * size);
            arrow_end2 = to - dir * size - side * (0.4f * size);
        }

        /// <summary>Switches on the notes' colliders; false if there is no note to pick.</summary>
        public bool EnableCollidersOnTextNotes()
        {
            if (!colliders_enabled)
            {
                colliders_enabled = true;
                foreach (var note in notes)
                    SetCollidersEnabled(note);
            }
            return notes.Count > 0;
        }

        public TextNoteDisplay GetTextNoteDisplayById(int entity_id, GroupGeometry ggeom)
        {
            var note = notes.FirstOrDefault(n => n.dpy.entity_id == entity_id && n.dpy.entity_ggeom == ggeom);
            return note?.dpy;
        }

        public void ClearTextNotes()
        {
            foreach (var note in notes)
                DestroyNote(note);
            notes.Clear();
            text_notes_updated?.Invoke();
        }

        /// <summary>
        /// Rebuilds the notes from the model's texts, keeping the display of a text that is still
        /// there (so that a dialog showing it keeps it).
        /// </summary>
        public void UpdateTextNotes()
        {
            var model = SceneLoader.Get<Model>();
            if (!SettingsRendering.GetOptionTextLabels() || model.geometry == null)
            {
                ClearTextNotes();
                return;
            }
            var texts = new List<KeyValuePair<GroupGeometry, TextDefinition>>();
            using (var read_lock = model.geometry.TryReadAccess())
            {
                if (read_lock == null)
                {
                    SceneLoader.OneShotEvent(UpdateTextNotes);
                    return;
                }
                CollectTexts(model.geometry.topggeom, texts);
            }

            if (container == null)
            {
                container = new GameObject("Text Notes").transform;
                container.SetParent(model.transform, false);
            }
            var old_notes = notes.ToList();
            notes.Clear();
            foreach (var kv in texts)
            {
                var note = old_notes.FirstOrDefault(n => n.dpy.entity_id == kv.Value.entity_id && n.dpy.entity_ggeom == kv.Key);
                if (note != null)
                    old_notes.Remove(note);
                else
                    note = NewNote();
                SetupNote(note, kv.Key, kv.Value);
                notes.Add(note);
            }
            foreach (var note in old_notes)
                DestroyNote(note);
            UpdatePseudoOpaqueAlpha();
            text_notes_updated?.Invoke();
        }

        /// <summary>The notes are drawn like the model's pseudo-opaque faces where they are hidden.</summary>
        public void UpdatePseudoOpaqueAlpha()
        {
            float alpha = Mathf.Clamp01(SettingsRendering.GetOptionPseudoOpaqueAlpha() / 100f);
            leaderMaterial.SetFloat("_PseudoOpaqueAlpha", alpha);
            foreach (var note in notes)
                if (note.dpy.mesh.material != null)
                    note.dpy.mesh.material.SetFloat("_PseudoOpaqueAlpha", alpha);
        }

        static void CollectTexts(GroupGeometry ggeom, List<KeyValuePair<GroupGeometry, TextDefinition>> texts)
        {
            if (ggeom.visibility == GroupGeometry.Visibility.Hidden)
                return;
            var tdefs = ggeom.gdef.cdef.text_definitions;
            if (tdefs != null)
                foreach (var tdef in tdefs)
                    if (tdef.entity_id != 0)
                        texts.Add(new KeyValuePair<GroupGeometry, TextDefinition>(ggeom, tdef));
            foreach (var child in ggeom.children)
                CollectTexts(child, texts);
        }

        Note NewNote()
        {
            var note = new Note();
            var root = new GameObject("Text Note") { layer = TEXT_NOTE_LAYER };
            note.root = root.transform;
            note.root.SetParent(container, false);
            note.dpy = Instantiate(textNotePrefab, note.root);
            note.dpy.gameObject.layer = TEXT_NOTE_LAYER;
            note.pivot_handle = root.AddComponent<SphereCollider>();
            note.arrow_handle = root.AddComponent<SphereCollider>();

            var leader_go = new GameObject("Leader");
            leader_go.transform.SetParent(note.root, false);
            note.leader = new Mesh();
            leader_go.AddComponent<MeshFilter>().sharedMesh = note.leader;
            leader_go.AddComponent<MeshRenderer>().sharedMaterial = leaderMaterial;
            return note;
        }

        void SetupNote(Note note, GroupGeometry ggeom, TextDefinition tdef)
        {
            // v1 is the point the text is attached to, v2 where the text is.
            var dpy = note.dpy;
            dpy.entity_id = tdef.entity_id;
            dpy.entity_ggeom = ggeom;
            dpy.d_arrowend = ggeom.matrix.MultiplyPoint(tdef.v1);
            dpy.d_textpivot = ggeom.matrix.MultiplyPoint(tdef.v2);
            dpy.style = tdef.style;
            dpy.has_sound = tdef.has_sound;
            dpy.highlighted_index = ggeom.visibility == GroupGeometry.Visibility.Alternate ? Highlighted.Grayed : Highlighted.None;
            dpy.highlighted_countdown = 0;
            dpy.UpdateLeaderLength();
            dpy.mesh.text = tdef.text;

            // A text with a leader starts at its pivot and goes on to the right; without one it
            // is centred on it.
            string[] text_lines = (tdef.text ?? "").Split('\n');
            var size1 = new Vector2(Mathf.Max(1, text_lines.Max(l => l.Length)) * CHAR_WIDTH, text_lines.Length * LINE_HEIGHT);
            bool leader = tdef.style != TextDefinition.Style.NoLeader;
            dpy.text_size = size1 * GetClampedGlobalScale();
            dpy.sideextra = leader ? dpy.text_size.x : 0f;
            dpy.mesh.alignment = leader ? TMPro.TextAlignmentOptions.Left : TMPro.TextAlignmentOptions.Center;
            var box = dpy.GetComponent<BoxCollider>();
            box.size = new Vector3(size1.x, size1.y, 0.005f);
            box.center = new Vector3(leader ? size1.x * 0.5f : 0f, 0f, 0f);

            dpy.ActivateDot(tdef.style == TextDefinition.Style.Dot);
            note.leader_pivot = new Vector3d(double.NaN, 0, 0);     // redraw the leader
            SetCollidersEnabled(note);
        }

        void SetCollidersEnabled(Note note)
        {
            note.dpy.GetComponent<BoxCollider>().enabled = colliders_enabled;
            note.pivot_handle.enabled = colliders_enabled;
            note.arrow_handle.enabled = colliders_enabled && note.dpy.style != TextDefinition.Style.NoLeader;
        }

        static void DestroyNote(Note note)
        {
            note.leader.DestroyMesh();
            if (note.root != null)
                note.root.gameObject.DestroyGameObject();
        }

        void LateUpdate()
        {
            if (notes.Count == 0)
                return;
            var head = Baroque.GetHeadTransform();
            float gscale = GetClampedGlobalScale();
            foreach (var note in notes)
                UpdateNote(note, head, gscale);
        }

        void UpdateNote(Note note, Transform head, float gscale)
        {
            var dpy = note.dpy;
            if (dpy.highlighted_countdown > 0 && --dpy.highlighted_countdown == 0)
                dpy.highlighted_index = Highlighted.None;
            switch (dpy.highlighted_index)
            {
                case Highlighted.Hover: dpy.mesh.color = hoverColor; break;
                case Highlighted.Erase: dpy.mesh.color = eraseColor; break;
                case Highlighted.Grayed: dpy.mesh.color = grayedColor; break;
                default: dpy.mesh.color = normalColor; break;
            }

            // The text faces the head, at its world size whatever the model's scale.
            float root_scale = note.root.lossyScale.y;
            var tr = dpy.transform;
            tr.position = note.root.TransformPoint(dpy.textpivot);
            if (head != null && (tr.position - head.position).sqrMagnitude > 1e-8f)
                tr.rotation = Quaternion.LookRotation(tr.position - head.position);
            tr.localScale = Vector3.one * (gscale / root_scale);

            float handle = HANDLE_RADIUS * gscale / root_scale;
            note.pivot_handle.center = dpy.textpivot;
            note.pivot_handle.radius = handle;
            note.arrow_handle.center = dpy.arrowend;
            note.arrow_handle.radius = handle;

            if (dpy.dotMeshRenderer != null)
            {
                dpy.dotMeshRenderer.transform.localPosition = dpy.arrowend;
                dpy.dotMeshRenderer.transform.localScale = dotPrefab.transform.localScale * (gscale / root_scale);
            }

            // Notes with a recording, and notes of the open group (to record one), have the
            // loudspeaker before the text.
            bool loudspeaker = dpy.has_sound || dpy.entity_ggeom.is_active_self;
            dpy.ActivateLoudspeaker(loudspeaker);
            if (dpy.loudspeakerPointer != null)
            {
                var ls = dpy.loudspeakerPointer.transform;
                ls.position = tr.position - tr.right * (LOUDSPEAKER_GAP * gscale);
                ls.rotation = tr.rotation;
                var prefab = dpy.has_sound ? loudspeakerOnText : loudspeakerInactive;
                ls.localScale = prefab.transform.localScale * (gscale / root_scale);
                ls.gameObject.layer = TEXT_NOTE_LAYER;
            }

            if (note.leader_pivot != dpy.d_textpivot || note.leader_arrow != dpy.d_arrowend || note.leader_style != dpy.style)
            {
                note.leader_pivot = dpy.d_textpivot;
                note.leader_arrow = dpy.d_arrowend;
                note.leader_style = dpy.style;
                MakeLeader(note.leader, dpy);
            }
        }

        static void MakeLeader(Mesh mesh, TextNoteDisplay dpy)
        {
            var points = new List<Vector3>();
            if (dpy.style != TextDefinition.Style.NoLeader && dpy.leaderlength > 1e-6f)
            {
                points.Add(dpy.textpivot);
                points.Add(dpy.arrowend);
                if (dpy.style == TextDefinition.Style.Arrow)
                {
                    ComputeArrowEnd(dpy.textpivot, dpy.arrowend, out Vector3 e1, out Vector3 e2);
                    points.Add(dpy.arrowend); points.Add(e1);
                    points.Add(dpy.arrowend); points.Add(e2);
                }
            }
            mesh.Clear();
            mesh.vertices = points.ToArray();
            mesh.SetIndices(Enumerable.Range(0, points.Count).ToArray(), MeshTopology.Lines, 0);
        }
    }
}
