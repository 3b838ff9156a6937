/*
 * Lets the user drag faces, edges, vertices, groups or a section plane to a new position, with a
 * live preview, and then commits the result as a move, a copy, an array of copies or copies in
 * steps. HandleHover picks the closest item, and on a press StartMovement records the start point
 * and builds the per-item data through StartMovementForMove, or keeps only the section plane. The
 * wheel or the menu changes ncopies, which switches the cached data between StartMovementForCopy
 * and StartMovementForMove. Each frame HandleDrag snaps the cursor, optionally narrows the motion
 * to group borders computed on a background thread, updates delta and draws one preview per copy.
 * HandleAccept turns the cached data into a list of KBase commands, and through its finally block
 * it always ends in HandleCancel, which restores temporarily hidden geometry.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using BaroqueUI;
using VRSketch4.AffineSpace;
using UnityEngine.Events;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
	public class T_Move : ToolBase
	{
		public Material moveMat;
		public Material copyMat;
		public Material blackMat;
		public MeshFilter groupsMoveMeshPrefab;
		public MeshFilter groupsCopyMeshPrefab;
		public O_Pointer copyIcon;

		/// <summary>
		/// Set by StartMovement to the current selection or to the single hovered item. Both
		/// StartMovementForMove and StartMovementForCopy rebuild their lists from it, so switching
		/// between move and copy in the middle of a drag works on the same items.
		/// </summary>
		Selection.Select[] sel_list;            // must always be set
		//
		// either: a list of objects to move
		List<MoveFaceOrEdge> move_faces_or_edges;
		/// <summary>
		/// Parallel to bb_cache: bb_cache[i] holds the bounds of move_subgroups[i]. SetupBBCache
		/// rebuilds it whenever this list is replaced, and sets it to null when the list is empty.
		/// </summary>
		List<GroupGeometry> move_subgroups;
		Bounds[] bb_cache;
		//
		// or: null and a plane where to move the drag_section_plane
		T_SectionPlane.SelectSectionPlane drag_section_plane;
		//
		// ---
		Vector3d source_position;            // position of cursor at start
		/// <summary>
		/// HandleDrag sets this to the cursor offset from source_position, divided by the step
		/// count in steps mode. It therefore always holds the offset of one copy, and MoveAccept
		/// sends it unchanged.
		/// </summary>
		Vector3d delta;                      // current motion vector
		InputPoint initial_input_point;
		/// <summary>
		/// WholeSpace when no face limits the motion, null in copy or section-plane mode, otherwise
		/// the intersection of the planes of the partially moved faces.
		/// </summary>
		AffineSubspace subspace_for_planar_faces;  // if move only faces: the plane of motion
		/// <summary>
		/// Written by OnNumbersRecognized from typed numbers. While it is positive, HandleDrag adds
		/// bit 1 to the flags it passes to FindClosest.
		/// </summary>
		double fixed_distance;               // if >0: this is the fixed distance to move
		double current_distance;
		bool keep_selected;
		/// <summary>
		/// Stays within NCOPIES_MIN..NCOPIES_MAX when changed by the wheel. Both 1 and -1 count as
		/// one copy, values above 1 give an array beyond the end point, and values below -1 divide
		/// the drag into that many steps.
		/// </summary>
		int ncopies;                         // how many copies: negative or zero means a "move" motion
		/// <summary>
		/// Kept from the previous frame so that a haptic pulse fires only when a corner that was
		/// not touching before starts touching.
		/// </summary>
		int prev_corner_bitmask;

		bool can_ever_copy;
		/// <summary>
		/// Toggled by the wheel while the tool is idle. HandleCancel sets it to whether the last
		/// drag ended as a copy, so the next grab starts in the same mode.
		/// </summary>
		bool default_will_be_copy;
		List<GameObject> groups_shadows;
		ToolBase.IgnoreSnaps ignore_snaps;
		/// <summary>
		/// Non-null only while exactly one group and no face or edge is being moved;
		/// RestrictSubspaceForGroup does nothing when it is null.
		/// </summary>
		GroupBorders group_borders;

		const int NCOPIES_MIN = -100;
		const int NCOPIES_MAX = 100;

		/// <summary>
		/// One entry per moved face or edge. can_shift moves every vertex rigidly. can_rotate pulls
		/// the vertices flagged in point_moves around rotation_axis. Without either flag, only the
		/// flagged vertices move. A null fedef marks an edge segment picked along an edge in copy
		/// mode, which exists only through copy_edge.
		/// </summary>
		struct MoveFaceOrEdge
		{
			internal FaceEdgeDefinition fedef;
			internal bool can_shift;
			internal bool can_rotate;
			internal Vector3d rotation_axis;
			/// <summary>
			/// Built from fdef.EnumVertices() in StartMovementForMove, then read by ShiftLoop over
			/// the outer loop followed by each hole. The two orders must therefore match.
			/// </summary>
			internal bool[] point_moves;
			internal SymEdge copy_edge;
		}

		/// <summary>
		/// Resets the default so that picking up this tool always starts as a move, whatever the
		/// wheel chose before.
		/// </summary>
		public override void SwitchToToolOnController(Controller ctrl)
		{
			//grab is always a move on start
			default_will_be_copy = false;
		}

		/// <summary>
		/// Runs every hover frame: it shows hints, flashes and the pointer icon, and returns true
		/// only when a press successfully started a movement.
		/// </summary>
		protected override bool HandleHover(Controller ctrl)
		{
			ProcessDefaultControllerWheelOnHover(ctrl);

			bool selected = selection.HasSelection();
			var closest = FindClosest(ctrl, 160);

			// hint text
			string grab;
			bool will_be_copy;
			// The remembered default applies only when the closest item can be copied at all;
			// otherwise the preview is always a move.
			if (CanEverCopy(closest, selected)) { grab = "move/copy "; will_be_copy = default_will_be_copy; }
			else { grab = "move "; will_be_copy = false; }
			CustomHintSticky(ctrl, closest, selected ? (grab + "selection") : closest.GetText(grab));

			AlignmentHapticFeedback(closest, ctrl, true);

			// flash the object so as to show what will start moving
			if (!selected || closest is T_SectionPlane.SelectSectionPlane)
			{
				// With nothing selected, or over a section plane, the flash shows exactly what
				// will move, in the add color when it would be copied.
				Color select_color = will_be_copy ? Selection.ADD_COLOR : Selection.SELECTED_COLOR;
				FlashFlat(ctrl, closest, select_color);
			}
			else if (selected && will_be_copy && overlay_selection_color == Selection.SELECTION_COLOR)
				// So that, near selected objects, we can see that we would actually
				// duplicate non-selected objects, not the selected ones.
				overlay_selection_color = Selection.ADD_COLOR;

			// overlay the rotated move pointer
			Quaternion rot = GetRotConstrained(ctrl, closest.GetSubspace());
			// The icon under the cursor shows whether the press would copy or move.
			var icon = will_be_copy ? copyIcon : GetComponent<GrayTool>().toolPrefab;
			OverlayPointer(closest.GetPoint(), rot, icon, 0.024f);

			closest.FlashSnatchIcon(true);

			// When StartMovement fails, for example because no unlocked geometry is found,
			// hovering simply continues.
			if (PressDown(ctrl) && StartMovement(ctrl, closest, selected, will_be_copy))
				return true;

			return false;
		}

		/// <summary>
		/// Decides whether copy mode may ever be entered. Section planes never qualify; any
		/// selection qualifies; a single unselected vertex does not; every other hovered item does.
		/// </summary>
		bool CanEverCopy(Selection.Select closest, bool selected)
		{
			if (closest is T_SectionPlane.SelectSectionPlane)
				return false;
			else if (selected)
				return true;
			else if (closest is Selection.SelectVertex)
				return false;
			return true;
		}

		//
		// Compute the new face/edge by shifting it along the delta.
		//
		struct ShiftInfo   // helper
		{
			internal int ii;     // index into point_moves
			internal Vector3d fixed_example, moving_example;
		}
		/// <summary>
		/// Returns a new loop with each vertex moved by delta when the face shifts rigidly or its
		/// flag in point_moves is set. info.ii carries the flag index across calls, so the holes
		/// continue after the outer loop. Example: a 4-vertex loop with flags {T,T,F,F} and delta
		/// (0,0,1) raises the first two vertices; moving_example becomes the second moved vertex,
		/// fixed_example the fourth vertex, and info.ii ends at 4. The two examples feed the
		/// rotated normal in GetShiftedFace.
		/// </summary>
		FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, MoveFaceOrEdge move_face, Vector3d delta,
									  ref ShiftInfo info)
		{
			var points = new Vector3d[loop.Length];
			int ii = info.ii;
			int pp = 0;
			for (int i = 0; i < loop.Length; i++)
			{
				var vert = loop[i];
				if (move_face.can_shift || move_face.point_moves[ii])
				{
					vert += delta;
					info.moving_example = vert;
				}
				else
					info.fixed_example = vert;
				points[pp++] = vert;
				ii++;
			}
			info.ii = ii;
			return new FaceDefinition.Loop(points);
		}

		/// <summary>
		/// Destroys the group shadow objects before restoring everything hidden. It must run before
		/// a new round of hiding, which happens each time the mode switches.
		/// </summary>
		void ShowAllGeometry()
		{
			// reset the visibility of the things hidden by TransferTemporarilyXYZ()
			if (groups_shadows != null)
			{
				foreach (GameObject shadow in groups_shadows)
					shadow.DestroyGameObjectImmediate();
				groups_shadows = null;
			}

			ToolBase.ShowAllGeometry();
		}

		/// <summary>
		/// Creates one shadow object for all moved groups. hide is true for moves, so the originals
		/// vanish, and false for copies, so the originals stay visible beside the preview.
		/// </summary>
		void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
		{
			if (move_subgroups.Count > 0)
			{
				var gobj = TransferTemporarilyAllContent(move_subgroups, groups_prefab,
														 100000, hide);
				if (gobj != null)
					groups_shadows = new List<GameObject> { gobj };
			}
		}

		/// <summary>
		/// Splits sel_list into the vertices of non-group items and the unlocked groups; locked
		/// groups are skipped. Every face near those vertices is then classified. If all its
		/// vertices match, it is a rigid shift. If the fixed and the moving vertices each span at
		/// most a line and give an axis, it is a rotation. Otherwise motion is confined to the
		/// face's plane through source_position, intersected with the earlier constraints. Edges
		/// record which endpoints move. Returns false when nothing qualifies or the plane
		/// intersection fails.
		/// </summary>
		bool StartMovementForMove()
		{
			// groups first
			var mgroups = new List<GroupGeometry>();
			var vertices = new List<Vector3d>();
			foreach (Selection.Select sel in sel_list)
				if (!sel.IsSubgroup(false))
					vertices.AddRange(sel.EnumVertices());
				else if (!sel.IsLocked())
					mgroups.Add(((Selection.SelectGroup)sel).topggeom);
			if (vertices.Count == 0 && mgroups.Count == 0)
				return false;

			// vertices and masks
			var subspace = WholeSpace.singleton;
			List<MoveFaceOrEdge> fedefs = new List<MoveFaceOrEdge>();
			if (vertices.Count > 0)
			{
				using (var ga = selection.geometry.WaitBVHAccess())
				{
					// Candidates come from the BVH near the vertices. Matching below uses squared
					// distances under EPSILON2, so vertices are compared by position, not by
					// identity.
					var fedef_set = ga.AllCurrentFacesAndEdgesNear(vertices);

					List<bool> kept_point_mask = new List<bool>();
					foreach (FaceEdgeDefinition fedef in fedef_set)
						if (fedef is FaceDefinition)
						{
							FaceDefinition fdef = (FaceDefinition)fedef;
							int nb = 0;
							kept_point_mask.Clear();
							foreach (Vector3d loopvert in fdef.EnumVertices())
							{
								bool p = false;
								foreach (Vector3d v in vertices)
									if (Vector3d.Distance2(loopvert, v) < EPSILON2)
									{
										p = true;
										nb++;
										break;
									}
								kept_point_mask.Add(p);
							}
							if (nb == 0)   // skip it, no vertex here
								continue;
							// Example: a quad whose four corners were all found gives nb == 4 ==
							// mask count, so the whole face translates and needs no point mask.
							if (nb == kept_point_mask.Count)   // all points will move: it's a rigid shift
								fedefs.Add(new MoveFaceOrEdge { fedef = fdef, can_shift = true });
							else
							{
								// check if it can be rotated
								List<Vector3d> nomove_points = new List<Vector3d>(), masked_points = new List<Vector3d>();
								int i = 0;
								foreach (Vector3d loopvert in fdef.EnumVertices())
								{
									if (kept_point_mask[i++])
										masked_points.Add(loopvert);
									else
										nomove_points.Add(loopvert);
								}
								AffineSubspace nomove_subspace = AffineSubspace.UnionOfPoints(nomove_points);
								AffineSubspace move_subspace = AffineSubspace.UnionOfPoints(masked_points);
								int notmove_dim = nomove_subspace.Dimension();
								int move_dim = move_subspace.Dimension();
								Vector3d? axis = null;

								// Dimension is 0 for a point and 1 for a line. If either set spans
								// a plane, no single axis exists; if both are single points, the
								// lower branch finds no line either. In both cases axis stays null
								// and the face is confined to its plane.
								if (notmove_dim > 1 || move_dim > 1)
								{
									/* keep axis == null...
									 *
									 * we can possibly also allow the case that one point is fixed and the other is
									 * single but maybe not in the simple nice way I tried at first.  The problem
									 * being that the point can also map to the same 3D space location in the end (e.g.
									 * if rotated 180 or if the group has been scaled negatively).
									 */
								}
								else
								{
									// both are single points or lines
									if (notmove_dim == 1 && move_dim == 1)
									{   // two lines: only if they are parallel
										Vector3d a = ((Line)nomove_subspace).axis, b = ((Line)move_subspace).axis;
										// Two lines that are not close to parallel give no common
										// hinge, so axis stays null and the face falls back to
										// plane confinement.
										if (Math.Abs(Vector3d.Dot(a, b)) > 0.99999)  // just "parallel enough"
											axis = a;
									}
									else if (notmove_dim == 1)
										axis = ((Line)nomove_subspace).axis;
									else if (move_dim == 1)
										axis = ((Line)move_subspace).axis;
								}
								if (axis != null)   // rotation (pulling vertices)
								{
									Vector3d rot_axis = axis.Value;   // not normalized
									// pick a side
									Vector3d side = Vector3d.Cross(masked_points[0] - nomove_points[0], rot_axis);
									if (Vector3d.Dot(side, fdef.plane.normal) < 0)
										rot_axis = -rot_axis;
									fedefs.Add(new MoveFaceOrEdge { fedef = fdef, can_rotate = true,
																	rotation_axis = rot_axis, point_moves = kept_point_mask.ToArray() });
								}
								else   // moved some vertices: restrict the motion to the plane of the face
								{
									// Each partially moved face adds its plane through the start
									// point. Two faces with different normals leave a line, three
									// leave a point. If TryIntersect fails, the whole start is
									// abandoned.
									Plane plane = Plane.FromPointAndNormal(source_position, fdef.plane.normal);
									if (!AffineSubspace.TryIntersect(ref subspace, plane))
										return false;
									fedefs.Add(new MoveFaceOrEdge { fedef = fdef, point_moves = kept_point_mask.ToArray() });
								}
							}
						}
						else if (fedef is EdgeDefinition)
						{
							var edef = (EdgeDefinition)fedef;
							bool v1_p = false, v2_p = false;
							foreach (Vector3d v in vertices)
							{
								v1_p |= Vector3d.Distance2(edef.v1, v) < EPSILON2;
								v2_p |= Vector3d.Distance2(edef.v2, v) < EPSILON2;
							}
							// Only edges touching a selected vertex are kept. copy_edge stores the
							// original endpoints, which HandleDrag offsets per flagged endpoint.
							if (v1_p | v2_p)
								fedefs.Add(new MoveFaceOrEdge { fedef = edef, point_moves = new[] { v1_p, v2_p },
																copy_edge = edef.AsEdge() });
						}
				}
			}

			// don't cache anything for section planes
			drag_section_plane = null;

			move_subgroups = mgroups;
			move_faces_or_edges = fedefs;
			subspace_for_planar_faces = subspace;
			SetupBBCache();

			// Needed because this method also runs when switching from copy back to move, after
			// StartMovementForCopy installed copy shadows.
			ShowAllGeometry();  // undo any previous temporary hiding
			var temporarily_hidden = new HashSet<FaceEdgeDefinition>();
			// for each individual point, hide them so as to draw the point at the end of the move
			foreach (var fedef in fedefs)
			{
				temporarily_hidden.Add(fedef.fedef);
				HideTemporarilyIgnoreVertices(fedef.fedef, fedef.point_moves);
			}
			HideTemporarily(temporarily_hidden);
			// hide the selected groups, and replace them with "move" ones
			TransferTemporarilyGroups(groupsMoveMeshPrefab, true);

			// False when vertices were found but no face, edge or group was kept around them.
			return IsNonEmpty();
		}

		/// <summary>
		/// Nulls the lists, which is safe because HandleDrag and MoveAccept check
		/// drag_section_plane first, StartMovement skips group borders when move_subgroups is null,
		/// and ChangeNCopies returns early since a section plane can never be copied.
		/// </summary>
		void StartMovementForSectionPlane(Selection.Select closest)
		{
			drag_section_plane = (T_SectionPlane.SelectSectionPlane)closest;
			move_subgroups = null;
			move_faces_or_edges = null;
			subspace_for_planar_faces = null;
		}

		/// <summary>
		/// Collects what a copy duplicates: whole faces, shifted rigidly; edge segments picked
		/// along an edge, as free edges with a null fedef; and unlocked groups. Other kinds of
		/// selection, such as vertices, are ignored, and no plane restriction applies.
		/// </summary>
		bool StartMovementForCopy()
		{
			var mgroups = new List<GroupGeometry>();
			var mofaedges = new List<MoveFaceOrEdge>();
			subspace_for_planar_faces = null;

			foreach (Selection.Select sel in sel_list)
			{
				if (sel is Selection.SelectOnFace)
				{
					var pq = (Selection.SelectOnFace)sel;
					mofaedges.Add(new MoveFaceOrEdge { fedef = pq.face, can_shift = true });
				}
				else if (sel is Selection.SelectAlongEdge)
				{
					var pq = (Selection.SelectAlongEdge)sel;
					var edge = new SymEdge(pq.p1, pq.p2);
					mofaedges.Add(new MoveFaceOrEdge { fedef = null, point_moves = new[] { true, true }, copy_edge = edge });
				}
				else if (sel.IsSubgroup(false) && !sel.IsLocked())
					mgroups.Add(((Selection.SelectGroup)sel).topggeom);
			}

			move_subgroups = mgroups;
			move_faces_or_edges = mofaedges;
			SetupBBCache();

			ShowAllGeometry();  // undo any previous temporary hiding
			// hide the selected groups, and replace them with "copy" ones
			TransferTemporarilyGroups(groupsCopyMeshPrefab, false);

			return IsNonEmpty();
		}

		/// <summary>
		/// Bounds are computed once per start, under read access, in each group's own definition
		/// space; HandleDrag places them with the group's rotated matrix and the current offset.
		/// </summary>
		void SetupBBCache()
		{
			if (move_subgroups.Count == 0)
			{
				bb_cache = null;
				return;
			}
			using (var ga = selection.geometry.WaitReadAccess())
			{
				bb_cache = new Bounds[move_subgroups.Count];
				int i = 0;
				foreach (GroupGeometry ggeom in move_subgroups)
					bb_cache[i++] = ga.ComputeBounds(ggeom.gdef.cdef);
			}
		}

		bool IsNonEmpty()
		{
			return (move_faces_or_edges.Count > 0 || move_subgroups.Count > 0);
		}

		public bool StartMovementOfSingleVertex(Controller ctrl, Selection.SelectVertex closest)
		{
			// This method starts a "move" directly on one vertex, assuming nothing is selected yet.
			// (If the vertex was selected, it would start moving all selected objects, and if something
			// else was selected, it would extend the selection.)
			selection.ClearSelection();
			return StartMovement(ctrl, closest, false);
		}

		/// <summary>
		/// source_position and ignore_snaps must be set before StartMovementForMove, which builds
		/// face planes through source_position. If the geometry setup fails, the method returns
		/// false before any drag state is reset. A requested copy start runs through
		/// ChangeNCopies(1), which replaces the move lists with copy lists.
		/// </summary>
		bool StartMovement(Controller ctrl, Selection.Select closest, bool selected, bool default_is_copy = false)
		{
			source_position = closest.GetPoint();
			ignore_snaps = IgnoreSnaps.AtPoint(source_position);

			sel_list = selection.SelectionOrSingle(closest);
			if (closest is T_SectionPlane.SelectSectionPlane)
				StartMovementForSectionPlane(closest);
			else if (!StartMovementForMove())
				return false;

			initial_input_point = new InputPoint(selection);
			initial_input_point.SetPosition(source_position);
			delta = Vector3d.zero;
			fixed_distance = 0;
			current_distance = 0;
			keep_selected = selected;
			ncopies = 0;
			prev_corner_bitmask = 0;
			// Border snapping is enabled only for the simple case of one whole group and nothing
			// else.
			if (move_subgroups != null && move_subgroups.Count == 1 && move_faces_or_edges != null && move_faces_or_edges.Count == 0)
				group_borders = new GroupBorders();
			else
				group_borders = null;

			// hint text
			can_ever_copy = CanEverCopy(closest, selected);
			UpdateTextOnControllers();
			StartListening(OnNumbersRecognized);

			// start already copying if the action was "copy"
			if (default_is_copy)
				// simulate a wheel scroll
				ChangeNCopies(1);
			return true;
		}

		/// <summary>
		/// Also runs after every accept through HandleAccept's finally block. It restores hidden
		/// geometry and shadows, and a section plane gets its own cancel instead of updating the
		/// default mode.
		/// </summary>
		protected override void HandleCancel()
		{
			group_borders = null;
			bb_cache = null;
			ShowAllGeometry();
			RemoveTextOnControllers();
			if (drag_section_plane != null)
				drag_section_plane.MoveHandleCancel();
			else
				default_will_be_copy = (ncopies != 0);
		}

		/// <summary>
		/// Example texts: ncopies 3 shows "3 copies", -4 shows "4 steps", and both 1 and -1 show "1
		/// copy". When copying is impossible, all text is removed.
		/// </summary>
		void UpdateTextOnControllers(bool cannot_copy=false)
		{
			if (!can_ever_copy)
			{
				RemoveTextOnControllers();
				return;
			}
			string msg;
			if (cannot_copy)
				msg = "can't\ncopy";
			else if (ncopies == 0)
				msg = "move";
			else if (ncopies == 1 || ncopies == -1)
				msg = "<size=180>1</size>\ncopy";
			else if (ncopies > 1)
				msg = string.Format("<size=180>{0}</size>\n<size=90>copies</size>", ncopies);
			else  // < -1
				msg = string.Format("<size=180>{0}</size>\n<size=90>steps</size>", -ncopies);
			SetTextOnControllersWithWheel(msg);
		}

		/// <summary>
		/// While dragging, each notch changes ncopies by one, clamped to -100..100. Scrolling down
		/// from 1 passes through 0, which is a move, then -1, which is again one copy, and then
		/// into steps. When idle, a notch just toggles the default mode.
		/// </summary>
		protected override void MoveScrollWheel(bool up)
		{
			if (CurrentlyUsingThisTool)
			{
				int n = ncopies;
				if (up && ncopies < NCOPIES_MAX)
					n += 1;
				if (!up && ncopies > NCOPIES_MIN)
					n -= 1;
				ChangeNCopies(n);
			}
			else
			{
				default_will_be_copy = !default_will_be_copy;
			}
		}

		/// <summary>
		/// Rebuilds the cached data only when crossing zero. From 0 to non-zero it builds copy
		/// lists; if nothing is copyable, ncopies returns to 0 with "can't copy", and because
		/// old_ncopies now holds the attempted value, the next test rebuilds the move lists. From
		/// non-zero to 0 it rebuilds the move lists and cancels the drag when nothing can move.
		/// </summary>
		void ChangeNCopies(int new_ncopies)
		{
			if (!can_ever_copy)
				return;

			int old_ncopies = ncopies;
			ncopies = new_ncopies;
			UpdateTextOnControllers();
			if (old_ncopies == 0 && ncopies != 0 && !StartMovementForCopy())
			{
				old_ncopies = ncopies;
				ncopies = 0;
				UpdateTextOnControllers(cannot_copy: true);
			}
			if (old_ncopies != 0 && ncopies == 0 && !StartMovementForMove())
				Cancel();
		}

		void OnNumbersRecognized(char operation, double value1)
		{
			// Combines current_distance with the typed value according to the operation and stores
			// the outcome in fixed_distance, which the next HandleDrag frame uses.
			RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
		}

		/// <summary>
		/// Example: with ncopies 3, the text for distance d is followed by "×3 =" and the text for
		/// 3·d; with ncopies -4 it is followed by "/4 =" and the text for d/4.
		/// </summary>
		string Distance2TextMulDiv(double distance)
		{
			string msg = Distance2Text(distance, true, false);
			if (ncopies > 1)
				msg = string.Format("{0} (×{1} = {2})", msg, ncopies,
									Distance2Text(distance * ncopies, true, false));
			else if (ncopies < -1)
				msg = string.Format("{0} (/{1} = {2})", msg, -ncopies,
									Distance2Text(distance / -ncopies, true, false));
			return msg;
		}

		protected override string GetStatToolName()
		{
			if (drag_section_plane != null)
				return "T_MoveSectionPlane";
			else
				return "T_Move";
		}

		/// <summary>
		/// Runs every drag frame: it snaps the cursor, constrains it, computes delta and redraws
		/// the preview for each copy.
		/// </summary>
		protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
		{
			// don't overlay the selected color while dragging
			overlay_selection_color = Color.clear;

			int ignore = 80;
			if (fixed_distance > 0)
				ignore |= 1;
			var closest = FindClosest(follow_ctrl, ignore);
			AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

			var subspace = subspace_for_planar_faces;
			// A snap that lies farther than the vertex snap distance from the allowed plane wins
			// over the plane, so the face restriction is dropped for this frame.
			if (subspace != null && subspace.AbsoluteDistanceToPoint(closest.GetPoint()) > selection.DistanceVertexMin())
			{
				// if we snap elsewhere, we must not restrict the motion to subspace
				subspace = null;
			}
			int corner_bitmask;
			var restrained_subspace = RestrictSubspaceForGroup(subspace, closest.GetPoint(), out corner_bitmask);
			AdjustOpt opt = new AdjustOpt
			{
				force_ip_overlay = true,
				fixed_distance_origin = source_position,
				fixed_distance = fixed_distance,
				follow_ctrl = follow_ctrl,
				ignore_snaps = ignore_snaps,
			};
			// may retry below with a less restrained subspace or a given-up selection
			while (true)
			{
				try
				{
					AutoAdjust(ref closest, opt, initial_input_point, restrained_subspace);
					break;
				}
				catch (EmptyIntersection)
				{
					// Falls back step by step: first drops the group-border restriction back to
					// the face subspace, then replaces the snapped item with a free position at
					// the controller, and finally removes all restriction. Corner bits are cleared
					// because the border constraint no longer holds.
					if (!ReferenceEquals(restrained_subspace, subspace) && restrained_subspace != null)
						restrained_subspace = subspace;
					else if (!(closest is Selection.SelectVoid))
						closest = closest.GiveUpSelection(GetPos(follow_ctrl));
					else
						restrained_subspace = null;
					corner_bitmask = 0;
				}
			}

			// Example: prev 0b0001 and now 0b0011 sets a new bit and pulses; now 0b0001 again does
			// not.
			if ((corner_bitmask & ~prev_corner_bitmask) != 0)
				SendHapticPulse(follow_ctrl, false);
			prev_corner_bitmask = corner_bitmask;

			string to;
			if (ncopies == 0)
				to = "move";
			else if (ncopies == 1 || ncopies == -1)
				to = "copy";
			else if (ncopies > 1)
				to = "array";
			else
				to = "steps";

			CustomHintAndInputPoint(follow_ctrl, closest, to + closest.GetText(" to "), initial_input_point);
			// True when the cursor has left the plane of motion, so the preview shows an outline
			// with lines from the pointer instead of a filled face.
			bool show_pointer_from_source = (subspace_for_planar_faces != null &&
									subspace_for_planar_faces.AbsoluteDistanceToPoint(closest.GetPoint()) > EPSILON);
			delta = closest.GetPoint() - source_position;
			Vector3d center = source_position;
			Vector3d moved = center + delta;

			// overlay the distance text
			current_distance = OverlayDistanceKeypad(other_ctrl, center, moved, fixed_distance != 0,
													 OnNumbersRecognized, Distance2TextMulDiv);

			// overlay the move
			Material mat = (ncopies == 0) ? moveMat : copyMat;
			// Steps mode spreads the copies between start and cursor. Example: a drag of 10 with
			// ncopies -5 gives a delta of 2, with copies at 2, 4, 6, 8 and 10.
			if (ncopies < -1)
				delta /= -ncopies;
			Vector3d copy_delta = delta;
			int installed_copy = 1;
			// A move has a count of 0, but the loop still runs once with copy_delta = delta to
			// draw the single destination.
			int delta_ncopies = ncopies >= 0 ? ncopies : -ncopies;

			var lines = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, blackMat);
			var olay_edges = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, mat);
			var olay_cyls = OverlayInstanced<O_InstancedCylinders>(selection.instancedCylindersPrefab, mat);
			var olay_faces = OverlayInstanced<O_InstancedFaces>(selection.instancedFacesPrefab, mat);

			while (true)
			{
				// A section plane moves by its own handle and needs no copy loop.
				if (drag_section_plane != null)
				{
					drag_section_plane.MoveHandleDrag(delta);
					break;
				}
				//
				// overlay the new faces and edges
				foreach (var mface in move_faces_or_edges)
				{
					if (mface.fedef is FaceDefinition)
					{
						FaceDefinition.Loop loop;
						FaceDefinition newflc = GetShiftedFace(mface, copy_delta, out loop);
						if (newflc == null)
							continue;
						// away from the plane of motion: draw the outline of the new surface,
						// with lines from the pointer to its vertices
						if (show_pointer_from_source)
						{
							OverlayGeneralPolygonBorder(olay_cyls, newflc);
							for (int k = 0; k < loop.Length; k++)
								OverlayEdge(olay_edges, closest.GetPoint(), loop[k]);
						}
						// draw the new surface
						else
							OverlayGeneralPolygon(olay_faces, lines, newflc);
					}
					else
					{
						Vector3d v1 = mface.copy_edge.v1, v2 = mface.copy_edge.v2;
						if (mface.point_moves[0])
							v1 = v1 + copy_delta;
						if (mface.point_moves[1])
							v2 = v2 + copy_delta;
						// only overlay the new edge
						OverlayEdge(olay_cyls, v1, v2);
					}
				}

				// groups: overlay the move from the inital position by retrieving the surounding
				// lines of the bounding box
				if (move_subgroups.Count > 0)
				{
					for (int ggi = 0; ggi < bb_cache.Length; ggi++)
					{
						GroupGeometry ggeom = move_subgroups[ggi];
						Bounds bounds = bb_cache[ggi];
						Matrix4x4d mat2 = ggeom.GetRotatedGDefMatrix();
						NotAlignedBounds nabounds = new NotAlignedBounds(bounds, mat2);
						nabounds.center += (Vector3)copy_delta;
						OverlayBoxEdges(olay_cyls, nabounds);

						// corners of the bounding box (corner crosses)
						if (corner_bitmask != 0 && installed_copy == (ncopies >= 0 ? 1 : -ncopies))
						{
							int mask = 1;
							// Loop variable dx pairs with nabounds.dz and dz with nabounds.dx, so
							// the bit index equals 4·(z side) + 2·(y side) + (x side), matching
							// corner_num from the background thread. Example: dx=1, dy=-1, dz=1
							// reaches bit 5, which is +z, −y, +x.
							for (int dx = -1; dx <= 1; dx += 2)
							{
								for (int dy = -1; dy <= 1; dy += 2)
								{
									for (int dz = -1; dz <= 1; dz += 2)
									{
										if ((corner_bitmask & mask) != 0)
										{
											Vector3d point = (Vector3d)(nabounds.center +
												nabounds.dx * dz + nabounds.dy * dy + nabounds.dz * dx);
											OverlayPointer(point, Quaternion.identity,
														   selection.smallSpherePrefab, mat);
										}
										mask <<= 1;
									}
								}
							}
						}

					}

					if (groups_shadows != null)
					{
						// groups_shadow is in local coordinates: move them all with one transformation
						int ii = installed_copy - 1;
						// A shadow is cloned the first time a copy index has none yet, but only if
						// the first shadow has a mesh. The shadows are placed by local position,
						// so each offset is just copy_delta.
						if (ii == groups_shadows.Count && groups_shadows[0].GetComponent<MeshFilter>().sharedMesh != null)
							groups_shadows.Add(Instantiate(groups_shadows[0], groups_shadows[0].transform.parent));
						if (ii < groups_shadows.Count)
							groups_shadows[ii].transform.SetLocalPositionAndRotation((Vector3)copy_delta,
																					 Quaternion.identity);
					}
				}

				if (installed_copy < delta_ncopies)
				{
					installed_copy += 1;
					copy_delta = delta * installed_copy;
				}
				else
					break;
			}

			// Removes shadows left over after the number of copies shrinks.
			if (groups_shadows != null)
				while (groups_shadows.Count > installed_copy)
					groups_shadows.Pop().DestroyGameObjectImmediate();

			closest.FlashSnatchIcon(true);
		}

		FaceDefinition GetShiftedFace(MoveFaceOrEdge move_face, Vector3d cdelta)
		{
			FaceDefinition.Loop loop;
			return GetShiftedFace(move_face, cdelta, out loop);
		}

		/// <summary>
		/// Shifts the outer loop and then the holes with one shared flag index. Rigid and partial
		/// moves keep the old normal; a rotation takes (moving − fixed) × axis and returns null
		/// when it degenerates, which callers skip. The plane passes through the first shifted
		/// vertex. Callers in this class use the result only for overlays.
		/// </summary>
		FaceDefinition GetShiftedFace(MoveFaceOrEdge move_face, Vector3d cdelta, out FaceDefinition.Loop loop)
		{
			FaceDefinition fdef = (FaceDefinition)move_face.fedef;

			ShiftInfo shiftinfo = new ShiftInfo { ii = 0 };
			loop = ShiftLoop(fdef.loop, move_face, cdelta, ref shiftinfo);
			FaceDefinition.Loop[] holes = null;
			if (fdef.holes != null)
			{
				holes = new FaceDefinition.Loop[fdef.holes.Length];
				for (int i = 0; i < fdef.holes.Length; i++)
					holes[i] = ShiftLoop(fdef.holes[i], move_face, cdelta, ref shiftinfo);
			}

			// find the new planar normal
			Vector3d normal = fdef.plane.normal;
			if (move_face.can_rotate)
			{
				normal = Vector3d.Cross(shiftinfo.moving_example - shiftinfo.fixed_example,
										move_face.rotation_axis);
				if (normal.sqrMagnitude < EPSILON2)
					return null;   // bad result
				normal = normal.normalized;
			}
			var plane = Plane.FromPointAndNormal(loop[0], normal);

			var sourcem = model.materials.GetDefaultMaterial();
			return new FaceDefinition(0, loop, holes, plane, sourcem, sourcem);
		}


		struct SubspaceDist
		{
			internal double dist;
			internal AffineSubspace subspace;
			/// <summary>
			/// Index of the bounding-box corner that produced this border, used as a bit position
			/// in corner_bitmask.
			/// </summary>
			internal int corner_num;   // 0..7 for a bitmask
		}

		/// <summary>
		/// Shared between the main thread and the background thread. The list is replaced as a
		/// whole under lock and is not changed after it is published.
		/// </summary>
		class GroupBorders
		{  // the thread computes a result in 'subspace_dist'
			internal List<SubspaceDist> subspace_dist = new List<SubspaceDist>();
		}

		// run in a background thread
		void RestrictSubspaceForGroup_thread(GroupBorders borders,
											 Geometry geometry, GroupGeometry move_subgroup,
											 UnityEngine.Vector3 cdelta, Vector3d closest_point)
		{
			if (!geometry.TryBVHAccess(out var ba))
				return;
			List<SubspaceDist> subspace_dist;
			using (ba)
			{
				Bounds bounds = ba.read_access.ComputeBounds(move_subgroup.gdef.cdef);
				NotAlignedBounds nabounds = new NotAlignedBounds(bounds, move_subgroup.GetRotatedGDefMatrix());
				nabounds.center += cdelta;
				subspace_dist = new List<SubspaceDist>();

				for (int sz = -1; sz <= 1; sz += 2)
				{
					UnityEngine.Vector3 vz = nabounds.center + sz * nabounds.dz;
					for (int sy = -1; sy <= 1; sy += 2)
					{
						UnityEngine.Vector3 vy = vz + sy * nabounds.dy;
						for (int sx = -1; sx <= 1; sx += 2)
						{
							UnityEngine.Vector3 vx = vy + sx * nabounds.dx;
							AbstractGeometry geom = ClosestFinder.SearchClosestGeometry(ba, vx);
							if (geom == null)
								continue;

							// Example: sz=1, sy=-1, sx=1 gives 4+0+1 = 5.
							int corner_num = (sz == 1 ? 4 : 0) + (sy == 1 ? 2 : 0) + (sx == 1 ? 1 : 0);
							Vector3d closest_local = (Vector3d)vx;
							Vector3d move = closest_point - closest_local;
							Matrix4x4d mat = Matrix4x4d.GetTranslationMatrix(move);

							// add this face or edge
							AffineSubspace subspace = geom.GetSubspace().Transform(mat);
							subspace_dist.Add(new SubspaceDist { dist=UnityEngine.Mathf.Sqrt(geom.SqrDistanceToPoint(vx)),
																 subspace=subspace, corner_num=corner_num });

							// add this vertex
							Vector3d opoint;
							double odist = geom.ClosestVertex(closest_local, out opoint);
							if (odist < selection.DistanceVertexMin())
							{
								Vector3d lpoint = geom.group_geom.matrix.MultiplyPoint(opoint);
								subspace_dist.Add(new SubspaceDist { dist=odist, subspace = new SinglePoint(lpoint).Transform(mat),
																	 corner_num=corner_num });
							}

							// and the closest edge
							if (subspace.Dimension() > 1)
							{
								SymEdge result;
								double edist = geom.ClosestEdge(closest_local, out result);
								if (edist < selection.DistanceEdgeMin())
								{
									Vector3d e1 = result.v1, e2 = result.v2;
									if (e1 != e2)
										subspace_dist.Add(new SubspaceDist { dist=edist, subspace = new Line(e1, (e2 - e1).normalized).Transform(mat),
																			 corner_num=corner_num });
								}
							}
						}
					}
				}
			}

			// Sorted by distance so that RestrictSubspaceForGroup tries the nearest borders first.
			subspace_dist.Sort((s1, s2) => s1.dist.CompareTo(s2.dist));
			lock (borders)
				borders.subspace_dist = subspace_dist;
		}

		BkgndThread.Dispatcher dispatcher_group_borders = new BkgndThread.Dispatcher();

		// Restricts the given 'subspace' for moving.  We try to intersect the given 'subspace' with
		// 'borders of the selected group(s)'.  We just take the first intersecting border, to cope
		// with the offsetness of the selected object from the closest vertex.  Moreover it has been
		// designed to be reasonably efficient, by precomputing the borders in a background thread.
		AffineSubspace RestrictSubspaceForGroup(AffineSubspace restrict_subspace,
												Vector3d closest_point, out int corner_bitmask)
		{
			// The caller reads the result of an earlier background run, so the borders lag the
			// cursor slightly. Starting from the whole space, each border is intersected in turn
			// and kept only if the result stays within a third of the vertex snap distance from
			// the cursor. Example: a plane from corner 0 followed by a crossing line from corner 3
			// gives bitmask 9.
			var borders = group_borders;
			if (borders == null)
			{
				corner_bitmask = 0;
				return restrict_subspace;
			}

			var move_subgroup = move_subgroups[0];
			var geometry = selection.geometry;
			var cdelta = (UnityEngine.Vector3)(closest_point - source_position);

			dispatcher_group_borders.Schedule(() => RestrictSubspaceForGroup_thread(
				borders, geometry, move_subgroup, cdelta, closest_point));

			List<SubspaceDist> sudi;
			lock (borders)
				sudi = borders.subspace_dist;

			double max_px_dist = selection.DistanceVertexMin() / 3;
			var subspace = WholeSpace.singleton;
			corner_bitmask = 0;

			foreach (var sud in sudi)
			{
				var u = subspace;
				if (AffineSubspace.TryIntersect(ref u, sud.subspace) &&
					u.AbsoluteDistanceToPoint(closest_point) < max_px_dist)
				{
					subspace = u;
					corner_bitmask |= 1 << sud.corner_num;
				}
			}

			return subspace;
		}

		/// <summary>
		/// Serializable commands that MoveAccept puts in order: what to pick, then KMove, then the
		/// apply step.
		/// </summary>
		[Serializable]
		public class KPickFace : KBase
		{
			public int id;
			public string cmd = "edit_pick_face";
		}

		[Serializable]
		public class KPickGroup : KBase
		{
			public int id;
			public string cmd = "edit_pick_group";
		}

		[Serializable]
		public class KPickVertices : KBase
		{
			public int id;
			/// <summary>
			/// Concatenation of tr.Point3a for each moving vertex, in EnumVertices order.
			/// </summary>
			public double[] v_list;
			public string cmd = "edit_pick_vertices";
		}

		[Serializable]
		public class KPickNewEdge : KBase
		{
			public double[] v1;
			public double[] v2;
			public string cmd = "edit_pick_new_edge";
		}

		[Serializable]
		public class KMove : KBase
		{
			/// <summary>
			/// Always a non-negative count; steps mode sends -ncopies with the already-divided
			/// delta.
			/// </summary>
			public int copy;
			public double[] delta;
			public string cmd = "edit_move";
		}

		/// <summary>
		/// The finally block makes sure cleanup and mode memory run even if building the commands
		/// throws.
		/// </summary>
		protected override void HandleAccept()
		{
			try
			{
				MoveAccept();
			}
			finally
			{
				HandleCancel();
			}
		}

		void MoveAccept()
		{
			RemoveTextOnControllers();
			if (drag_section_plane != null)
			{
				drag_section_plane.MoveHandleAccept();
				return;
			}

			// A drag that ends near its start commits nothing, though HandleAccept still cancels.
			if (delta.sqrMagnitude < EPSILON2)
				return;      // no move done

			var tr = ExecuteOp.GetNativeGroupTransform();
			List<KBase> retopo = new List<KBase>();

			foreach (MoveFaceOrEdge mod in move_faces_or_edges)
			{
				// Free edges from copy mode exist only as endpoints, so they are picked as new
				// edges by coordinates.
				if (mod.fedef == null)   // for edges only
				{
					retopo.Add(new KPickNewEdge
					{
						v1 = tr.Point3a(mod.copy_edge.v1),
						v2 = tr.Point3a(mod.copy_edge.v2),
					});
					continue;
				}

				int id = mod.fedef.entity_id;
				if (mod.can_shift)
				{
					if (mod.fedef is FaceDefinition)
						retopo.Add(new KPickFace { id = id });
					else
						Debug.LogWarning("T_Move can_shift: not a FaceDefinition!");
				}
				else
				{
					// Rotations and partial moves send only the flagged vertices, in the same
					// order as point_moves.
					List<double> v_list = new List<double>();
					int idx = 0;
					foreach (Vector3d v in mod.fedef.EnumVertices())
					{
						if (mod.point_moves[idx++])
							v_list.AddRange(tr.Point3a(v));
					}
					retopo.Add(new KPickVertices { id = id, v_list = v_list.ToArray() });
				}
			}

			foreach (GroupGeometry ggeom in move_subgroups)
				retopo.Add(new KPickGroup { id = ggeom.gdef.group_id });

			int total_copies = ncopies >= 0 ? ncopies : -ncopies;
			BlinkingWhileWaitingOverlays(total_copies);

			double[] c_delta = tr.Vector3a(delta);
			retopo.Add(new KMove { delta = c_delta, copy = total_copies });

			int num_op;
			// Index 0 is move, 1 is copy, 2 is array and 3 is steps; adding 4 selects the
			// "selected" variants built in InitializeTool. Example: ncopies -3 with keep_selected
			// uses apply_move[7].KeepSelected.
			if (ncopies == 0)
				num_op = 0;
			else if (ncopies == 1 || ncopies == -1)
				num_op = 1;
			else if (ncopies > 1)
				num_op = 2;
			else
				num_op = 3;
			retopo.Add(keep_selected ? apply_move[num_op + 4].KeepSelected : apply_move[num_op]);

			ExecuteOp.ExecuteOperations(tr, retopo, ExecuteOp.BlinkSelected.Ignore);
		}

		/////////////////////////////////////////////////////////////////

		KApplyGeometry[] apply_move;

		/// <summary>
		/// Prebuilds the eight apply steps used by MoveAccept: four plain modes, then the same four
		/// with "selected". A move uses the tool icon, every copy mode the copy icon.
		/// </summary>
		protected override void InitializeTool()
		{
			var pointer_prefab = GetToolPrefab();
			var pointer2_prefab = copyIcon.gameObject;
			apply_move = new KApplyGeometry[8];
			apply_move[0] = KApplyGeometry.Prebuild("Move", pointer_prefab);
			apply_move[1] = KApplyGeometry.Prebuild("Copy", pointer2_prefab);
			apply_move[2] = KApplyGeometry.Prebuild("Array", pointer2_prefab);
			apply_move[3] = KApplyGeometry.Prebuild("Copy Steps", pointer2_prefab);
			apply_move[4] = KApplyGeometry.Prebuild("Move selected", pointer_prefab);
			apply_move[5] = KApplyGeometry.Prebuild("Copy selected", pointer2_prefab);
			apply_move[6] = KApplyGeometry.Prebuild("Array selected", pointer2_prefab);
			apply_move[7] = KApplyGeometry.Prebuild("Copy Steps selected", pointer2_prefab);
		}

		/// <summary>
		/// Draws outlines while the operation runs. For a move it first overlays the original
		/// faces, edges and group boxes with the removal flag, then forces one pass of the loop to
		/// draw the destination. Each copy k is drawn at delta·k, and since delta is already per
		/// step, steps need no division here.
		/// </summary>
		void BlinkingWhileWaitingOverlays(int total_copies)
		{
			if (total_copies == 0)
			{
				foreach (var mface in move_faces_or_edges)
				{
					if (mface.fedef is FaceDefinition)
					{
						FaceDefinition fdef = (FaceDefinition)mface.fedef;

						OverlayGeneralPolygonBorder(fdef, moveMat, 0, true);
					}
					else
					{
						Vector3d v1 = mface.copy_edge.v1, v2 = mface.copy_edge.v2;
						OverlayEdge(v1, v2, moveMat, 0, false, true);
					}
				}
				BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, true);
				total_copies = 1;   // do the loop anyway, for the pointers
			}

			var olay_edges = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, moveMat);
			for (int installed_copy = 1; installed_copy <= total_copies; installed_copy++)
			{
				Vector3d copy_delta = delta * installed_copy;

				foreach (MoveFaceOrEdge mface in move_faces_or_edges)
				{
					if (mface.fedef is FaceDefinition)
					{
						FaceDefinition newflc = GetShiftedFace(mface, copy_delta);
						if (newflc == null)
							continue;

						OverlayGeneralPolygonBorder(olay_edges, newflc);
					}
					else
					{
						Vector3d v1 = mface.copy_edge.v1, v2 = mface.copy_edge.v2;
						if (mface.point_moves[0])
							v1 = v1 + copy_delta;
						if (mface.point_moves[1])
							v2 = v2 + copy_delta;
						olay_edges.Add(v1, v2);
					}
				}

				Matrix4x4 fcdelta = Matrix4x4.Translate((Vector3)copy_delta);
				BlinkingWhileWaitingOverlayGroups(move_subgroups, groups_shadows, installed_copy, fcdelta);
			}
		}

		public static void BlinkingWhileWaitingOverlaySimpleGroups(List<GroupGeometry> move_subgroups,
																   bool for_removal)
		{
			BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, Matrix4x4.identity, for_removal);
		}
		/// <summary>
		/// Draws each group's box edges, transformed by fcdelta times the group's rotated matrix.
		/// </summary>
		public static void BlinkingWhileWaitingOverlaySimpleGroups(
							List<GroupGeometry> move_subgroups, Matrix4x4 fcdelta, bool for_removal)
		{
			if (move_subgroups.Count > 0)
				using (var ga = selection.geometry.WaitReadAccess())
					foreach (GroupGeometry ggeom in move_subgroups)
					{
						Bounds bounds = ga.ComputeBounds(ggeom.gdef.cdef);
						NotAlignedBounds nabounds = new NotAlignedBounds(bounds,
										fcdelta * (Matrix4x4)ggeom.GetRotatedGDefMatrix());
						OverlayBoxEdges(nabounds, null, 0, false, for_removal);
					}
		}

		// this is typically called at afterrender to wait a bit more by overlaying more objects
		public static void BlinkingWhileWaitingOverlayGroups(List<GroupGeometry> move_subgroups,
															 List<GameObject> groups_shadows, int n,
															 Matrix4x4 fcdelta)
		{
			bool generic_result = false;
			if (groups_shadows != null && n <= groups_shadows.Count)
			{
				var gro = groups_shadows[n - 1];
				foreach (var mf in gro.GetComponentsInChildren<MeshFilter>())
				{
					Mesh mesh = mf.sharedMesh;
					if (mesh == null)
						continue;
					Mesh olay_mesh = OverlayMesh(null, null, false);
					Vector3[] vertices = mesh.vertices;
					for (int i = 0; i < vertices.Length; i++)
						vertices[i] = fcdelta.MultiplyPoint(vertices[i]);
					MeshMaker.SetVerticesAndIndexFormat(olay_mesh, vertices);
					Vector3[] normals = mesh.normals;
					CheckFinite.Check(normals);
					olay_mesh.normals = normals;
					olay_mesh.subMeshCount = mesh.subMeshCount;
					for (int i = 0; i < mesh.subMeshCount; i++)
					{
						int[] indices = mesh.GetIndices(i);
						olay_mesh.SetIndices(indices, mesh.GetTopology(i), i, calculateBounds: false);
					}
					olay_mesh.RecalculateBounds();
					generic_result = true;
				}
			}
			if (!generic_result)
				BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, fcdelta, false);
		}

		/////////////////////////////////////////////////////////////////


		public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
		{
			bool usingtool = CurrentlyUsingThisTool;

			var commands = new List<PopupMenuItem>();
			if (usingtool && can_ever_copy)
			{
				int[][] digits =
				{
						new int[] {  1,  2,  3,  4,  5,  6,  7,  8 },
						new int[] {  9, 10, 12, 15, 16, 18, 20, 24 },
						new int[] { 25, 30, 32, 36, 40, 45, 48, 50 },
				};
				// The chosen count keeps the current sign, so picking 5 while in steps mode gives
				// -5, which stays in steps.
				AddDigitsMenu(commands, "number of copies", digits, ncopies >= 0 ? ncopies : -ncopies, n => {
					if (ncopies < 0) n = -n;
					ChangeNCopies(n);
				});
				commands.Add(new PopupMenuItem("divide distance in steps",
											   PopupMenuItem.CheckedIf(ncopies < -1), () =>
											   {
												   // Toggles steps: -3 becomes 3, which is an array; 0,
												   // 1 or -1 become -2; 4 becomes -4.
												   int n = -ncopies;
												   if (ncopies >= -1 && ncopies <= 1)
													   n = -2;
												   ChangeNCopies(n);
											   },
											   tooltip: "put copies between the start and end point,\n" +
											            "instead of beyond the end point"));
				commands.Add(PopupMenuItem.separator);
			}
			// When idle, these set the mode for the next grab; while dragging, they switch the
			// running drag, with copy starting at one copy only when currently moving and copying
			// is possible.
			if (!usingtool)
			{
				commands.Add(new PopupMenuItem("copy",
											   PopupMenuItem.BulletIf(default_will_be_copy),
											   () => default_will_be_copy = true));
				commands.Add(new PopupMenuItem("move",
											   PopupMenuItem.BulletIf(!default_will_be_copy),
											   () => default_will_be_copy = false));
			}
			else
			{
				commands.Add(new PopupMenuItem("copy",
											   PopupMenuItem.BulletIf(ncopies != 0),
											   PopupMenuItem.ActionIf(can_ever_copy,
											   () => { if (ncopies == 0) ChangeNCopies(1); })));
				commands.Add(new PopupMenuItem("move",
											   PopupMenuItem.BulletIf(ncopies == 0),
											   () => ChangeNCopies(0)));
			}

			commands.Add(PopupMenuItem.separator);
			commands.Add(LockMenuItem(true));
			// Typed distances go through OnNumbersRecognized, the same path as keypad input.
			commands.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));
			return commands;
		}
	}
}
