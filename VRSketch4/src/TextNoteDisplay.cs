/*
 * Holds the state of one displayed text note: its entity, geometry, double-precision pivot and
 * leader end, style, sizes and highlight status. It also owns optional dot and loudspeaker pointer
 * objects, created as siblings under the parent. ActivateDot and ActivateLoudspeaker create or
 * destroy those siblings, and the loudspeaker is rebuilt only when its prefab or hover state
 * changes. HighlightLoudspeaker marks the loudspeaker as hovered until the next frame, which
 * ActivateLoudspeaker reads to apply highlight materials.
 */
using UnityEngine;
using TMPro;
using BaroqueUI;

namespace VRSketch4
{
    public class TextNoteDisplay : MonoBehaviour
    {
        public TextMeshPro mesh;

        internal int entity_id;
        internal GroupGeometry entity_ggeom;
        internal Vector3d d_arrowend;   // relative to d_textpivot
        internal Vector3d d_textpivot;  // absolute
        internal TextDefinition.Style style;
        internal float leaderlength;    // derived from textpivot-arrowend
        internal float sideextra;       // extra size on each side of 'textpivot'
        internal Vector2 text_size;     // in meters
        internal sbyte highlighted_countdown;
        internal TextNotes.Highlighted highlighted_index;
        internal bool has_sound;

        internal Vector3 arrowend => (Vector3)d_arrowend;
        internal Vector3 textpivot => (Vector3)d_textpivot;

        internal bool IsGrayedOut => highlighted_index == TextNotes.Highlighted.Grayed;

        internal void UpdateLeaderLength()
        {
            leaderlength = Vector3.Distance(textpivot, arrowend);
        }

        internal MeshRenderer dotMeshRenderer;

        internal void ActivateDot(bool active)
        {
            // Deactivating destroys the dot and clears the reference; activating creates it only
            // once, under the same parent as this note.
            if (!active)
            {
                if (dotMeshRenderer != null)
                    dotMeshRenderer.gameObject.DestroyGameObject();
                dotMeshRenderer = null;
            }
            else
            {
                if (dotMeshRenderer == null)
                    dotMeshRenderer = Instantiate(SceneLoader.Get<TextNotes>().dotPrefab, transform.parent);
            }
        }

        /// <summary>
        /// Records the hover state the current loudspeaker pointer was built with, so a change of
        /// state forces a rebuild.
        /// </summary>
        internal bool current_pointer_mouse_over;
        internal int mouse_over_end_frame;

        internal O_Pointer loudspeakerPointer;

        /// <summary>
        /// Shared by every display and created lazily as a copy of the primary highlight material.
        /// </summary>
        static Material loudspeakerHighlightMat2;

        internal void ActivateLoudspeaker(bool with_loudspeaker)
        {
            if (!with_loudspeaker)
            {
                if (loudspeakerPointer != null)
                    loudspeakerPointer.gameObject.DestroyGameObject();
                loudspeakerPointer = null;
            }
            else
            {
                O_Pointer pointer_prefab;
                if (!has_sound)
                    pointer_prefab = SceneLoader.Get<TextNotes>().loudspeakerInactive;
                else
                    pointer_prefab = SceneLoader.Get<TextNotes>().loudspeakerOnText;

                // The loudspeaker counts as hovered while frameCount ≤ mouse_over_end_frame. For
                // example, a highlight in frame 100 lasts through frame 101 and lapses at 102
                // unless it is renewed.
                bool current_loudspeaker_mouse_over = Time.frameCount <= mouse_over_end_frame;
                if (loudspeakerPointer != null)
                {
                    // When neither the prefab nor the hover state changed, the existing pointer is
                    // kept instead of being rebuilt every frame.
                    if (loudspeakerPointer.overlay_id == pointer_prefab.overlay_id &&
                        current_pointer_mouse_over == current_loudspeaker_mouse_over)
                        return;

                    loudspeakerPointer.gameObject.DestroyGameObject();
                }
                loudspeakerPointer = Instantiate(pointer_prefab, transform.parent);
                current_pointer_mouse_over = current_loudspeaker_mouse_over;
                if (current_loudspeaker_mouse_over)
                {
                    Material primary_mat = SceneLoader.Get<TextNotes>().loudspeakerHighlightMat;
                    var mrs = loudspeakerPointer.GetComponentsInChildren<MeshRenderer>();
                    if (has_sound)
                    {
                        Debug.Assert(mrs.Length == 1);
                        // With sound, the single renderer gets the highlight material as a second
                        // material, which draws the mesh again over the original.
                        mrs[0].sharedMaterials = new[] { mrs[0].sharedMaterial, primary_mat };
                    }
                    else
                    {
                        // We need 2 component sub-objects of the MeshRenderer,
                        // the mesh with all but one sub-mesh highlighted, and the
                        // rest from the prefab.  Actually just render the whole
                        // mesh again and put a different material on the 2nd
                        // sub-mesh, subclassing it from the 1st one.

                        // Note that the code is not robust against mouseovers
                        // remaining between level loadings
                        Material secondary_mat = loudspeakerHighlightMat2;
                        // Built once and then reused; its raised render queue makes it draw after
                        // the primary material.
                        if (secondary_mat == null)
                        {
                            secondary_mat = loudspeakerHighlightMat2 = new Material(primary_mat);
                            secondary_mat.renderQueue += 1;  // so there are no issues with Z-buffers and pointer editing
                        }
                        Debug.Assert(mrs.Length == 2);
                        // The inactive prefab is expected to have exactly two renderers, which get
                        // the primary and secondary highlight materials respectively.
                        mrs[0].sharedMaterial = primary_mat;
                        mrs[1].sharedMaterial = secondary_mat;
                    }
                }
            }
        }

        public void HighlightLoudspeaker(bool only_if_present)
        {
            // With only_if_present set, a note without sound is never highlighted.
            if (only_if_present && !has_sound)
                return;

            mouse_over_end_frame = Time.frameCount + 1;
        }
    }
}
