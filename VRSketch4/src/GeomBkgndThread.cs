/*
 * Keeps a rendered, searchable copy of a model in step with entity data that arrives as raw byte
 * buffers, using two background threads. Public R methods run on the main thread and only enqueue
 * closures; one thread runs them in order, mostly under the geometry's update write lock, parsing
 * buffers into per-definition faces, edges, texts and groups and walking the group tree to rebuild
 * rendered geometry. Added or removed geometry batches go to a second thread that updates the BVH
 * tree under its own lock. A cycle is RStartUpdate, data requests, then RFlush; per-cycle cookie
 * objects mark definitions still waiting for data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;

namespace VRSketch4 {
	public class GeomBkgndThread {
		private readonly Geometry geometry;
		private readonly BVH.BVH bvh_tree;
		public delegate void ProcessCallback(string msg, bool orient_anim_only);
		public delegate void RefreshComponentDefinitionCallback(ComponentDefinition cdef);
		public ProcessCallback progress;
		/// <summary>
		/// Read by both background threads between steps, so long parses, walks and BVH loops stop
		/// early once RShutdown has started.
		/// </summary>
		private volatile bool shutdown;
		private readonly SplashScreen splash_screen;

		/// <summary>
		/// Main-thread only: set by SetInProgress before a cycle's requests are queued and cleared
		/// when RFlush is queued, so RReorientComponentInstances can tell that a cycle is still
		/// being queued and defer itself.
		/// </summary>
		private bool in_progress;

		/// <summary>
		/// Set by RSetLayersForCloud so the next walk descends even into unchanged groups, letting
		/// layer visibility reach every group; RFlush's request clears it.
		/// </summary>
		private bool recurse_all_groups;
		/// <summary>
		/// Latest target point for a deferred reorientation; non-null also means a main-thread
		/// retry is already scheduled.
		/// </summary>
		private Vector3? pending_reorient_component_instances;
		public RefreshComponentDefinitionCallback refresh_cdef;

		/// <summary>
		/// Fresh objects are made each cycle. A component definition whose build cookie equals
		/// cookie_wait_for_data has had its data requested but not yet delivered; one equal to
		/// cookie_got_data was rebuilt this cycle. Replacing the objects turns every older mark
		/// into neither, without visiting the definitions.
		/// </summary>
		private object cookie_wait_for_data;
		private object cookie_got_data;
		private Thread[] bkgnd_threads;
		/// <summary>
		/// Group ids from the root down to, but not including, the active group, with 0 standing
		/// for the root; top_active_sketchup_group is the active group's id.
		/// </summary>
		private HashSet<int> parents_of_active_sketchup_group;
		private int top_active_sketchup_group;
		/// <summary>
		/// Innermost group opened natively inside the active group, or null when the active group
		/// itself is current.
		/// </summary>
		private GroupGeometry top_active_native_group;
		private GroupGeometry.Visibility visibility_outside_current;

		/// <summary>
		/// Material table read through Th_GetMaterialFromIndex, where slot 0 is the fallback for
		/// unknown indices.
		/// </summary>
		private SourceMaterial[] srcmaterials;
		private Model.Layer[] show_layers;

		/// <summary>
		/// One set per animation byte value, created lazily with 128 slots, recording which groups
		/// RSetAnimation switched so RCancelAnimations can undo them.
		/// </summary>
		private HashSet<GroupGeometry>[] animated_groups;

		/// <summary>
		/// Groups still to be visited by Th_WalkPending, used as a stack.
		/// </summary>
		private List<GroupGeometry> pending_walk = new List<GroupGeometry>();
		/// <summary>
		/// Component definitions built this cycle, mapped to whether that build was incremental;
		/// read to decide when refresh_cdef and deferred texture position updates are due.
		/// </summary>
		private Dictionary<ComponentDefinition, bool> components_updated = new Dictionary<ComponentDefinition, bool>();
		/// <summary>
		/// One queued closure; run_with_lock selects whether it runs inside the geometry's update
		/// write lock, and profsec is optional.
		/// </summary>
		private struct PendingRequest {
			public ThreadStart func;
			public BTProfiler.Section profsec;
			public bool run_with_lock;
		}
		private TwoEndedQueue<PendingRequest> update_requests = new TwoEndedQueue<PendingRequest>();
		/// <summary>
		/// Log of one incremental build, stored under the definition's previous version object:
		/// old_size is the old definition count and removes the ascending old indices that were
		/// dropped, so groups still showing the old version can keep their surviving geometries.
		/// </summary>
		private struct UpdateCDef {
			public int old_size;
			public object new_version;
			public List<int> removes; //sorted array
		}
		private Dictionary<object, UpdateCDef> record_add_entities = new Dictionary<object, UpdateCDef>();

		/// <summary>
		/// Message to the BVH thread: an operation of zero or more means add rendered_geoms from
		/// that index on, since earlier entries were kept from a previous build and are already in
		/// the tree; the negative UPDATEBVH_ codes mean done, remove or finish.
		/// </summary>
		private struct UpdateBVHTree {
			public int operation;
			public AbstractGeometry[] rendered_geoms;
		}
		private TwoEndedQueue<UpdateBVHTree> queue_bvhtree = new TwoEndedQueue<UpdateBVHTree>();

		/// <summary>
		/// Groups queued for BVH insertion this cycle, reset by RStartUpdate and read by the BVH
		/// thread for the splash estimate; num_groups_processed is the BVH thread's own running
		/// count and is only reset when that thread starts.
		/// </summary>
		private volatile int num_groups;
		private int num_groups_processed;

		/// <summary>
		/// Starts both worker threads at once, so the queues are live before any request is pushed;
		/// several methods read large_sketches[0] directly, hence the single-sketch assertion.
		/// </summary>
		public GeomBkgndThread(Geometry geometry, BVH.BVH bvh_tree) {
			this.geometry = geometry;
			this.bvh_tree = bvh_tree;
			Debug.Assert(geometry.large_sketches.Length == 1);
			splash_screen = SceneLoader.Get<SplashScreen>();
			bkgnd_threads = new Thread[2] {
				BkgndThread.Start(Th_ProcessRequests),
				BkgndThread.Start(Th_UpdateBVHTree),
			};
		}

		private static BTProfiler.Section bt_start = new BTProfiler.Section("GeomBkgndThread.RStartUpdate");
		private static BTProfiler.Section bt_flush = new BTProfiler.Section("GeomBkgndThread.RFlush");
		private static BTProfiler.Section bt_applymatrepl = new BTProfiler.Section("GeomBkgndThread.RApplyMaterialReplacements");
		private static BTProfiler.Section bt_reorient = new BTProfiler.Section("GeomBkgndThread.RReorientComponentInstances");
		private static BTProfiler.Section bt_setentities = new BTProfiler.Section("GeomBkgndThread.RSetEntities");
		private static BTProfiler.Section bt_addentities = new BTProfiler.Section("GeomBkgndThread.RAddEntities");
		private static BTProfiler.Section bt_other = new BTProfiler.Section("GeomBkgndThread.other");
		private static BTProfiler.Section bt_updatebvhtree = new BTProfiler.Section("GeomBkgndThread.UpdateBVHTree");

		/// <summary>
		/// Order matters: the flag makes running loops bail out, the queued request ends the
		/// request thread after every request pushed before it, and the FINISH message wakes the
		/// BVH thread from its blocking dequeue so both Join calls return.
		/// </summary>
		public void RShutdown() {
			//request GeomBkgndThread's threads to finish.  Wait for all threads to finish.
			shutdown = true; // flag set and visible to background thread
			PushRequest(() => Thread.CurrentThread.Abort());
			queue_bvhtree.Enqueue(new UpdateBVHTree{operation = UPDATEBVH_FINISH});
			foreach (Thread bkgnd_thread in bkgnd_threads) {
				bkgnd_thread.Join();
			}
		}

		private void SetInProgress() { //called from main thread, sets false by RFlush()
			// A second call without an RFlush in between only logs this warning and carries on.
			if (in_progress) Debug.LogWarning("GeomBkgndThread.in_progress is already true! Maybe due to a crash in the previous StartUpdate/Flush cycle?");
			in_progress = true;
		}

		/// <summary>
		/// Sets _needs_update on the group and its ancestors, stopping at the first one already
		/// set, because its ancestors were marked when it was; a null argument does nothing.
		/// </summary>
		private void MarkNeedsUpdate(GroupGeometry ggeom) {
			while (ggeom != null && !ggeom._needs_update) {
				ggeom._needs_update = true;
				ggeom = ggeom.parent;
			}
		}

		/// <summary>
		/// Each argument may be null to keep the previous value. The path becomes the parent set
		/// and active id: path [5, 9] gives parents {0, 5} and active group 9. Ids in id_list are
		/// definitions whose data will be resent: their groups are marked, rendered_groups emptied
		/// and cookie set to waiting, and the walk then re-registers their groups without building
		/// them until RSetEntities or RAddEntities arrives.
		/// </summary>
		public void RStartUpdate(int[] id_list, double[] path_group_id, GroupGeometry.Visibility? visibility_outside_current, SourceMaterial[] srcmaterials) {
			//delayed request: call several of these, then RFlush() to execute all at once
			SetInProgress(); //mark as in-progress until the delayed RFlush is processed in the background
			PushRequest(() => {
				Th_ClearAll();
				if (path_group_id != null) {
					parents_of_active_sketchup_group = new HashSet<int>();
					top_active_sketchup_group = 0;
					foreach (double gid in path_group_id) {
						parents_of_active_sketchup_group.Add(top_active_sketchup_group);
						top_active_sketchup_group = (int)gid;
					}
				}
				if (visibility_outside_current.HasValue)
					this.visibility_outside_current = visibility_outside_current.Value;
				if (srcmaterials != null)
					this.srcmaterials = srcmaterials;
				// The splash estimate counts groups afresh for this cycle.
				num_groups = 0;
				cookie_wait_for_data = new object();
				cookie_got_data = new object();
				if (id_list != null) {
					// Marking the root makes the walk enter the tree even when none of the listed
					// definitions is rendered.
					MarkNeedsUpdate(geometry.topggeom);
					foreach (int id in id_list) {
						ComponentDefinition cdef = Th_FindCDef(id);
						foreach (GroupGeometry ggeom in cdef.rendered_groups)
							MarkNeedsUpdate(ggeom);
						cdef.rendered_groups.Clear();
						cdef._build_flag.cookie = cookie_wait_for_data;
					}
					// The natively opened group's parent is marked as well, so the walk does not
					// stop above that branch.
					MarkNeedsUpdate(top_active_native_group?.parent);
					// The walk may finish here or leave waiting definitions to be resumed by
					// Th_ResumeWalking when their data arrives.
					pending_walk.Add(geometry.topggeom);
					Th_WalkPending();
				}
			}, true, bt_start );
		}

		/// <summary>
		/// orient_anim_only is only forwarded to the progress callback. The request repairs a
		/// native open group whose definition changed, drops leftover walk state, flushes the large
		/// sketch unless shutting down, and tells the BVH thread the cycle is complete.
		/// </summary>
		public void RFlush(bool orient_anim_only=false) {
			//delayed request, processed in background thread
			Debug.Assert(in_progress); in_progress=false;
			PushRequest(() => {
				recurse_all_groups = false;
				Th_FixNativeOpenGroupIfMissing();
				Th_ClearAll();
				if (!shutdown) {
					foreach (HugeSketch hs in geometry.large_sketches) {
						hs.Th_Flush();
					}
				}
				// DONE is queued behind every add of this cycle, and the BVH thread finishes all
				// pending adds before taking it, so the splash screen hears of completion only
				// after the tree has them.
				queue_bvhtree.Enqueue(new UpdateBVHTree {operation = UPDATEBVH_DONE});
				if (progress != null)
					progress("Flush", orient_anim_only);
			}, true, bt_flush );
		}

		/// <summary>
		/// Checks that the chain from the native open group up to its first ancestor without a
		/// native transform still matches the definitions; if so and that ancestor is the active
		/// group, nothing changes. Otherwise every native level is closed and then reopened by
		/// group id from the outermost down while each still exists, or, when the chain no longer
		/// ends at the active group, the active group is looked up afresh; the result becomes
		/// current.
		/// </summary>
		private void Th_FixNativeOpenGroupIfMissing() {
			if (top_active_native_group == null)
				return;
			GroupGeometry ggeom = top_active_native_group;
			for (;;) {//scope
				// Reached the non-native ancestor: the chain is intact only if that is the active
				// group.
				if (ggeom.gdef.cdef.native_transform == null) {
					if (IsTopActiveSketchupGroupGeometry(ggeom))
						return;
					break;
				}
				Debug.Assert(ggeom.parent != null);
				ComponentDefinition parent_cdef = ggeom.parent.gdef.cdef;
				GroupDefinition gdef;
				// The parent definition no longer has this group id, or holds a new definition
				// object for it, so the chain is broken.
				if (!parent_cdef.subgroups.TryGetValue(ggeom.gdef.group_id, out gdef))
					break;
				if (gdef != ggeom.gdef)
					break;
				ggeom = ggeom.parent;
			}
			// Ids are collected innermost first; Pop takes them from the end, so reopening starts
			// at the outermost level.
			List<int> stack_group_ids = new List<int>();
			ggeom = top_active_native_group;
			while (ggeom.gdef.cdef.native_transform != null) {
				stack_group_ids.Add(ggeom.gdef.group_id);
				Th_PreCloseGroup(ggeom);
				ggeom = ggeom.parent;
			}
			if (!IsTopActiveSketchupGroupGeometry(ggeom))
				ggeom = FindTopActiveSketchupGroupGeometry();
			else {
				while (stack_group_ids.Count > 0) {
					int group_id = stack_group_ids.Pop();
					bool too_cramped;
					GroupGeometry opened = Th_PreOpenGroup(ggeom, g => g.gdef.group_id == group_id, out too_cramped);
					// Stops at the first level that no longer exists or is too cramped, keeping
					// the deepest group reopened so far.
					if (opened == null)
						break;
					ggeom = opened;
				}
			}
			Th_OpenCloseGroup(ggeom);
		}

		/// <summary>
		/// The active group's id clears native opening; any other group becomes the native open
		/// group. New cookies leave no definition waiting, so the walk from the root revisits
		/// marked groups and rebuilds those with nothing rendered or a changed visibility from
		/// their current definitions.
		/// </summary>
		private void Th_OpenCloseGroup(GroupGeometry new_ggeom) {
			if (new_ggeom.gdef.group_id == top_active_sketchup_group)
				top_active_native_group = null;
			else
				top_active_native_group = new_ggeom;

			Th_ClearAll();
			cookie_wait_for_data = new object();
			cookie_got_data = new object();
			MarkNeedsUpdate(new_ggeom);
			pending_walk.Add(geometry.topggeom);
			Th_WalkPending();
		}

		/// <summary>
		/// Opens the first child passing children_check: its definition gets a native transform
		/// built from the rotated matrix, and the parent definition records that it holds an open
		/// group. A determinant below 1e-10 in absolute value leaves everything unchanged, sets
		/// too_cramped and returns null; null without too_cramped means no child matched.
		/// </summary>
		private GroupGeometry Th_PreOpenGroup(GroupGeometry ggeom, Func<GroupGeometry, bool> children_check, out bool too_cramped) {
			too_cramped = false;
			foreach (GroupGeometry child in ggeom.children)
				if (children_check(child)) {
					//activate group
					GroupGeometry new_ggeom = child;
					Matrix4x4d rotated_matrix = new_ggeom.GetRotatedGDefMatrix();
					if (Mathf.Abs(((Matrix4x4)rotated_matrix).determinant) < 1.0e-10) {
						too_cramped = true;
						return null;
					}
					new_ggeom.gdef.cdef.Th_NativeTransformCDef(new_ggeom, rotated_matrix);
					ggeom.gdef.contains_natively_opened_group = true;
					MarkNeedsUpdate(new_ggeom);
					return new_ggeom;
				}
			return null;
		}

		/// <summary>
		/// Runs two cycles. The first resets the orientation angle of every rendered instance of
		/// the group's definition and flushes with orient_anim_only. The second opens the group
		/// under the current group and rebuilds, or schedules report_too_cramped on the main thread
		/// when the group could not be opened for that reason. SetInProgress is called again
		/// because the first RFlush cleared the flag.
		/// </summary>
		public void RNativeOpenGroup(GroupGeometry new_ggeom, Action report_too_cramped=null) {
			RStartUpdate(null, null, null, null);//clear rendered geoms, prepare for update
			PushRequest(() => { //reset _orientation_angle
				ComponentDefinition cdef = new_ggeom.gdef.cdef;
				if (cdef.rendered_groups != null)  //it's null in rare cases when all groups of a cdef are not in the path to new_ggeom
					foreach (GroupGeometry ggeom1 in cdef.rendered_groups)
						if (ggeom1.Th_HasOrientationAngle())
							Th_UpdateOrientationAngleRec(ggeom1, 0f);
			});
			RFlush(true);

			SetInProgress(); //mark as in-progress until the delayed RFlush is processed in the background
			PushRequest(() => {
				GroupGeometry ggeom = geometry._Th_GetCurrentGroup();
				bool too_cramped;
				if (Th_PreOpenGroup(ggeom, g => g == new_ggeom, out too_cramped) != null)
					Th_OpenCloseGroup(new_ggeom);
				else if (too_cramped && report_too_cramped != null)
					SceneLoader.OneShotEvent(report_too_cramped);
			});
			RFlush();
		}

		/// <summary>
		/// Clears the definition's native transform and the parent's open flag, then marks the
		/// group so the next walk visits its branch.
		/// </summary>
		private void Th_PreCloseGroup(GroupGeometry ggeom) {
			ggeom.gdef.cdef.Th_NativeTransformCDef(ggeom, null);
			ggeom.parent.gdef.contains_natively_opened_group = false;
			MarkNeedsUpdate(ggeom);
		}

		/// <summary>
		/// Closes up to close_levels natively opened levels from the current group, never past the
		/// root or the active group. With close_levels 2 from a group opened two levels inside the
		/// active group, both are closed and the active group becomes current again, which clears
		/// top_active_native_group.
		/// </summary>
		public void RNativeCloseGroup(int close_levels=1) {
			SetInProgress(); //mark as in-progress until the delayed RFlush is processed in the background
			PushRequest(() => {
				GroupGeometry ggeom = geometry._Th_GetCurrentGroup();
				var result = ggeom;
				while (close_levels > 0 && result.parent != null && (result.gdef.group_id != top_active_sketchup_group)) {
					Th_PreCloseGroup(result);
					result = result.parent;
					close_levels--;
				}
				Th_OpenCloseGroup(result);
			});
			RFlush();
		}

		public void RApplyMaterialReplacements(Materials._MaterialUpdates matupdates) {
			//Say we are in the middle of replacing a given material M with M'.   This enum continues until the next
			//walk is complete, which means that any newly opened group will show the material as M again
			//until we would replace references to M by references to M'.  However, no new material M' is added.
			//Fix by also applying replacements when opening new groups (cdef.subgroups).
			//Note that for textures this is slightly inefficient, because we replace the same texture for each group.
			PushRequest(() => {
				// The pending set is copied and cleared while holding matupdates' lock, so
				// replacements added meanwhile wait for the next request; an empty set ends this
				// one.
				HashSet<HugeSketch.HSMaterial> old_materials;
				bool must_walk;
				lock (matupdates) {
					if (matupdates.old_materials.Count == 0)
						return;
					old_materials = new HashSet<HugeSketch.HSMaterial>(matupdates.old_materials);
					must_walk = matupdates.must_walk;
					matupdates.ClearOldMaterials();
				}

				// Th_ReplaceMaterialsStart and Th_ReplaceMaterialsDone bracket the work; must_walk
				// adds a pass over every rendered group to rebuild faces the replacement removed.
				HugeSketch huge_sketch = geometry.large_sketches[0];
				huge_sketch.Th_ReplaceMaterialsStart(old_materials);//replace materials inside the actual tris
				if (must_walk)
					Th_RemoveAndRecreate(huge_sketch);
				huge_sketch.Th_ReplaceMaterialsDone();
			}, true, bt_applymatrepl);
		}
		private void Th_RemoveAndRecreate(HugeSketch huge_sketch) {
			//iterate over all instances and components, removing all FaceGeometry instances of old_materials
			//keep the AbstractGeometry from FillFaceMesh
			foreach (ComponentDefinition cdef in Th_AllComponentDefinitions()) {
				if (cdef.rendered_groups == null) {
					continue;
				}
				foreach (GroupGeometry ggeom in cdef.rendered_groups) {
					AbstractGeometry[] rendered_geoms;
					ggeom.Th_RenderedGeometries(out rendered_geoms);
					if (rendered_geoms == null) {
						continue;
					}

					byte ggeom_anim = ggeom._hs_anim;
					GeomGroup ggrp = null;
					for (int i = 0; i < rendered_geoms.Length; ++i) {
						AbstractGeometry rendered_geom = rendered_geoms[i];
						// For each removed face: its index is cleared, one GeomGroup with this
						// group's matrix is made lazily per group, and the face is refilled; a
						// failed fill nulls the slot, and a group with an animation value of 2 or
						// more gets it reapplied to the new indices.
						if (rendered_geom != null && rendered_geom._ls_index1 != 0 && huge_sketch.Th_RemoveFaceIfReplacedMaterial(rendered_geom._ls_index1, rendered_geom._ls_index2)) {
							rendered_geom._ls_index1 = 0;
							if (ggrp == null)
								ggrp = new GeomGroup { large_sketch = huge_sketch, transform = (Matrix4x4)ggeom.matrix };
							if (!ggrp.FillFaceMesh((FaceGeometry)rendered_geom))
								rendered_geoms[i] = null;
							else if (ggeom_anim >= 2)
								huge_sketch.Th_SetAnimation(rendered_geom._ls_index1, rendered_geom._ls_index2, ggeom_anim);
						}
					}
				}
			}
			huge_sketch.Th_FlushAfterAnimate(); //not a strict requirement, but the materials will stay hidden until flushed
		}

		/// <summary>
		/// Main-thread retry: the target is cleared first, so if the call defers again it schedules
		/// a new retry.
		/// </summary>
		private void TryToReorientNow() {
			if (pending_reorient_component_instances != null) {
				Vector3 towards = pending_reorient_component_instances.Value;
				pending_reorient_component_instances = null;
				RReorientComponentInstances(towards);
			}
		}
		/// <summary>
		/// Only the first deferral schedules a retry; later ones just replace the target, so the
		/// retry uses the latest point.
		/// </summary>
		private void MarkPendingReorient(Vector3 towards) {
			if (pending_reorient_component_instances == null)
				SceneLoader.OneShotEvent(TryToReorientNow);
			pending_reorient_component_instances = towards;
		}

		/// <summary>
		/// Main thread. Defers while a cycle is being queued or read access is unavailable.
		/// Otherwise it collects rendered instances of camera-facing definitions with a rough
		/// squared distance to towards and, if there are any, queues a cycle that turns the nearest
		/// 50 about their up axis to face that point.
		/// </summary>
		public void RReorientComponentInstances(Vector3 towards) {
			if (in_progress) {
				MarkPendingReorient(towards);
				return;
			}

			using (var g = geometry.TryReadAccess()) {
				if (g == null)
					MarkPendingReorient(towards);
				else {
					// Accepts only visible, non-root groups whose parent is not on the path to an
					// open group and that have no camera-facing ancestor.
					bool SelectInstances(GroupGeometry ggeom) {
						if (ggeom.parent == null || MayBeParentOfOpenedGroup(ggeom.parent.gdef))
							return false; //must alert the world space of shape changes
						if (ggeom.visibility == GroupGeometry.Visibility.Hidden)
							return false;
						GroupGeometry cur = ggeom.parent;
						while (cur != null && !cur.gdef.cdef.always_facing_camera)
							cur = cur.parent;
						if (cur != null)
							return false; //only look at outermost always_facing_camera components
						return true;
					}
					List<ValueTuple<float, GroupGeometry>> estimate_distances_sqr = new List<ValueTuple<float, GroupGeometry>>();
					foreach (ComponentDefinition cdef in g.ComponentsAlwaysFacingCamera()) {
						foreach (GroupGeometry ggeom in cdef.rendered_groups) {
							if (!SelectInstances(ggeom))
								continue;
							float distsqr = ggeom.RoughEstimateOfDistanceSqr(towards);
							estimate_distances_sqr.Add(new ValueTuple<float, GroupGeometry>(distsqr, ggeom));
						}
					}
					if (estimate_distances_sqr.Count == 0)
						return;
					RStartUpdate(null, null, null, null);//clear rendered geoms, prepare for update
					PushRequest(() => {
						// Sorting and the cap run on the request thread; the selection is tested
						// again there because the tree may have changed since the estimates were
						// taken.
						estimate_distances_sqr.Sort((t1, t2) => t1.Item1.CompareTo(t2.Item1));
						int count = estimate_distances_sqr.Count;
						if (count > 50)
							count = 50;
						for (int i = 0; i < count; ++i) {
							GroupGeometry ggeom = estimate_distances_sqr[i].Item2;
							if (!SelectInstances(ggeom)) //inefficient (reevaluated many times) but safer
								continue;
							Matrix4x4d ggeom_tomodel = ggeom.parent.matrix * ggeom.gdef.original_matrix;//same as ggeom.matrix but unaffected by animation
							Vector3 tmp1 = (Vector3)ggeom_tomodel.MultiplyVector(new Vector3d(0, 1, 0));
							Vector3 tmp3 = (Vector3)ggeom_tomodel.MultiplyVector(new Vector3d(1, 0, 0));
							if (tmp1.sqrMagnitude < 1e-10f)//ggeom_tomodel matrix might be singular and we have no way of reorienting components
								continue;
							// The local x axis is made perpendicular to up before normalising, so
							// ggeom_x, ggeom_up and ggeom_z form an orthonormal frame even for
							// sheared matrices.
							tmp3 = Vector3.ProjectOnPlane(tmp3, tmp1);
							if (tmp3.sqrMagnitude < 1e-10f)//ggeom_tomodel matrix might be singular and we have no way of reorienting components
								continue;
							Vector3 ggeom_up = tmp1.normalized;
							Vector3 ggeom_x = tmp3.normalized;
							Vector3 ggeom_z = Vector3.Cross(ggeom_x, ggeom_up).normalized;
							Vector3 ggeom_translation = ggeom_tomodel.ExtractPosition();
							Vector3 to_camera = ggeom_translation - towards;//in model coords, unscaled
							to_camera = Vector3.ProjectOnPlane(to_camera, ggeom_up); //project it to the "ground"
							if (to_camera.sqrMagnitude < 1e-6)
								continue; //don't try to reorient if axis is nearly parallel to camera
							// x and z are the offset's coordinates in the instance's ground plane;
							// Atan2(x, z) is 0 when the offset lies along ggeom_z and π/2 when it
							// lies along ggeom_x.
							float x = Vector3.Dot(to_camera, ggeom_x);
							float z = Vector3.Dot(to_camera, ggeom_z);
							float angle = Mathf.Atan2(x, z);//changed order x,z vs z,x to get the right angle without negating
							Th_UpdateOrientationAngleRec(ggeom, angle);
						}
					}, true, bt_reorient );
					RFlush(true);
				}
			}
		}

		/// <summary>
		/// Sets the angle and rebuilds the group from its definition, which also replaces its
		/// children; the new children and all their descendants are then set back to angle 0 and
		/// rebuilt one by one.
		/// </summary>
		private void Th_UpdateOrientationAngleRec(GroupGeometry ggeom1, float angle1) {
			ggeom1.Th_SetOrientationAngle(angle1);
			Th_UpdateGroupGeomFromCDef(ggeom1, ggeom1.visibility);//updates children, and removes old geoms
			//and set the progeny go back to zero
			foreach (GroupGeometry child in ggeom1.children)
				Th_UpdateOrientationAngleRec(child, 0f);
		}

		/// <summary>
		/// Full replacement of a definition's content: flags bit 0 sets camera facing, old
		/// definitions lose their entity ids, the buffer is parsed from scratch, and every group
		/// registered while the definition waited is rebuilt. The assertion expects the definition
		/// to be waiting for data in the current cycle.
		/// </summary>
		public void RSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate=null, int flags=0, string name=null, QDynComp[] dyncomps=null) {
			//rawdata memory is handed over to the background thread
			PushRequest(() => {
				if (shutdown) return;
				ComponentDefinition cdef = Th_FindCDef(cdef_id);
				cdef.cdef_name = name;
				Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
				geometry.Th_SetAlwaysFacingCamera(cdef, (flags&1) != 0);
				cdef.SetExternalCDefBounds(bounds_estimate);
				if (cdef.face_edge_definitions != null)
					//invalidate all C_COPYREF entities
					foreach (FaceEdgeDefinition feed in cdef.face_edge_definitions)
						feed.entity_id = 0;
				Th_BuildNewRawData(cdef, rawdata, dyncomps, false);
				Th_ResumeWalking(cdef);
			}, true, bt_setentities);
		}

		/// <summary>
		/// Incremental variant: the buffer starts with removed entity ids and its entities replace
		/// or extend the existing definitions, so the definition must already have been built once.
		/// </summary>
		public void RAddEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate=null, string name=null, QDynComp[] dyncomps=null) {
			//rawdata memory is handed over to the background thread
			PushRequest(() => {
				if (shutdown) return;
				ComponentDefinition cdef = Th_FindCDef(cdef_id);
				cdef.cdef_name = name;
				_Th_AddEntities(cdef, rawdata, bounds_estimate, dyncomps);
			}, true, bt_addentities);
		}
		private void _Th_AddEntities(ComponentDefinition cdef, byte[] rawdata, Vector3d[] bounds_estimate=null, QDynComp[] dyncomps=null) {
			Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
			Debug.Assert(cdef.face_edge_definitions != null);
			cdef.SetExternalCDefBounds(bounds_estimate);
			Th_BuildNewRawData(cdef, rawdata, dyncomps, true);
			Th_ResumeWalking(cdef);
		}

		public void RRemoveCDefs(int[] id_list) {
			PushRequest(() => {
				foreach (int cdef_id in id_list) {
					geometry.Th_RemoveComponentDefinitionId(cdef_id);
				}
			});
		}

		public void RClearGeometry() {
			PushRequest(() => {
				geometry.Th_ClearGeometry();
			});
		}

		/// <summary>
		/// Takes effect on the next walk, which visits every group because recurse_all_groups is
		/// set.
		/// </summary>
		public void RSetLayersForCloud(Model.Layer[] layers) {
			PushRequest(() => {
				show_layers = layers;
				recurse_all_groups = true;
			});
		}

		/// <summary>
		/// Hides each given geometry that has a large sketch index and flushes right away.
		/// </summary>
		public void RHideTemporarily(List<AbstractGeometry> geoms) {
			PushRequest(() => {
				HugeSketch huge_sketch = GetHugeSketch();
				foreach (AbstractGeometry geom in geoms) {
					if (geom._ls_index1 != 0) //not for SourceEdge
						huge_sketch.Th_HideTemporarily(geom._ls_index1, geom._ls_index2);
				}
				huge_sketch.Th_Flush();
			});
		}

		public void RUnhideAll() {
			PushRequest(() => {
				HugeSketch huge_sketch = GetHugeSketch();
				huge_sketch.Th_UnhideAll();
				huge_sketch.Th_Flush();
			});
		}

		/// <summary>
		/// Walks the subtree from root_ggeom depth first, switching only groups whose current
		/// animation equals old_anim; a group with another value is skipped along with its whole
		/// subtree. Switched groups are recorded under new_anim for RCancelAnimations, and one
		/// flush applies the change.
		/// </summary>
		public void RSetAnimation(GroupGeometry root_ggeom, byte old_anim, byte new_anim) {
			// Values 0 and 1 are the non-animated states that RCancelAnimations restores, so a new
			// animation must be 2 or more.
			Debug.Assert(new_anim >= 2);
			PushRequest(()  => {
				if (animated_groups == null)
					animated_groups = new HashSet<GroupGeometry>[128];
				HashSet<GroupGeometry> hs = animated_groups[new_anim];
				if (hs == null)
					hs = animated_groups[new_anim] = new HashSet<GroupGeometry>();

				List<GroupGeometry> tovisit = new List<GroupGeometry>();
				tovisit.Add(root_ggeom);
				while (tovisit.Count > 0) {
					GroupGeometry ggeom = tovisit.Pop();
					if (ggeom._hs_anim != old_anim)
						continue;
					hs.Add(ggeom);
					Th_SetGroupAnim(ggeom, new_anim);
					tovisit.AddRange(ggeom.children);
				}
				root_ggeom.GetLargeSketch().Th_FlushAfterAnimate();
			});
		}

		/// <summary>
		/// Forgets the set for old_anim and resets each group still carrying it to 1 if it casts no
		/// shadows, else to 0; groups whose value changed since are left alone. One flush on the
		/// last reset group's large sketch applies them all.
		/// </summary>
		public void RCancelAnimations(int old_anim) {
			PushRequest(()  => {
				if (animated_groups == null)
					return;
				HashSet<GroupGeometry> hs = animated_groups[old_anim];
				if (hs == null)
					return;
				animated_groups[old_anim] = null;
				GroupGeometry dirty_ggeom = null;
				foreach (GroupGeometry ggeom in hs) {
					//concurrent RStartUpdate may have overridden this value
					if (ggeom._hs_anim == old_anim) {
						byte new_anim = 0;
						if (ggeom.no_casts_shadows)
							new_anim = 1;
						Th_SetGroupAnim(ggeom, new_anim);
						dirty_ggeom = ggeom;
					}
				}
				if (dirty_ggeom != null)
					dirty_ggeom.GetLargeSketch().Th_FlushAfterAnimate();
			});
		}

		/// <summary>
		/// Stores the value on the group and pushes it to each rendered geometry that has a large
		/// sketch index; children are not touched.
		/// </summary>
		private void Th_SetGroupAnim(GroupGeometry ggeom, byte new_anim) {
			ggeom._hs_anim = new_anim;
			AbstractGeometry[] rendered_geoms;
			ggeom.Th_RenderedGeometries(out rendered_geoms);
			if (rendered_geoms != null) {
				HugeSketch huge_sketch = ggeom.GetLargeSketch();
				foreach (AbstractGeometry rendered_geom in rendered_geoms)
					if (rendered_geom != null && rendered_geom._ls_index1 != 0)
						huge_sketch.Th_SetAnimation(rendered_geom._ls_index1, rendered_geom._ls_index2, new_anim);
			}
		}

		private HugeSketch GetHugeSketch() { return geometry.large_sketches[0]; }

		/// <summary>
		/// Extraction runs in turn with other requests on the request thread; the mesh is built on
		/// the main thread with triangles in submesh 0 and line stems in submesh 1. The callback
		/// runs before the mesh is assigned, and a null or destroyed MeshFilter only skips the
		/// mesh.
		/// </summary>
		public void RExtractToNewMesh(List<AbstractGeometry> geoms, MeshFilter mf, Action back_in_main_thread=null) {
			//Creates a new mesh for the provided data and calls back on the main thread when done.
			PushRequest(() => {
				HugeSketch huge_sketch = GetHugeSketch();
				List<Vector3> vertices = new List<Vector3>();
				List<int> triangles = new List<int>();
				List<int> stems = new List<int>();
				huge_sketch.Th_ExtractMeshMinimal(LargeSketchIndices(geoms), vertices, triangles, stems);
				SceneLoader.OneShotEvent(() => {
					if (back_in_main_thread != null)
						back_in_main_thread();
					if (mf) {
						Mesh mesh = new Mesh();
						MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
						mesh.subMeshCount = 2;
						mesh.SetIndices(triangles, MeshTopology.Triangles, 0, true, 0);
						mesh.SetIndices(stems, MeshTopology.Lines, 1);
						mf.sharedMesh = mesh;
					}
				});
			});
		}
		private static IEnumerable<ValueTuple<int, ushort>> LargeSketchIndices(List<AbstractGeometry> geoms) {
			foreach (AbstractGeometry geom in geoms) {
				if (geom != null && geom._ls_index1 != 0)
					yield return new ValueTuple<int, ushort>(geom._ls_index1, geom._ls_index2);
			}
		}

		/// <summary>
		/// The callback runs without the write lock after every request pushed earlier; false means
		/// shutdown has begun and nothing was queued.
		/// </summary>
		public bool RWaitForSync(ThreadStart callback) {
			if (shutdown) {
				return false;
			} else {
				PushRequest(callback, false);
				return true;
			}
		}
		/// <summary>
		/// Runs callback on the main thread once the background queue has reached this point, or
		/// directly as a one-shot event when there is no thread or it is shutting down.
		/// </summary>
		public static void RDoLaterInMainThread(GeomBkgndThread bkgnd_thread, Action callback) {
			if (bkgnd_thread != null)
				if (bkgnd_thread.RWaitForSync(() => SceneLoader.OneShotEvent(callback)))
					return;
			SceneLoader.OneShotEvent(callback);
		}

		private class VolatileFlag {
			public volatile bool started;
			public bool IsStarted() => started;
		}
		private VolatileFlag latest_update_colliders;
		/// <summary>
		/// Queues at most one collider preparation at a time: the field is set after this method's
		/// own push, and any later push clears it, so the next call queues a fresh one. The
		/// returned delegate reports whether the queued preparation has started.
		/// </summary>
		public Func<bool> RUpdateColliders() {
			if (latest_update_colliders == null) {
				var vv = new VolatileFlag();
				PushRequest(() => {vv.started = true; var hs = GetHugeSketch(); hs.Th_PrepareMeshCollidersData(); }, false);
				latest_update_colliders = vv;
			}
			return latest_update_colliders.IsStarted;
		}

		/* end of remote requests */

		private void PushRequest(ThreadStart req, bool run_with_lock=true, BTProfiler.Section profsec=null) {
			update_requests.Enqueue(new PendingRequest { func = req, profsec = profsec, run_with_lock=run_with_lock });
			// Any new request makes the collider data stale, so the next RUpdateColliders queues a
			// fresh preparation.
			latest_update_colliders = null;
		}
		/// <summary>
		/// Runs one request at a time in queue order; requests pushed with run_with_lock hold the
		/// geometry's update write lock for their whole run, and the finally releases it if a
		/// request throws.
		/// </summary>
		private void Th_ProcessRequests() {
			var rwlock = geometry._updates_rwlock;
			for (;;) {
				PendingRequest req;
				BTProfiler.Section profsec;
				req = update_requests.BlockDequeue();
				profsec = req.profsec ?? bt_other;
				if (req.run_with_lock) {
					rwlock.EnterWriteLock();
					try {
						req.func();
					} finally {
						rwlock.ExitWriteLock();
					}
				} else
					req.func();
			}
		}

		/// <summary>
		/// The lookup receives a ready flag carrying the current wait cookie; a null id is used for
		/// the image definitions made for T_XREF entries.
		/// </summary>
		private ComponentDefinition Th_FindCDef(int? id) {
			var flag = new ComponentDefinitionReadyFlag { cookie = cookie_wait_for_data };
			return geometry.Th_FindComponentDefinitionFromId(id, flag);
		}

		/// <summary>
		/// Depth-first over subgroup definitions from the root's definition; a definition reachable
		/// through several groups appears once, and the returned set has no particular order.
		/// </summary>
		private IEnumerable<ComponentDefinition> Th_AllComponentDefinitions() {
			var cdefs_seen = new HashSet<ComponentDefinition>();
			ComponentDefinition root_cdef = geometry.topggeom.gdef.cdef;
			cdefs_seen.Add(root_cdef);
			var tovisit = new List<ComponentDefinition> { root_cdef };
			while (tovisit.Count > 0) {
				ComponentDefinition cdef = tovisit.Pop();
				foreach (GroupDefinition child_gdef in cdef.subgroups.Values)
					if (cdefs_seen.Add(child_gdef.cdef))
						tovisit.Add(child_gdef.cdef);
			}
			return cdefs_seen;
		}

		//These functions are processed sequentially in the background thread,
		//which removes the need for locks specific to the native group support.

		private GroupGeometry FindTopActiveSketchupGroupGeometry() {
			// Descends from the root, at each level returning a child with the active id, else
			// moving into the first child whose id is in the path set; when neither exists the
			// deepest group reached is returned. Active id 0 means the root itself.
			GroupGeometry ggeom = geometry.topggeom; Debug.Assert(ggeom.gdef.group_id == 0);
			if (top_active_sketchup_group == 0)
				return ggeom;
			for (;;) {
				foreach (GroupGeometry child in ggeom.children) {
					if (child.gdef.group_id == top_active_sketchup_group)
						return child;
				}
				bool found_next_parent = false;
				if (parents_of_active_sketchup_group != null)
					foreach (GroupGeometry child in ggeom.children)
						if (parents_of_active_sketchup_group.Contains(child.gdef.group_id)) {
							found_next_parent = true;
							ggeom = child;
							break;
						}
				if (found_next_parent == false)
					return ggeom;
			}
		}

		/// <summary>
		/// True when the id matches and every ancestor below the root is in the path set; the root
		/// itself is not checked.
		/// </summary>
		private bool IsTopActiveSketchupGroupGeometry(GroupGeometry ggeom) {
			if (ggeom.gdef.group_id != top_active_sketchup_group)
				return false;
			for (GroupGeometry p = ggeom.parent; p != null && p.parent != null; p = p.parent)
				if (!parents_of_active_sketchup_group.Contains(p.gdef.group_id))
					return false;
			return true;
		}

		/// <summary>
		/// The current open group (the native one if any, else the active one) is Regular and, as a
		/// side effect, becomes the geometry's current group; the root takes
		/// visibility_outside_current; any other group is Hidden when its layer index is in range
		/// and that layer is not visible, else it inherits its parent's visibility.
		/// </summary>
		private GroupGeometry.Visibility FetchVisibility(GroupGeometry ggeom) {
			bool is_top_active;
			if (top_active_native_group != null)
				is_top_active = (top_active_native_group == ggeom);
			else
				is_top_active = IsTopActiveSketchupGroupGeometry(ggeom);

			if (is_top_active) {
				//"this is the currently selected group".  Dive right in.
				geometry._Th_ChangeCurrentGroup(ggeom);
				return GroupGeometry.Visibility.Regular;
			} else if (ggeom.parent == null) //ggeom is root geom
				return visibility_outside_current;
			else {
				if (show_layers != null) { //layers are enabled
					int layer_index = ggeom.gdef.group_layer;
					if (layer_index >= 0 && layer_index < show_layers.Length)
						if (show_layers[layer_index].RecVisible == false)
							return GroupGeometry.Visibility.Hidden;
				}
				return ggeom.parent.visibility;
			}
		}

		/// <summary>
		/// True for groups on the path to the active group or whose definition holds a natively
		/// opened group; the walk enters these even when unchanged.
		/// </summary>
		private bool MayBeParentOfOpenedGroup(GroupDefinition gdef) {
			return (parents_of_active_sketchup_group.Contains(gdef.group_id) || gdef.contains_natively_opened_group);
		}

		/// <summary>
		/// For each popped group: an unchanged one (not marked, same visibility) is entered only
		/// when all groups must be walked or an open group lies below. A changed group whose
		/// definition awaits data is only re-registered, leaving its subtree to Th_ResumeWalking.
		/// It is rebuilt when its definition got data this cycle, it has nothing rendered or its
		/// visibility changed; otherwise only its children are visited.
		/// </summary>
		private void Th_WalkPending() {
			while (pending_walk.Count > 0) {
				GroupGeometry ggeom = pending_walk.Pop();
				GroupGeometry.Visibility visibility = FetchVisibility(ggeom);
				if (!ggeom._needs_update && visibility == ggeom.visibility) { //ggeom is already what we need
					if (recurse_all_groups || MayBeParentOfOpenedGroup(ggeom.gdef))
						pending_walk.AddRange(ggeom.children);
				} else {
					if (shutdown)
						return;
					// The flag is cleared even while the definition is still waiting, because
					// Th_ResumeWalking rebuilds such groups from rendered_groups rather than from
					// the flag.
					ggeom._needs_update = false;
					ComponentDefinition cdef = ggeom.gdef.cdef;
					cdef.ClearGlobalBounds();
					if (cdef._build_flag.cookie == cookie_wait_for_data) {
						cdef.rendered_groups.Add(ggeom);
					} else if (cdef._build_flag.cookie == cookie_got_data || !ggeom.HasGotRenderedGeometries || ggeom.visibility != visibility) {
						cdef.rendered_groups.Add(ggeom);
						Th_UpdateGroupGeomFromCDef(ggeom, visibility);
					} else {
						pending_walk.AddRange(ggeom.children);
					}
				}
			}
		}

		/// <summary>
		/// Called once a definition's data has been parsed: marks it as got data, rebuilds each
		/// group registered while it waited, last to first, then continues the walk into the
		/// children those rebuilds pushed. The list is copied because rebuilding may add entries to
		/// rendered_groups lists.
		/// </summary>
		private void Th_ResumeWalking(ComponentDefinition cdef) {
			cdef._build_flag.cookie = cookie_got_data;
			List<GroupGeometry> ggeoms = new List<GroupGeometry>(cdef.rendered_groups);
			for (int i = ggeoms.Count-1; i >= 0; --i) {
				if (shutdown)
					return;
				var ggeom = ggeoms[i];
				Th_UpdateGroupGeomFromCDef(ggeom, FetchVisibility(ggeom));
			}
			Th_WalkPending();
		}

		/// <summary>
		/// Drops the walk stack, the incremental logs and the per-cycle build records; done when a
		/// cycle starts, when a group is opened or closed, and at the flush.
		/// </summary>
		private void Th_ClearAll() {
			pending_walk.Clear();
			record_add_entities.Clear();
			components_updated.Clear();
		}

		/// <summary>
		/// Rebuilds one group from its definition. Old geometries are either all removed or, when
		/// visibility is unchanged and an incremental log leads from the old version to the current
		/// one, only the dropped ones, with survivors packed in order at the front of the new
		/// array. New geometries follow them and only those are queued for BVH insertion. Children
		/// keeping the same group definition object stay, others are removed with their subtrees,
		/// new subgroups get new marked groups, and every child is pushed for the walk.
		/// </summary>
		private void Th_UpdateGroupGeomFromCDef(GroupGeometry ggeom, GroupGeometry.Visibility visibility) {
			ComponentDefinition cdef = ggeom.gdef.cdef;
			List<FaceEdgeDefinition> face_edge_definitions = cdef.face_edge_definitions;
			if (face_edge_definitions == null) {
				face_edge_definitions = new List<FaceEdgeDefinition>();
			}
			AbstractGeometry[] geometries = new AbstractGeometry[face_edge_definitions.Count];
			int geometries_index = 0;
			AbstractGeometry[] remove_geoms;
			object remove_version;
			GroupGeometry[] new_children_ggeoms;
			ggeom.Th_RenderedGeometries(out remove_geoms, out remove_version);
			if (remove_geoms != null) {
				UpdateCDef uplog;
				if (ggeom.visibility == visibility
					&& remove_version != null && record_add_entities.TryGetValue(remove_version, out uplog)
					&& uplog.new_version == cdef.face_edge_definitions_version) {
					//only add some entities
					Debug.Assert(remove_geoms.Length == uplog.old_size);
					// Old size 5 with removes [1, 3] gives geometries g0, g2, g4 with
					// geometries_index 3, and g1, g3 removed. This matches Th_BuildNewRawData,
					// which keeps surviving definitions at the front in their old order.
					List<int> lst = uplog.removes;
					int removes_index = 0;
					int next_remove = (removes_index < lst.Count ? lst[removes_index] : -1);
					AbstractGeometry[] really_removed_geoms = new AbstractGeometry[lst.Count];
					for (int i = 0; i < remove_geoms.Length; ++i) {
						AbstractGeometry old_geom = remove_geoms[i];
						if (i == next_remove) {
							really_removed_geoms[removes_index++] = old_geom;
							next_remove = (removes_index < lst.Count ? lst[removes_index] : -1);
						} else {
							geometries[geometries_index++] = old_geom;
						}
					}
					Debug.Assert(removes_index == lst.Count);
					Debug.Assert(geometries_index == remove_geoms.Length - lst.Count);
					Th_RemoveGeometryList(ggeom, really_removed_geoms);
				} else {
					Th_RemoveGroupGeometry(ggeom);
				}
				if (shutdown)
					return;
			}
			// Hidden groups get no geometry, but their children are still updated below.
			Th_ChangeVisibility(ggeom, visibility);
			if (visibility != GroupGeometry.Visibility.Hidden) {
				GeomGroup material_ggrp = new GeomGroup {
					large_sketch = ggeom.GetLargeSketch(), transform = (Matrix4x4)ggeom.matrix
				};
				material_ggrp.MakeGeometries(ggeom, geometries, face_edge_definitions, geometries_index);
				// A texture position update needed for a definition built this cycle is deferred
				// on groups that are not Regular and carried out by Th_ChangeVisibility when they
				// become Regular.
				if (material_ggrp.needs_default_texture_pos_update && components_updated.ContainsKey(ggeom.gdef.cdef) && ggeom.visibility != GroupGeometry.Visibility.Regular) {
					ggeom._needs_default_texture_pos_update = true;
				}
				// An animated group's value is pushed again to its rendered geometries after they
				// were rebuilt.
				if (ggeom._hs_anim >= 2)
					Th_SetGroupAnim(ggeom, ggeom._hs_anim);
				stat_egeoms += material_ggrp.stat_egeoms;
				stat_fgeoms += material_ggrp.stat_fgeoms;
				num_groups++;
				// operation carries the count of kept geometries, which the BVH tree already
				// holds.
				queue_bvhtree.Enqueue(new UpdateBVHTree{ operation = geometries_index, rendered_geoms = geometries });
			}
			new_children_ggeoms = Array.Empty<GroupGeometry>();
			if (cdef.subgroups.Count > 0) {
				new_children_ggeoms = new GroupGeometry[cdef.subgroups.Count];
				int new_count = 0;
				foreach (GroupGeometry old_subggeom in ggeom.children) {
					if (shutdown)
						return;
					GroupDefinition gdef; //now replaced with a different one
					// A child is kept only if the subgroup map still holds this very definition
					// object; Th_BuildNewRawData reuses the object when nothing relevant changed.
					if (cdef.subgroups.TryGetValue(old_subggeom.gdef.group_id, out gdef) && gdef == old_subggeom.gdef) {
						new_children_ggeoms[new_count++] = old_subggeom;
						old_subggeom.gdef.cdef.rendered_groups.Add(old_subggeom);
					} else {
						Th_RemoveGroupGeometryRecursively(old_subggeom);
					}
				}
				// Kept children's definitions get _seen_flag so the loop below creates groups only
				// for the remaining subgroups; the flags are cleared afterwards because
				// definitions are shared with other groups.
				if (new_count < new_children_ggeoms.Length) { //add new subgroups
					int seen_prev = new_count;
					for (int i = 0; i < seen_prev; ++i) {
						new_children_ggeoms[i].gdef._seen_flag = true;
					}
					foreach (var kv in cdef.subgroups) {
						GroupDefinition gdef = kv.Value;
						if (gdef._seen_flag)
							continue;
						SourceMaterial group_material = gdef.material;
						if (group_material.is_default_material)
							group_material = ggeom.material; //preserves the material from the former 'idgeoms'
						// Shadow options accumulate down the tree: a child stops casting or
						// receiving when its parent or its own definition says so.
						new_children_ggeoms[new_count] = new GroupGeometry(geometry, gdef, ggeom.matrix * gdef.original_matrix, group_material, ggeom.no_casts_shadows || gdef.no_casts_shadows, ggeom.no_receives_shadows || gdef.no_receives_shadows);
						stat_ggeoms++;
						new_children_ggeoms[new_count].parent = ggeom;
						new_children_ggeoms[new_count]._needs_update = true;
						++new_count;
						gdef.cdef.rendered_groups.Add(new_children_ggeoms[new_count - 1]);
					}
					//reset _seen_flag
					for (int i = 0; i < seen_prev; ++i) {
						new_children_ggeoms[i].gdef._seen_flag = false;
					}
					Debug.Assert(new_count == new_children_ggeoms.Length);
				}
				pending_walk.AddRange(new_children_ggeoms);
			} else if (ggeom.children.Length != 0) {
				foreach (GroupGeometry old_subggeom in ggeom.children) {
					Th_RemoveGroupGeometryRecursively(old_subggeom);
				}
			}
			ggeom.children = new_children_ggeoms; //will contain the new children, but missing the removed ones
		}

		/// <summary>
		/// When a group becomes Regular with a deferred texture update, refresh_cdef is called
		/// unless this definition was handled already. The entry is set false after the call, so
		/// each definition is refreshed once per cycle; one fully rebuilt this cycle (false) is not
		/// refreshed, one absent or incrementally rebuilt (true) is.
		/// </summary>
		private void Th_ChangeVisibility(GroupGeometry ggeom, GroupGeometry.Visibility visibility) {
			ggeom.visibility = visibility;
			if (visibility == GroupGeometry.Visibility.Regular
			 && ggeom._needs_default_texture_pos_update) {
				ggeom._needs_default_texture_pos_update = false;
				if (!components_updated.TryGetValue(ggeom.gdef.cdef, out bool incremental) || incremental) {
					components_updated[ggeom.gdef.cdef] = false;
					if (refresh_cdef != null)
						refresh_cdef(ggeom.gdef.cdef);
				}
			}
		}

		/// <summary>
		/// Frees each geometry's large sketch entry once and queues the whole list, nulls included,
		/// for BVH removal; the BVH thread skips the nulls and overwrites the array in place.
		/// </summary>
		private void Th_RemoveGeometryList(GroupGeometry ggeom, AbstractGeometry[] geomlst) {
			HugeSketch huge_sketch = ggeom.GetLargeSketch();
			//remove geoms of rendered_geometries
			foreach (AbstractGeometry geom in geomlst)
				if (geom != null && geom._ls_index1 != 0) { //ignore null
					huge_sketch.Th_Remove(geom._ls_index1, geom._ls_index2);
					geom._ls_index1 = 0; //prevent double-remove when one cdef is used by several definitions
				}
			queue_bvhtree.Enqueue(new UpdateBVHTree { operation = UPDATEBVH_REMOVE, rendered_geoms = geomlst });
		}

		private void Th_RemoveGroupGeometry(GroupGeometry ggeom) {
			//in rendering thread: remove the rendering thingies in ggeom.rendered_geometries and set ggeom.rendered_geometries=null
			//all children geoms must be already removed before
			AbstractGeometry[] geoms;
			ggeom.Th_RenderedGeometries(out geoms);
			ggeom.Th_UpdateRenderedGeometries(null, null);
			Th_RemoveGeometryList(ggeom, geoms);
		}

		/// <summary>
		/// Children first, then this group's own geometry if it has any, then its registration in
		/// its definition's rendered_groups.
		/// </summary>
		private void Th_RemoveGroupGeometryRecursively(GroupGeometry ggeom) {
			foreach (GroupGeometry child_ggeom in ggeom.children)
				Th_RemoveGroupGeometryRecursively(child_ggeom);
			ggeom.children = Array.Empty<GroupGeometry>();
			if (ggeom.HasGotRenderedGeometries)
				Th_RemoveGroupGeometry(ggeom);
			ComponentDefinition cdef = ggeom.gdef.cdef;
			cdef.rendered_groups.Remove(ggeom);
		}

		/// <summary>
		/// One vertex of a T_MESH entity as read by Th_BuildFullMesh; edge stays 1 unless the
		/// vertex's edge byte has bit 0 set.
		/// </summary>
		struct MeshVertex {
			public Vector3d position;
			public byte edge;
			public Vector2 texcoords, texcoords_back;
			public uint packed_normal;
		}

		/// <summary>
		/// Edge read from a T_LINE entity; faces reference these by id, and those left unused by
		/// faces and not hidden become edge definitions.
		/// </summary>
		private struct SourceEdge {
			//these attributes are set when the edge is created.
			internal Vector3d pos1, pos2;
			internal bool hidden, used_in_face, soft, smooth, curve;
			internal Vector3 normal1, normal2;
		}
		/// <summary>
		/// Tags identifying vertex attributes in a T_MESH header, each accepted only with the byte
		/// size Th_BuildFullMesh expects for it.
		/// </summary>
		private const byte B_POSITION=80, B_EDGE=69, B_TEXCOORDS=84, B_TEXCOORDS_BACK=66, B_NORMAL=78;

		/// <summary>
		/// Edges of the buffer being parsed, keyed by entity id; non-null only during
		/// Th_BuildNewRawData.
		/// </summary>
		private Dictionary<int, SourceEdge> source_edges;

		/// <summary>
		/// Flags: 32 hidden, 64 used in a face, 128 soft, 256 smooth with two normals at entries 6
		/// and 9, 512 an extra style value at entry 12 when smooth, else at 6, whose bit 0 marks a
		/// curve. A repeated id overwrites the earlier edge.
		/// </summary>
		private void Th_AddSourceEdge(QEntity qent, byte[] rawdata) {
			int edge_style = 0;
			if ((qent.flags & 512) != 0) //edge style extra info
				edge_style = qent.ExtractInt(rawdata, (qent.flags & 256) != 0 ? 12 : 6);
			var euse = new SourceEdge {
				pos1 = qent.ExtractVector(rawdata, 0),
				pos2 = qent.ExtractVector(rawdata, 3),
				hidden = (qent.flags & 32) != 0,
				used_in_face = (qent.flags & 64) != 0,
				soft   = (qent.flags & 128) != 0,
				curve  = (edge_style & 1) != 0,
			};
			if ((qent.flags & 256) != 0) {
				euse.smooth = true;
				euse.normal1 = (Vector3)qent.ExtractVector_NoScale(rawdata, 6);
				euse.normal2 = (Vector3)qent.ExtractVector_NoScale(rawdata, 9);
			}
			source_edges[qent.id] = euse;
		}

		/// <summary>
		/// Two passes over the buffer: the first collects T_LINE edges so faces can reference edges
		/// that come later, the second builds faces, groups, images, texts, meshes and polylines;
		/// edges not used by faces are appended last. Each build gives the definition a new version
		/// object. In incremental mode the buffer begins with removed ids, any entity sent again
		/// also counts as removed, surviving definitions are compacted to the front, and the change
		/// is logged under the old version.
		/// </summary>
		private void Th_BuildNewRawData(ComponentDefinition cdef, byte[] rawdata, QDynComp[] dyncomps, bool incremental) {
			cdef.ClearThisLevelBounds();
			object old_version = cdef.face_edge_definitions_version;
			cdef.face_edge_definitions_version = new object();
			QEntity qent = new QEntity();
			source_edges = new Dictionary<int, SourceEdge>();
			HashSet<int> remove_entities = null;
			int pos;
			int start_pos = 0;
			if (incremental) {
				// first, an integer n giving the number of removed entities.
				int count_removed = (int)BitConverter.ToDouble(rawdata, 0);
				// The count is clamped to what fits after the count itself: a 40-byte buffer
				// allows at most 4 ids.
				count_removed = Math.Max(0, Math.Min(count_removed, rawdata.Length / 8 - 1));
				// next, an array of n doubles giving the removed entities.
				remove_entities = new HashSet<int>();
				for (int i=0; i < count_removed; ++i)
					remove_entities.Add((int)BitConverter.ToDouble(rawdata, 8 * (1 + i)));
				// Removed group ids leave the subgroup map; the values are copied first because
				// the map changes during the loop.
				if (cdef.subgroups.Count > 0) {
					foreach (GroupDefinition gdef in new List<GroupDefinition>(cdef.subgroups.Values))
						if (remove_entities.Contains(gdef.group_id))
							cdef.subgroups.Remove(gdef.group_id);
				}
				start_pos = 8 * (1 + count_removed);
				pos = start_pos;
				while (pos < rawdata.Length) { //entities sent again replace their previous version
					int entity_type = qent.ParseNext(rawdata, ref pos);
					remove_entities.Add(qent.id);
					if (entity_type == 1) //T_LINE
						Th_AddSourceEdge(qent, rawdata);
				}

				List<FaceEdgeDefinition> feds = cdef.face_edge_definitions;
				int start_offset = 0;
				int end_offset = feds.Count;
				while (start_offset < end_offset && !remove_entities.Contains(feds[start_offset].entity_id))
					++start_offset; //we can keep the first k elements
				// Stable compaction: ids [a, b, c, d] with b and d removed leave [a, c] and
				// removes [1, 3], logged with old size 4.
				List<int> removes = new List<int>();
				for (int i = start_offset; i < end_offset; ++i) {
					FaceEdgeDefinition fed = feds[i];
					if (!remove_entities.Contains(fed.entity_id)) {
						feds[start_offset++] = fed; //keep this one
					} else {
						fed.entity_id = 0; //C_COPYREF entities are now invalid and render_hints invalid
						removes.Add(i);
					}
				}
				feds.RemoveRange(start_offset, feds.Count - start_offset);
				if (cdef.text_definitions != null) {
					List<TextDefinition> teds = cdef.text_definitions;
					start_offset = 0;
					int teds_end = teds.Count;
					while (start_offset < teds_end && !remove_entities.Contains(teds[start_offset].entity_id))
						++start_offset;
					for (int i = start_offset; i < teds_end; ++i) {
						TextDefinition ted = teds[i];
						if (!remove_entities.Contains(ted.entity_id))
							teds[start_offset++] = ted;
						else
							ted.entity_id = 0;
					}
					teds.RemoveRange(start_offset, teds.Count - start_offset);
				}
				// Without an earlier version there is nothing for groups to match, so no log is
				// kept.
				if (old_version != null)
					record_add_entities.Add(old_version, new UpdateCDef {
						old_size = end_offset, new_version = cdef.face_edge_definitions_version, removes = removes
					});
			} else {
				pos = start_pos;
				while (pos < rawdata.Length)
					if (qent.ParseNext(rawdata, ref pos) == 1) //T_LINE
						Th_AddSourceEdge(qent, rawdata);
				// A full build discards every subgroup, definition and text, so group definition
				// objects are reused only on the incremental path.
				cdef.subgroups.Clear();
				cdef.face_edge_definitions = new List<FaceEdgeDefinition>();
				cdef.text_definitions = null;
			}
			stat_gdefbytes += rawdata.Length;
			Dictionary<int, string[]> attrs = null;
			if (dyncomps != null && dyncomps.Length != 0) {
				attrs = new Dictionary<int, string[]>();
				foreach (var dc in dyncomps)
					attrs[dc.id] = dc.attrs;
			}
			pos = start_pos;
			while (pos < rawdata.Length) {
				if (shutdown)
					return;
				string[] my_attrs;
				int entity_type = qent.ParseNext(rawdata, ref pos);
				switch (entity_type) {
				// A face whose loop is too short or names an unknown edge throws
				// KeyNotFoundException and is skipped with a warning.
				case 5: //T_FACE
					FaceDefinition fdef;
					try {
						fdef = Th_BuildFaceDefinition(rawdata, qent);
					} catch (KeyNotFoundException ) {
						Debug.LogWarning("Bogus face, or missing edges of face");
						continue;
					}
					NativeTransform.Apply(cdef, fdef);
					cdef.face_edge_definitions.Add(fdef);
					stat_fdefs++;
					break;
				// Entries: 0 child definition id, 1 material index, the transform from 2, optional
				// data from 18. Flags: 32 component instance, 64 extended animation, 128 layer
				// index, 256 locked, 512 extra flags whose bits 0 and 1 turn off casting and
				// receiving shadows.
				case 3: //T_INSTANCE
					int cdef_id = qent.ExtractInt(rawdata, 0);
					SourceMaterial material = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 1));
					Matrix4x4d matrix = QCommand.Matrix(qent.ExtractTransform(rawdata, 2));
					NativeTransform.Apply(cdef, ref matrix);
					ComponentDefinition cdef2 = Th_FindCDef(cdef_id);
					cdef2.is_component_instance = (qent.flags & 32) != 0;
					NativeTransform.ApplyReversed(cdef2, ref matrix); //apply native transforms *before* applying animations
					GroupDefinition.Animation animation = null;
					int idx = 18;

					// Variable at 18, then current, minimum and maximum at 19 to 21, scaled by
					// 0.0254 for variables below 3. Entries 22 to 24 add speed and easing; entry
					// 25 gives a sequence length n, used only when at least 3 and all n values are
					// present, and the optional fields then start at 26 + n. Without entry 25, idx
					// stays -1 and layer and extra flags are not read.
					if ((qent.flags & 64) != 0) { //extended animation
						idx = -1;  // skip optional params if present
						GroupDefinition.Animation.EVariable id = (GroupDefinition.Animation.EVariable)qent.ExtractInt(rawdata, 18);
						double scaler = (int)id < 3 ? 0.0254 : 1;
						animation = new GroupDefinition.Animation {
							variable = id,
							current = qent.ExtractDouble(rawdata, 19) * scaler,
							minimum = qent.ExtractDouble(rawdata, 20) * scaler,
							maximum = qent.ExtractDouble(rawdata, 21) * scaler,
						};
						if (qent.num_entries >= 25) {
							// extended params for a smoother movement.
							float speed = (float)qent.ExtractDouble(rawdata, 22);
							float ease_in = (float)qent.ExtractDouble(rawdata, 23);
							float ease_out = (float)qent.ExtractDouble(rawdata, 24);
							animation.speed = speed;
							animation.ease_in = ease_in;
							animation.ease_out = ease_out;
						}
						if (qent.num_entries >= 26) {
							// extended params for stepping among a sequence of values.
							int n = qent.ExtractInt(rawdata, 25);
							if (n >= 3
								&& (n <= qent.num_entries - 26)) {
								float[] seq = new float[n];
								for (int i= 0; i < n; ++i)
									seq[i] = (float)(qent.ExtractDouble(rawdata, 26 + i) * scaler);
								animation.sequence = seq;
							}
							// n = 3 puts the sequence at 26 to 28 and a flagged layer index at 29.
							idx = 26 + n;
						}
					}

					int layer_index = -1;
					if (idx != -1 && (qent.flags & 128) != 0) //has layer index
						layer_index = qent.ExtractInt(rawdata, idx++);
					int extra_flags = 0;
					if (idx != -1 && (qent.flags & 512) != 0) //has extra flags
						extra_flags = qent.ExtractInt(rawdata, idx++);
					bool optsC = (extra_flags & 1) != 0; //no casts shadows
					bool optsR = (extra_flags & 2) != 0; //no receives shadows
					GroupDefinition gdef;
					// A group definition is reused only if child definition, matrix, material and
					// shadow options all match, which lets its existing child groups survive the
					// rebuild; animation, lock, layer and attributes are refreshed either way.
					if (cdef.subgroups.TryGetValue(qent.id, out gdef) && gdef.cdef == cdef2 && gdef.original_matrix == matrix && gdef.material == material && gdef.no_casts_shadows==optsC && gdef.no_receives_shadows==optsR)
						{} //these are the same gdef, keep it (C_COPYREF)
					else {
						gdef = new GroupDefinition {
							group_id = qent.id,
							cdef = cdef2,
							original_matrix = matrix,
							material = material,
							no_casts_shadows = optsC,
							no_receives_shadows = optsR,
						};
						stat_gdefs++;
						cdef.subgroups[qent.id] = gdef;
					}
					gdef.animation = animation;
					gdef.locked = (qent.flags & 256) != 0;
					gdef.group_layer = layer_index;
					if (attrs == null || !attrs.TryGetValue(qent.id, out my_attrs)) my_attrs = null;
					gdef.SetAllDynCompAttrs(my_attrs);
					break;
				// Image reference: material at 0, transform from 1, optional layer and extra flags
				// from 17. The group points to an image definition holding one quad of the
				// material's width_meters by height_meters in the y = 0 plane with normal -y; its
				// cookie is set to got data so the walk builds it at once instead of waiting for a
				// request.
				case 4: //T_XREF
					material = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 0));
					matrix = QCommand.Matrix(qent.ExtractTransform(rawdata, 1));
					NativeTransform.Apply(cdef, ref matrix);
					idx = 17;
					layer_index = -1;
					if ((qent.flags & 128) != 0) //has layer index
						layer_index = qent.ExtractInt(rawdata, idx++);
					extra_flags = 0;
					if ((qent.flags & 512) != 0) //has extra flags
						extra_flags = qent.ExtractInt(rawdata, idx++);
					optsC = (extra_flags & 1) != 0;
					optsR = (extra_flags & 2) != 0;
					// Reused when the existing definition is already an image with the same
					// matrix, material and shadow options.
					if (cdef.subgroups.TryGetValue(qent.id, out gdef) && gdef.cdef.is_image && gdef.original_matrix == matrix && gdef.material == material && gdef.no_casts_shadows==optsC && gdef.no_receives_shadows==optsR) {}
					else {
						gdef = new GroupDefinition {
							group_id = qent.id,
							cdef = Th_FindCDef(null),
							original_matrix = matrix,
							material = material,
							no_casts_shadows = optsC,
							no_receives_shadows = optsR,
						};
						cdef.subgroups[qent.id] = gdef;
					}
					gdef.group_layer = layer_index;
					gdef.material = Th_GetMaterialFromIndex(-1); //HACK (must not be TranslucentWithTexture)
					Vector3d[] v = new Vector3d[4] {
						new Vector3d(0,0,0), new Vector3d(0,0,material.height_meters),
						new Vector3d(material.width_meters,0,material.height_meters), new Vector3d(material.width_meters,0,0)
					};
					byte[] b = new byte[4] {1,1,1,1};
					FaceDefinition.Loop loop = new FaceDefinition.Loop(v, b, null);
					VRSketch4.AffineSpace.Plane plane = VRSketch4.AffineSpace.Plane.FromPointAndNormal(v[0], new Vector3d(0, -1, 0));
					FaceDefinition x = new FaceDefinition(1, loop, null, plane, material, material);
					x.uv2 = x.uv1 = new Vector3[4] {
						new Vector3(0, 0, 1), new Vector3(39.37008f, 0, 0),
						new Vector3(0, 39.37008f, 0), new Vector3(0, 39.37008f, 0)
					};
					gdef.cdef.face_edge_definitions = new List<FaceEdgeDefinition> { x };
					gdef.cdef.is_image = true;
					gdef.cdef._build_flag.cookie = cookie_got_data;
					break;
				case 6: //T_TEXT
					var tdef = Th_BuildTextDefinition(rawdata, qent);
					if (cdef.text_definitions == null)
						cdef.text_definitions = new List<TextDefinition>();
					NativeTransform.Apply(cdef, tdef);
					cdef.text_definitions.Add(tdef);
					// Set on the shared geometry once any text note has been parsed.
					geometry.any_text_note = true;
					break;
				case 7: //T_MESH
					Th_BuildFullMesh(cdef, rawdata, qent);
					break;
				case 8: //T_POLYLINE
					Th_BuildPolyline(cdef, rawdata, qent);
					break;
				}
			}
			// Runs after all faces because Th_ExtractLoop marks edges used in faces; the resulting
			// edge definitions come after the faces in the list.
			foreach (var kv in source_edges)
				if (!kv.Value.used_in_face && !kv.Value.hidden) { //no need to render faded-out stuff
					var edef = Th_BuildEdgeDefinition(kv.Key, kv.Value);
					NativeTransform.Apply(cdef, edef);
					cdef.face_edge_definitions.Add(edef);
					stat_edefs++;
				}
			source_edges = null;
			// Records the build kind for Th_ChangeVisibility and the deferred texture update
			// check.
			components_updated[cdef] = incremental;
		}

		/// <summary>
		/// Header: (tag, byte size) pairs ending with tag 0; a tag counts only with its expected
		/// size, its offset being the sum of sizes before it. Position 24, edge 1 and texcoords 8
		/// give offsets 0, 24, 25 and stride 33. Then a vertex count, that many vertices of stride
		/// bytes, and front and back material indices. Every three vertices form a triangle, and a
		/// remainder is ignored.
		/// </summary>
		private void Th_BuildFullMesh(ComponentDefinition cdef, byte[] rawdata, QEntity qent) {
			int byte_index = 0;
			int count = 0, ofs_position = -1, ofs_edge = -1, ofs_texcoords = -1, ofs_texcoords_back = -1, ofs_normal = -1;
			while (true) {
				byte item = qent.ExtractRawByte(rawdata, byte_index++);
				if (item == 0)
					break;
				int size = qent.ExtractRawByte(rawdata, byte_index++);
				switch (item) {
				case B_POSITION:
					if (size == 8*3) ofs_position = count;
					break;
				case B_EDGE:
					if (size == 1) ofs_edge = count;
					break;
				case B_TEXCOORDS:
					if (size == 8) ofs_texcoords = count;
					break;
				case B_TEXCOORDS_BACK:
					if (size == 8) ofs_texcoords_back = count;
					break;
				case B_NORMAL:
					if (size == 4) ofs_normal = count;
					break;
				}
				count += size;
			}
			if (ofs_position < 0) {
				Debug.LogWarning("unsupported vertex position in T_MESH");
				return; //need the position
			}

			int stride = count;

			MeshVertex ExtractMeshVertex() {
				//stride: byte size of this vertex (already passed the 0 terminator)
				//ofs_position: position of ExtractVector3 position within the vertex
				//ofs_edge: position of edge visibility magic number
				//ofs_texcoords: position of texture v2,v2 coordinates
				MeshVertex vertex = new MeshVertex { edge = 1 };
				Vector3d pos = qent.ExtractRawVec3d(rawdata, byte_index + ofs_position);
				pos *= 0.0254;
				vertex.position = new Vector3d(pos.x, pos.z, pos.y);
				if (ofs_edge >= 0) {
					int edge = qent.ExtractRawByte(rawdata, byte_index + ofs_edge);
					if ((edge & 1) != 0) vertex.edge = 0; //edge is only visible on one side
				}
				if (ofs_texcoords >= 0)
					vertex.texcoords = qent.ExtractRawVec2(rawdata, byte_index + ofs_texcoords);
				if (ofs_texcoords_back >= 0)
					vertex.texcoords_back = qent.ExtractRawVec2(rawdata, byte_index + ofs_texcoords_back);
				if (ofs_normal >= 0)
					vertex.packed_normal = FaceDefinition.Loop.ImportPackedNormalFromRhino(qent.ExtractRawUInt(rawdata, byte_index + ofs_normal));
				return vertex;
			}

			// Seeded with 1 on first use, so the z-shift guesses come in the same order for the
			// same sequence of meshes.
			if (random_counter_meshes == null)
				random_counter_meshes = new System.Random(1);

			int faces = qent.ExtractRawInt(rawdata, byte_index);
			byte_index += 4;
			// The product is computed in 64 bits, so a huge count cannot overflow past the check.
			if (faces < 0 || (long)stride * faces > rawdata.Length) {
				Debug.LogWarning("invalid face count in T_MESH");
				return;
			}

			int triangles = faces / 3;

			int byte_index2 = byte_index + stride * faces;
			int index_material1 = qent.ExtractRawInt(rawdata, byte_index2);
			byte_index2 += 4;
			int index_material2 = qent.ExtractRawInt(rawdata, byte_index2);
			byte_index2 += 4;

			SourceMaterial material1 = Th_GetMaterialFromIndex(index_material1);
			SourceMaterial material2 = Th_GetMaterialFromIndex(index_material2);
			if (!material1.has_texture && !material2.has_texture)
				ofs_texcoords = ofs_texcoords_back = -1; //pre-check shared by all triangles

			// One shift value shared by every triangle of this mesh.
			byte shifts = (byte)HugeSketch._GuessZShifts(random_counter_meshes);
		
			for (int i = 0; i < triangles; ++i) {
				MeshVertex mesh0 = ExtractMeshVertex();
				byte_index += stride;
				MeshVertex mesh1 = ExtractMeshVertex();
				byte_index += stride;
				MeshVertex mesh2 = ExtractMeshVertex();
				byte_index += stride;

				Vector3d v1 = mesh0.position;
				Vector3d v2 = mesh1.position;
				Vector3d v3 = mesh2.position;

				// Zero-area triangles are dropped, though stat_fdefs below still counts every
				// triangle.
				Vector3d normal = Vector3d.Cross(v3 - v1, v2 - v1);
				if (normal == Vector3d.zero)
					continue;
				normal = normal.normalized;
				uint[] packed_normals = null;
				if (ofs_normal >= 0) //precomputed normals
					packed_normals = new uint[] { mesh0.packed_normal, mesh1.packed_normal, mesh2.packed_normal };
				FaceDefinition.Loop loop = new FaceDefinition.Loop(new Vector3d[] { v1, v2, v3 }, new byte[] { mesh0.edge, mesh1.edge, mesh2.edge }, packed_normals);
				VRSketch4.AffineSpace.Plane plane = VRSketch4.AffineSpace.Plane.FromPointAndNormal(v1, normal);
				FaceDefinition face = new FaceDefinition(qent.id, loop, null, plane, material1, material2);
				//HACK: MakeGeometries uses list index to compute other shifts; would be ignored if we pass custom_mesh
				face._hs_face_zshift = shifts;
				if (ofs_texcoords >= 0) {//x and y texture coords are stored the other way round
					// Rows [1, x, y, z] for the three vertices and a fourth point one unit along
					// the normal; the inverse turns texture coordinates at those points into an
					// affine function, the fourth point reusing vertex 0's coordinates so the
					// texture is constant along the normal.
					Vector3d v4 = v1 + plane.normal;
					Matrix4x4d m1 = new Matrix4x4d {
						m00 = 1, m01 = v1.x, m02 = v1.y, m03 = v1.z,
						m10 = 1, m11 = v2.x, m12 = v2.y, m13 = v2.z,
						m20 = 1, m21 = v3.x, m22 = v3.y, m23 = v3.z,
						m30 = 1, m31 = v4.x, m32 = v4.y, m33 = v4.z,
					};
					m1 = Matrix4x4d.Inverse(m1);
					Vector3d o, ptx, pty, ptz;
					UVQFromTexcoords(mesh0.texcoords, mesh1.texcoords, mesh2.texcoords, out o, m1, out ptx, out pty, out ptz);
					if (material1.has_texture)
						face.uv1 = new Vector3[4] { ScaleByMaterialSize(material1, o), ScaleByMaterialSize(material1, ptx), ScaleByMaterialSize(material1, pty), ScaleByMaterialSize(material1, ptz) };
					if (material2.has_texture) {//texcoords_back must be provided
						// Without back coordinates the front results in o, ptx, pty and ptz are
						// reused.
						if (ofs_texcoords_back >= 0)
							UVQFromTexcoords(mesh0.texcoords_back, mesh1.texcoords_back, mesh2.texcoords_back, out o, m1, out ptx, out pty, out ptz);
						face.uv2 = new Vector3[4] { ScaleByMaterialSize(material2, o), ScaleByMaterialSize(material2, ptx), ScaleByMaterialSize(material2, pty), ScaleByMaterialSize(material2, ptz) };
					}
				}
				NativeTransform.Apply(cdef, face);
				cdef.face_edge_definitions.Add(face);
			}
			stat_fdefs += triangles;
		}

		private System.Random random_counter_meshes;
		public uint counter_ggeoms;

		/// <summary>
		/// Entry 0 is a point count, followed by points of three entries each. A positive count
		/// pairs points into separate edges: 4 points give (p0, p1) and (p2, p3). A negative count
		/// makes inc 0, so every point after the first forms an edge with the previous one: -4
		/// gives three connected edges.
		/// </summary>
		private void Th_BuildPolyline(ComponentDefinition cdef, byte[] rawdata, QEntity qent) {
			int count = qent.ExtractInt(rawdata, 0);
			bool separate = count < 0;
			if (separate) count = -count;
			int inc = separate ? 0 : 1;
			int pos = 1;
			var prev = Vector3d.zero;
			for (int i = 0; i < count; ++i) {
				var next = qent.ExtractVector(rawdata, pos); pos += 3;
				if (i > 0 && (i & inc) == inc) {
					var edef = new EdgeDefinition(qent.id, prev, next);
					NativeTransform.Apply(cdef, edef);
					cdef.face_edge_definitions.Add(edef);
					stat_edefs++;
				}
				prev = next;
			}
		}

		/// <summary>
		/// The curve flag selects the curve edge type; both keep the entity id and end points.
		/// </summary>
		private EdgeDefinition Th_BuildEdgeDefinition(int edge_id, SourceEdge euse) {
			if (euse.curve)
				return new EdgeCurveDefinition(edge_id, euse.pos1, euse.pos2);
			else
				return new EdgeDefinition(edge_id, euse.pos1, euse.pos2);
		}

		/// <summary>
		/// Entries 0 to 2 hold the normal, 3 and 4 the front and back material indices, texture
		/// data follows from 5, and loops start at the first loop position; the first loop's first
		/// point places the plane. After the loops an optional custom mesh may follow: vertex
		/// count, triangle count, points of three entries each and three indices per triangle.
		/// </summary>
		private FaceDefinition Th_BuildFaceDefinition(byte[] rawdata, QEntity qent) {
			// define a single face (triangle or quad) or planar face (general polygon with TNEF)
			int pos = qent.GetFirstLoopPosition();
			FaceDefinition.Loop loop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref pos, out bool endlist));
			FaceDefinition.Loop[] extra_loops = null;
			if (!endlist) {
				List<FaceDefinition.Loop> extra_loops2 = new List<FaceDefinition.Loop>();
				while (!endlist) {
					FaceDefinition.Loop extraloop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref pos, out endlist));
					extra_loops2.Add(extraloop);
				}
				extra_loops = extra_loops2.ToArray();
			}
			Vector3d normal = qent.ExtractVector_NoScale(rawdata, 0);
			normal = normal.normalized;
			VRSketch4.AffineSpace.Plane plane = VRSketch4.AffineSpace.Plane.FromPointAndNormal(loop[0], normal);
			var material1 = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 3));
			var material2 = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 4));
			Debug.Assert(qent.id != 0);
			FaceDefinition fdef = new FaceDefinition(qent.id, loop, extra_loops, plane, material1, material2);
			int offs = 5;
			double[] uv1 = qent.ExtractUVs(rawdata, ref offs, 32);
			QCommand.UVList(uv1, out fdef.uv1, material1);
			double[] uv2 = qent.ExtractUVs(rawdata, ref offs, 64);
			QCommand.UVList(uv2, out fdef.uv2, material2);
			pos = qent.IndexFromLoopPos(pos);
			if (qent.num_entries > pos + 2) {
				int nv = qent.ExtractInt(rawdata, pos++);
				if (nv > 0) {
					int nt = qent.ExtractInt(rawdata, pos++);
					long available = (long)qent.num_entries - pos;
					// Accepted only when both counts fit in the remaining entries: with 20 left, 4
					// points take 12, leaving room for at most 2 triangles.
					if (nv <= available / 3 && nt >= 0 && nt <= (available - 3L * nv) / 3) {
						var mesh = new FaceDefinition.CustomMesh {
							points = new Vector3[nv],
							triangles = new int[nt * 3]  // of ints
						};
						for (int i = 0; i < nv; ++i) {
							mesh.points[i] = (Vector3)qent.ExtractVector(rawdata, pos);
							pos += 3;
						}
						for (int i = 0; i < (nt * 3); ++i)
							mesh.triangles[i] = qent.ExtractInt(rawdata, pos++);
						fdef.custom_mesh = mesh;
					}
				}
			}
			return fdef;
		}

		/// <summary>
		/// Entries 0 to 5 hold two points, 6 a character count clamped to the entries left, and
		/// each following entry one Unicode code point. Flags: without 32 there is no leader; with
		/// it, 128 picks a dot, else 64 an arrow, else no arrow; 256 marks sound.
		/// </summary>
		private TextDefinition Th_BuildTextDefinition(byte[] rawdata, QEntity qent) {
			var v1 = qent.ExtractVector(rawdata, 0);
			var v2 = qent.ExtractVector(rawdata, 3);
			int count = qent.ExtractInt(rawdata, 6);
			count = Math.Max(0, Math.Min(count, qent.num_entries - 7));
			var sb = new StringBuilder(count + 6);
			for (int p = 0; p < count; ++p) {
				int ucc = qent.ExtractInt(rawdata, 7+p);
				sb.Append(char.ConvertFromUtf32(ucc));
			}
			TextDefinition.Style style;
			if ((qent.flags & 32) == 0) //leader
				style = TextDefinition.Style.NoLeader;
			else if ((qent.flags & 128) != 0) //dot
				style = TextDefinition.Style.Dot;
			else if ((qent.flags & 64) != 0) //arrow
				style = TextDefinition.Style.Arrow;
			else
				style = TextDefinition.Style.NoArrow;
			return new TextDefinition { entity_id = qent.id, v1 = v1, v2 = v2, text = sb.ToString(), style = style,
				has_sound = ((qent.flags & 256) != 0),
			};
		}
			

		/// <summary>
		/// Indices are shifted by one so -1 maps to slot 0, and 4 reads slot 5. Out-of-range or
		/// empty slots fall back to slot 0 without counting usage; found materials have usage_count
		/// incremented.
		/// </summary>
		private SourceMaterial Th_GetMaterialFromIndex(int index) {
			index++; //accommodate -1 to \current\
			if (index < 0 || index >= srcmaterials.Length || srcmaterials[index] == null)
				return srcmaterials[0]; //return \current\
			var material = srcmaterials[index];
			material.usage_count++;
			return material;
		}

		/// <summary>
		/// Each signed id picks an edge: non-negative uses its pos1 as the loop point, negative its
		/// pos2. visible gets 1 for hidden or soft, bit 2 for smooth, bit 4 for curve, and stays
		/// null when no edge needs one. A smooth edge stores normal1 and normal2 on slots i and the
		/// next one with wrap, swapped when reversed; running from the last edge down, a slot
		/// shared by two smooth edges keeps the lower-indexed edge's value.
		/// </summary>
		private FaceDefinition.Loop Th_ExtractLoop(int[] edges) {
			//edges is a list of + and - numbers, indexing into source_edges
			if (edges.Length < 2)
				throw new KeyNotFoundException("bogus loop");
			
			Vector3d[] points = new Vector3d[edges.Length];
			byte[] visible = null;
			uint[] packed_normals = null;
			for (int i = edges.Length-1; i >= 0; --i) {
				int edge = edges[i];
				Vector3d pos;
				SourceEdge euse;
				if (edge >= 0) {
					euse = source_edges[edge];
					pos = euse.pos1;
				} else {
					edge = -edge;
					euse = source_edges[edge];
					pos = euse.pos2;
				}
				points[i] = pos;
				if (euse.hidden | euse.soft) {
					if (visible == null)
						visible = new byte[edges.Length];
					visible[i] = 1; //soft or hidden edge
				}
				if (euse.smooth) {
					if (visible == null)
						visible = new byte[edges.Length];
					visible[i] |= 2; //smooth edge, normals present
					if (packed_normals == null)
						packed_normals = new uint[edges.Length];
					int j1 = i, j2 = i;
					if (edges[i] >= 0) j2 = j2 == packed_normals.Length - 1 ? 0 : j2 + 1; else j1 = j1 == packed_normals.Length - 1 ? 0 : j1 + 1;
					packed_normals[j1] =  FaceDefinition.Loop.PackNormal(euse.normal1);
					packed_normals[j2] =  FaceDefinition.Loop.PackNormal(euse.normal2);
				}
				if (euse.curve) {
					if (visible == null)
						visible = new byte[edges.Length];
					visible[i] |= 4; //curve
				}
				// SourceEdge is a struct, so the used_in_face change must be written back into the
				// map for the unused-edge pass to see it.
				euse.used_in_face = true;
				source_edges[edge] = euse;
			}
			return new FaceDefinition.Loop(points, visible, packed_normals);
		}


		/// <summary>
		/// Negative operation codes for queue_bvhtree; zero or more means an add.
		/// </summary>
		private const int UPDATEBVH_DONE = -1, UPDATEBVH_REMOVE = -2, UPDATEBVH_FINISH = -3;
		/// <summary>
		/// Handles one message at a time under the BVH write lock: DONE reports completion to the
		/// splash screen, FINISH ends the thread, REMOVE takes objects out of the tree, and an add
		/// goes to Th_AddBVHTree together with any adds queued right behind it.
		/// </summary>
		private void Th_UpdateBVHTree() {
			var pending_adds = new List<UpdateBVHTree>();
			System.Random rand = new System.Random();
			num_groups_processed = 0;
			var rwlock = geometry._bvhtree_rwlock;
			while (!shutdown) {
				UpdateBVHTree update = queue_bvhtree.BlockDequeue();
				rwlock.EnterWriteLock();
				try {
					switch (update.operation) {
					case UPDATEBVH_DONE:
						splash_screen.Th_BVHTreeComplete();
						break;
					case UPDATEBVH_FINISH:
						return;
					case UPDATEBVH_REMOVE:
						// Objects leave in a scattered order: start at a random slot, remove it by
						// moving the last live entry there, then jump to 2*idx+1 wrapped into the
						// shrinking range. Count 4, idx 1: remove slot 1, count 3, idx 3 wraps to
						// 0; remove slot 0, idx 1; remove slot 1, idx 3 wraps to 0; remove slot 0.
						AbstractGeometry[] r_arr = update.rendered_geoms;
						int count = r_arr.Length;
						int idx = rand.Next(count);
						while (count > 0) {
							while (idx >= count)
								idx -= count;
							var geom = r_arr[idx];
							if (geom != null)
								bvh_tree.RemoveObject(geom);
							r_arr[idx] = r_arr[--count];
							idx = idx * 2 + 1;
						}
						break;
					default:
						pending_adds.Add(update);
						//as we work on this thread, we might as well try to process more stuff
						Th_AddBVHTree(pending_adds, rand);
						break;
						
					}
				} finally {
					rwlock.ExitWriteLock();
				}
			}
		}
		/// <summary>
		/// Entered and left holding the BVH write lock. Each round pulls every add waiting at the
		/// head of the queue, stopping at the first control message so removes and DONE keep their
		/// place, takes one pending add at random by swap-removal and inserts only its entries from
		/// index operation on. Between rounds the lock is released and retaken so readers can get
		/// in; it returns once nothing is pending or on shutdown.
		/// </summary>
		private void Th_AddBVHTree(List<UpdateBVHTree> pending_adds, System.Random rand) {
			var adder = new BVH.BVH.ObjectsAdder(bvh_tree);
			var rwlock = geometry._bvhtree_rwlock;
			while (true) {
				UpdateBVHTree update;
				while (queue_bvhtree.TryPeek(out update) && update.operation >= 0)
					pending_adds.Add(queue_bvhtree.BlockDequeue());
				
				int idx = rand.Next(pending_adds.Count);
				update = pending_adds[idx];
				pending_adds[idx] = pending_adds[pending_adds.Count-1];
				pending_adds.RemoveAt(pending_adds.Count-1);
				
				Debug.Assert(update.operation >= 0);
				AbstractGeometry[] rendered_geoms = update.rendered_geoms;
				int n = rendered_geoms.Length - update.operation;
				adder.AddObjects(n, i => rendered_geoms[update.operation + i]);
				// Progress estimate: groups inserted since this thread started against groups
				// queued this cycle.
				splash_screen.Th_SetBVHTreeEstimate(++num_groups_processed, num_groups);
				
				if (pending_adds.Count == 0 || shutdown)
					return;

				// interleave readers with writer: let other readers acquire the lock
				rwlock.ExitWriteLock();
				rwlock.EnterWriteLock();
			}
		}

		/// <summary>
		/// Reports counters accumulated by every build since this object was created; nothing is
		/// reset here.
		/// </summary>
		public void EmitModelStats() {
			StatEvent.PingCounter("geometry faces", stat_fgeoms);
			StatEvent.PingCounter("geometry edges", stat_egeoms);
			StatEvent.PingCounter("geometry groups", stat_ggeoms);
			StatEvent.PingCounter("model groups", stat_gdefs);
			StatEvent.PingCounter("model faces", stat_fdefs);
			StatEvent.PingCounter("model edges", stat_edefs);
			StatEvent.PingCounter("model group bytes", stat_gdefbytes);
		}

		private long stat_fgeoms;
		private long stat_egeoms;
		private long stat_ggeoms;
		private long stat_gdefs;
		private long stat_fdefs;
		private long stat_edefs;
		private long stat_gdefbytes;


		/// <summary>
		/// im is the inverse vertex matrix from Th_BuildFullMesh. Each output is one row of im
		/// times the texture coordinates at the four points: origin is the texture coordinate at
		/// the model origin, and ptx, pty and ptz its change per unit step along x, y and z. The
		/// third component is the row sum, 1 for origin and 0 for the others, making them a point
		/// and three directions.
		/// </summary>
		private static void UVQFromTexcoords(Vector2 uv0, Vector2 uv1, Vector2 uv2, out Vector3d origin, Matrix4x4d im, out Vector3d ptx, out Vector3d pty, out Vector3d ptz) {
			Vector2 v4 = uv0;
			origin = new Vector3d(im.m00 * uv0.x + im.m01 * uv1.x + im.m02 * uv2.x + im.m03 * v4.x, im.m00 * uv0.y + im.m01 * uv1.y + im.m02 * uv2.y + im.m03 * v4.y, im.m00 * 1 + im.m01 * 1 + im.m02 * 1 + im.m03 * 1);
			ptx = new Vector3d(im.m10 * uv0.x + im.m11 * uv1.x + im.m12 * uv2.x + im.m13 * v4.x, im.m10 * uv0.y + im.m11 * uv1.y + im.m12 * uv2.y + im.m13 * v4.y, im.m10 * 1 + im.m11 * 1 + im.m12 * 1 + im.m13 * 1);
			pty = new Vector3d(im.m20 * uv0.x + im.m21 * uv1.x + im.m22 * uv2.x + im.m23 * v4.x, im.m20 * uv0.y + im.m21 * uv1.y + im.m22 * uv2.y + im.m23 * v4.y, im.m20 * 1 + im.m21 * 1 + im.m22 * 1 + im.m23 * 1);
			ptz = new Vector3d(im.m30 * uv0.x + im.m31 * uv1.x + im.m32 * uv2.x + im.m33 * v4.x, im.m30 * uv0.y + im.m31 * uv1.y + im.m32 * uv2.y + im.m33 * v4.y, im.m30 * 1 + im.m31 * 1 + im.m32 * 1 + im.m33 * 1);
		}

		/// <summary>
		/// Scales x and y by the material's size in inches; z, the point or direction marker, is
		/// left unchanged.
		/// </summary>
		internal static Vector3 ScaleByMaterialSize(SourceMaterial mat, Vector3d input) {
			input.x *= mat.width_inches;
			input.y *= mat.height_inches;
			return (Vector3)input;
		}
	}
}
