/*
 * Shows details of the current selection in a popup: the title names the entity type or the number
 * selected, and the body text gives lengths, areas or a component's attributes. Updates are
 * deferred through SceneLoader.OneShotEvent, and the selection version recorded at scheduling
 * stops UpdateIfSelectionChanged from queueing repeats. DoUpdate rebuilds the text, and for a
 * component GetDynamicComponentOptions adds one box per starred attribute group under
 * contentTransform. AdjustScrollbarRange then stacks those boxes below the text and sizes the
 * scroll content, and it runs again whenever the info panel changes size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
	public class EntityInfoDlg : PopulationDlg
    {
        public RectTransform contentTransform; // Inside the scrollView
        public Scrollbar contentScrollbar;
        public Text entityInfoText;
        public Text titleText;
        public GameObject infoPanelGameObject; // For the Scrollbar Range Adjuster
        /// <summary>
        /// Extra height added once to the total content height.
        /// </summary>
        public float fullScrollAreaMarginsY;

        public float dynCompFontSize;
        public RectTransform entityIfcBoxPrefab;
        /// <summary>
        /// Space between the text and the first box; gapBetweenIfcBoxes separates every later box.
        /// </summary>
        public float firstGapBeforeIfcBox;
        public float gapBetweenIfcBoxes;

        /// <summary>
        /// Selection version as of the last scheduled or completed update.
        /// </summary>
        private object displayed_selection_version;

        /// <summary>
        /// Does nothing when the dialog is not open or when its recorded version still matches the
        /// selection's version.
        /// </summary>
        public static void UpdateIfSelectionChanged()
        {
            var dlg = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
            if (dlg != null)
            {
                var sel_list = SceneLoader.Get<Selection>().currently_selected;
                if (sel_list.Version != dlg.displayed_selection_version)
                    dlg.DoScheduleUpdate();
            }
        }

        /// <summary>
        /// Unlike UpdateIfSelectionChanged, schedules whenever the dialog is open, without checking
        /// the version.
        /// </summary>
        public static void ScheduleUpdate()
        {
            var dlg = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
            if (dlg != null)
                dlg.DoScheduleUpdate();
        }

        void DoScheduleUpdate() // Maybe because we changed the selection, maybe because an existing selection's object was updated
        {
            var sel_list = SceneLoader.Get<Selection>().currently_selected;
            // Recording the version now, before the deferred DoUpdate runs, stops later
            // UpdateIfSelectionChanged calls from scheduling duplicates.
            displayed_selection_version = sel_list.Version;
            SceneLoader.OneShotEvent(DoUpdate);
        }

        void Start()
        {
            DoUpdate();
            // From here on, every size change of the info panel reruns AdjustScrollbarRange.
            infoPanelGameObject.AddComponent<ScrollbarRangeAdjuster>().parent_dlg = this;
        }

        /// <summary>
        /// Group id shown by the previous DoUpdate, or 0 when that was not a single group.
        /// </summary>
        int prev_group_id;

        void DoUpdate()
        {
            // Unity's overloaded bool test is false once the dialog has been destroyed, which a
            // deferred call can run into.
            if (!this || !gameObject)
                return; // May happen when scheduled

            var sel_list = SceneLoader.Get<Selection>().currently_selected;
            displayed_selection_version = sel_list.Version;

            bool keep_scroll_position = false;
            int group_id = 0;
            if (sel_list.Count == 1 && sel_list[0] is Selection.SelectGroup selg && selg.topggeom != null)
                group_id = selg.topggeom.gdef.group_id;
            // Refreshing the same single group keeps its scroll position; any other selection
            // scrolls back.
            if (group_id != 0 && group_id == prev_group_id)
                keep_scroll_position = true;
            prev_group_id = group_id;

            // Destroy all component/image boxes in the scroll area
            for (int i = contentTransform.childCount - 1; i >= 1; i--) // Keep the 0th child
            {
                var go = contentTransform.GetChild(i).gameObject;
                if (!go)
                    continue;
                // Deactivated first so that AdjustScrollbarRange, which skips inactive children,
                // leaves the old boxes out of the height.
                go.SetActive(false);
                go.DestroyGameObject();
            }

            string body;

            string sci_text = "";

            if (sel_list.Count == 0)
            {
                body = "no selection";
            }
            else
            if (sel_list.Count == 1)
            {
                var sel = sel_list[0];
                body = _Type(sel);
                // Default body for a single selection whose type has no case below.
                sci_text = "<color=#555>(not implemented yet)</color>";

                // More info about this lonely entity

                switch (sel)
                {
                    case Selection.SelectAlongEdge sedge:
                        sci_text = string.Format("length: {0}", ToolBase.Distance2Text(Vector3d.Distance(sedge.p1, sedge.p2), true, false));
                        break;

                    case Selection.SelectOnFace sface:
                        sci_text = string.Format("area: {0}", ToolBase.Area2Text(sface.face.FaceArea()));
                        break;

                    case Selection.SelectGroup sgroup:

                        // An image group keeps the default line; other groups replace it with
                        // their component text.
                        var gdef = sgroup.topggeom.gdef;

                        // Image or component properties

                        if (!gdef.cdef.is_image)
                            sci_text = GetDynamicComponentOptions(gdef);
                        break;
                }
            }
            else
            {
                body = string.Format("{0} selected", sel_list.Count);

                // More info about the group

                double total_length = 0;
                double total_area = 0;
                // Counts selections per type name, alongside totals summed over all edges and all
                // faces.
                var counters = new Dictionary<string, int>();
                foreach (var sel in sel_list)
                {
                    var key = _Type(sel);
                    int count;
                    if (!counters.TryGetValue(key, out count))
                        count = 0;
                    counters[key] = count + 1;

                    switch (sel)
                    {
                        case Selection.SelectAlongEdge sedge:
                            total_length += Vector3d.Distance(sedge.p1, sedge.p2);
                            break;

                        case Selection.SelectOnFace sface:
                            total_area += sface.face.FaceArea();
                            break;
                    }
                }

                var keys = new List<string>(counters.Keys);
                // Sorted by name, so 2 edges of lengths 1 and 3 plus one face give: 2 edges, an
                // indented length of 4, then 1 face with an indented area.
                keys.Sort();
                sci_text = string.Join("\n", keys.Select(key =>
                {
                    var count = counters[key];
                    // The plural is used only for counts above one, and _Group returns unknown
                    // names unchanged.
                    var word = count == 1 ? key : _Group(key);
                    string extra;
                    switch (key)
                    {
                        case "edge":
                            extra = string.Format("\n    length: {0}", ToolBase.Distance2Text(total_length, true, false));
                            break;

                        case "face":
                            extra = string.Format("\n    area: {0}", ToolBase.Area2Text(total_area));
                            break;

                        default:
                            extra = "";
                            break;
                    }
                    return string.Format("{0} {1}{2}", count, word, extra);
                }));
            }

            titleText.text = body;
            entityInfoText.text = sci_text;

            // Adjust the scroll area height to reflect the new text and info boxes, and re-set the scrollbar

            AdjustScrollbarRange();

            // Without this reset, a new selection would open scrolled to wherever the previous one
            // was left.
            if (!keep_scroll_position)
                contentScrollbar.value = 1;
        }

        void AdjustScrollbarRange() // Also called for events where scrollbar controls/thumb changes, such as added/removed boxes, resize etc.
        {
            // Compute height of the scroll area

            var entityInfoText_rect = entityInfoText.rectTransform;
            // Preferred height of the body text at its current width; the 1000 only bounds the
            // generator's layout area.
            TextGenerationSettings settings = entityInfoText.GetGenerationSettings(new Vector2(entityInfoText_rect.rect.width, 1000));
            TextGenerator generator = new TextGenerator();
            float full_height = generator.GetPreferredHeight(entityInfoText.text, settings);
            float gap = firstGapBeforeIfcBox; // Bigger gap under the text
            // Lays active boxes top to bottom below the text, each placed at the running height.
            // Example: text 200, first gap 30, later gap 20, boxes 300 and 150, margins 40 give
            // box 1 at -230, box 2 at -550 and a content height of 740.
            for (int i = 1; i < contentTransform.childCount; i++)
            {       //  ^--- Skip the first one
                var child = contentTransform.GetChild(i);
                if (!child || !child.gameObject || !child.gameObject.activeSelf)
                    continue;
                full_height += gap;
                gap = gapBetweenIfcBoxes;
                child.localPosition = new Vector3(child.localPosition.x, -full_height, child.localPosition.z);
                full_height += ((RectTransform)child).rect.height;
            }
            full_height += fullScrollAreaMarginsY;

            contentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, full_height);
        }

        /// <summary>
        /// The returned name serves both as the counting key and as the title; face and edge are
        /// fixed names, and any other selection uses GetText with an empty string.
        /// </summary>
        static string _Type(Selection.Select sel)
        {
            switch (sel)
            {
                case Selection.SelectOnFace _:
                    return "face";

                case Selection.SelectAlongEdge _:
                    return "edge";

                default:
                    return sel.GetText("");
            }
        }

        /// <summary>
        /// Plural for the known type names; any other name is returned as given, even for counts
        /// above one.
        /// </summary>
        static string _Group(string s)
        {
            switch (s)
            {
                case "face":
                    return "faces";

                case "edge":
                    return "edges";

                case "image":
                    return "images";

                case "component":
                    return "components";

                case "group":
                    return "groups";
            }
            return s;
        }

        /// <summary>
        /// Sits on the info panel; OnRectTransformDimensionsChange fires on resize, and the height
        /// update is deferred to a OneShotEvent instead of running inside that callback.
        /// </summary>
        class ScrollbarRangeAdjuster : MonoBehaviour
        {
            internal EntityInfoDlg parent_dlg;

            void OnRectTransformDimensionsChange()
            {
                SceneLoader.OneShotEvent(parent_dlg.AdjustScrollbarRange);
            }
        }

        /// <summary>
        /// Builds the rich-text block for a component and, as a side effect, instantiates one box
        /// per starred attribute group under contentTransform. The text runs name, item code,
        /// volume, separator, summary, description, and an absent attribute adds an empty string.
        /// </summary>
        string GetDynamicComponentOptions(GroupDefinition gdef)
        {
            // The boolean result is ignored; if dcattrs is null, DynItemNotEmpty returns empty
            // strings for every key.
            gdef.TryGetDynCompAttributes(out var dcattrs);

            float rtfont_size = dynCompFontSize; // Actual size

            // Without a name attribute the definition's name is used instead, escaped because it
            // is plain text rather than HTML.
            string s = DynItemNotEmpty("name", ref dcattrs);
            if (s != "")
                s = DynComp.HtmlToRichText.HtmlWithForcedDefaults("□ " + s, 4, bold: true, italics: false, size: rtfont_size);
            else
                s = DynComp.HtmlToRichText.AddForcedDefaults("□ " + DynComp.HtmlToRichText.Escape(gdef.cdef.cdef_name), 4, bold: true, italics: false, size: rtfont_size); // We always have a name, unless it's a blank ifc thing

            string s2 = DynItemNotEmpty("itemcode", ref dcattrs);
            if (s2 != "")
                s2 = "\n" + DynComp.HtmlToRichText.HtmlWithForcedDefaults("□ " + s2, 3, bold: true, italics: false, size: rtfont_size);

            string s3 = DynItemNotEmpty("summary", ref dcattrs);
            if (s3 != "")
                s3 = DynComp.HtmlToRichText.HtmlWithForcedDefaults(s3, 3, bold: true, italics: false, size: rtfont_size) + "\n<size=20>\n</size>";

            string s4 = DynItemNotEmpty("description", ref dcattrs);
            if (s4 != "")
                s4 = DynComp.HtmlToRichText.HtmlWithForcedDefaults(s4, 2, bold: false, italics: false, size: rtfont_size);

            string s6 = DynItemNotEmpty("volume", ref dcattrs);
            if (s6 != "" && double.TryParse(s6, out var vol_liters))
            {
                vol_liters *= 1.6387064e-05;
                s6 = "\n" + string.Format("volume: {0}", ToolBase.Volume2Text(vol_liters));
            }

            var s7 = "\n<color=#888>▬▬▬▬▬▬▬▬▬▬▬▬</color>\n<size=20>\n</size>";
            // The separator line appears only when a summary or a description follows it.
            if (s3 == "" && s4 == "")
                s7 = "";
            string sci_text = string.Format("{0}{1}{2}{3}{4}{5}", s, s2, s6, s7, s3, s4);

            // IFC boxes

            foreach (var idic in gdef.EnumStarredDynComp())
            {
                // Each box starts from the prefab, and its first Text gets the group's key as a
                // heading.
                var rect = Instantiate(entityIfcBoxPrefab, contentTransform, false);
                Text tt0 = rect.GetComponentInChildren<Text>();
                tt0.text = idic.Key;
                float ypos = 100;
                int seq = 0;
                var ify = rect.Find("IfcItem") as RectTransform;
                // The first entry reuses the prefab's IfcItem row and later entries clone it; rows
                // start 100 down and step by 94, so a box with 3 entries is 100 + 3*94 + 15 = 397
                // high.
                foreach (var ifc_entry in idic.Value)
                {   // Attribute reference name and possibly a value
                    RectTransform rtfy;
                    if (seq == 0)
                        rtfy = ify;
                    else
                        rtfy = Instantiate(ify, rect);
                    rtfy.localPosition = new Vector3(rtfy.localPosition.x, -ypos, rtfy.localPosition.z);
                    Text[] tt1 = rtfy.GetComponentsInChildren<Text>();
                    Debug.Assert(tt1.Length == 2);

                    if (ifc_entry.extra_ident > 0)
                    {
                        // This gets applied within text fields; this will move the text fields to the right by the given amount

                        RectTransform text_field_rt = tt1[0].rectTransform;
                        Vector2 offsetMin = text_field_rt.offsetMin; // Left and Bottom of the rect
                        // Each indent level moves the key text's left edge 37 to the right.
                        offsetMin.x += 37 * ifc_entry.extra_ident;
                        text_field_rt.offsetMin = offsetMin;
                    }

                    tt1[0].text = ifc_entry.key;
                    tt1[1].text = ifc_entry.value ?? "";
                    // An entry without a value gets empty text and a hidden value background.
                    tt1[1].GetComponentInParent<Image>().enabled = ifc_entry.value != null;

                    seq++;
                    ypos += 94;
                }
                ypos += 15;

                // Only the height is set here; AdjustScrollbarRange sets the box's vertical
                // position afterwards.
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ypos);
            }

            return sci_text;
        }

        /// <summary>
        /// Returns an empty string when the dictionary is null or lacks the key, otherwise the
        /// stored value as it is.
        /// </summary>
        static string DynItemNotEmpty(string key, ref Dictionary<string, string> a)
        {
            string b;
            if (a == null || !a.TryGetValue(key, out b))
                return "";
            return b;
        }
    }
}
