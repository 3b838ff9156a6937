/*
 * Gathers up to RESULT_COUNT_MAX vertices, or approximate points on edges, near a hovered target,
 * draws markers for them, and lets the controller step left or right to lock onto one. FindClosest
 * is the per-frame entry point and runs a per-controller CtrlNV state machine. It gets an
 * NVCompute from a small cache, starts it on a background dispatcher and polls it until its
 * NearbyVertices answer is ready. Each frame after that, UpdateAxis picks the nearest point on
 * each side of a screen-right axis, Flash draws the points, and DetectJoystickLeftRight moves the
 * lock between them. ClearCache drops the cached computations and all controller states.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using BaroqueUI;
using BkgndThread;

namespace VRSketch4
{
	public class NearbyVertices
	{
		private readonly List<Vector3d> points;

		/// <summary>
		/// Off means nothing is tracked; HoverVertex means a target is hovered and its neighbours
		/// are computed around it; Locked means the user has stepped to a neighbour, so searches
		/// centre on cur_locked_point.
		/// </summary>
		enum CtrlNVState
		{
			Off,
			HoverVertex,
			Locked,
		}
		enum EMode
		{
			Vertex,
			Edge,
		}
		/// <summary>
		/// Holds one controller's state. scroll_x accumulates touchpad motion until it crosses a
		/// step threshold, and prev_touchpad_x is null until a touch has lasted one frame.
		/// </summary>
		class CtrlNV
		{
			internal CtrlNVState state;
			internal int accept_subgroups;
			internal EMode mode;
			internal Vector3d hover_vertex_or_edge;
			internal Timed.Time hover_start;
			internal Timed.Time hover_most_recent;
			internal Vector3d cur_locked_point;
			internal NVCompute nvcompute;
			internal NearbyVertices nv;
			internal float scroll_x;
			internal float? prev_touchpad_x;
		}

		const int CACHE_LENGTH = 12;
		/// <summary>
		/// A result draws with the GraphicsBuffer in the slot of the same index, so buffers are
		/// reused per slot and are not released by ClearCache.
		/// </summary>
		private static readonly NVCompute[] cache = new NVCompute[CACHE_LENGTH];
		private static readonly GraphicsBuffer[] graphic_buffers = new GraphicsBuffer[CACHE_LENGTH];
		private static bool cache_is_empty = false;

		class NVCompute
		{
			/// <summary>
			/// Taken from an increasing counter, so the lowest generation in the cache is the
			/// oldest entry and is the first to be evicted.
			/// </summary>
			public ulong generation;

			public Geometry geometry;
			public Vector3d center;
			public int accept_subgroups;
			public EMode mode;
			public int cache_index;

			private static ulong NEXT_GENERATION = 0;
			public NVCompute()
			{
				ulong generation = NEXT_GENERATION;
				++NEXT_GENERATION;
				this.generation = generation;
			}

			public bool started;
			/// <summary>
			/// Written once by the worker thread and read by TryGetAnswer on the main thread; it
			/// stays null until the computation finishes.
			/// </summary>
			private volatile NearbyVertices th_answer;

			private static Dispatcher dispatcher = new Dispatcher();

			private static NVCompute previous_scheduled_nvcompute;

			private void Th_Compute()
			{
				var selection = SceneLoader.Get<Selection>();
				var points_heap = new BVH.HeapQ<Vector3d>();

				using (var bvh_a = geometry.WaitBVHAccess())
				{
					const int RESULT_COUNT_MAX = NearbyVertices.RESULT_COUNT_MAX;

					float dmin = (float)selection.DistanceVertexMin();
					float emax = dmin * 1.5f;
					float dmin2 = dmin * dmin;

					Vector3d position = center;
					// Offset by small fractions of emax; only the edge weighting in one_edge
					// measures from this shifted position.
					Vector3d position_randomly_tweaked = position + new Vector3d(emax * 0.03391f, emax * 0.02312f, emax * 0.017398f);
					Vector3 pt1 = position;

					// Keys are negated squared distances. Once the heap holds RESULT_COUNT_MAX
					// entries, PushPop evicts by first key, and locator reads the negated first
					// key as the farthest kept distance and uses it as the new search bound.
					void Test(float distance2, Vector3d point)
					{
						if (points_heap.Count < RESULT_COUNT_MAX)
							points_heap.Push(-distance2, point);
						else
							points_heap.PushPop(-distance2, point);
					}

					// Updated by locator before each leaf is scanned, so one_vertex and one_edge
					// reject points beyond the current bound.
					float _cur_dmin2 = dmin2;

					void one_vertex(Vector3d vertex)
					{
						var distance2 = (float)(position - vertex).sqrMagnitude;
						if (distance2 < _cur_dmin2)
							Test(distance2, vertex);
					}

					void one_edge(SymEdge edge)
					{
						double distance2 = position.DistanceToSegment2(edge.v1, edge.v2);
						if (distance2 < _cur_dmin2)
						{
							// The point lies at the fraction (emax+d1)/(emax+d1+emax+d2) from v1,
							// where d1 and d2 are the endpoint distances. With emax=1, d1=0 and
							// d2=2 it sits a quarter of the way from v1; equal distances give the
							// midpoint. Since emax is positive, the point never lands exactly on
							// an endpoint.
							Vector3d v1 = edge.v1, v2 = edge.v2;

							double _emax = emax + Vector3d.Distance(position_randomly_tweaked, v1);
							double _emin = emax + Vector3d.Distance(position_randomly_tweaked, v2);
							double relative = _emax / (_emax + _emin);
							Vector3d approximate_point = Vector3d.LerpUnclamped(v1, v2, relative);
							var approximate_distance2 = (float)(position - approximate_point).sqrMagnitude;
							Test(approximate_distance2, approximate_point);
						}
					}

					// For a geometry leaf it collects candidates and returns the new bound, which
					// is infinity until the heap is full. For any other node it returns the
					// squared distance from its box to the centre, used for pruning.
					float locator(BVH.BVHNodeBase node, float current_dmin2)
					{
						if (node is AbstractGeometry abs_geom)
						{
							_cur_dmin2 = current_dmin2;

							if (this.mode == EMode.Vertex)
							{
								// 0 accepts only groups active themselves, 32 accepts groups
								// active recursively, and 64 or 96 accept any group. Edge mode
								// below always requires is_active_self.
								bool result = accept_subgroups switch
								{
									0 => abs_geom.group_geom.is_active_self,
									32 => abs_geom.group_geom.is_active_rec,
									_ => true,
								};
								if (result)
									abs_geom.ForEachVertex(one_vertex);
							}
							else
							{
								if (abs_geom.group_geom.is_active_self)
									abs_geom.GetFaceEdgeDefinition().ForEachEdge(one_edge, ignore_internal_edges: true);
							}
							return points_heap.Count >= RESULT_COUNT_MAX ? -points_heap.FirstKey : Mathf.Infinity;
						}
						else
						{
							return node.bbox.SqrDistance(pt1);
						}
					}

					bvh_a.Locate(dmin2, locator);
				}

				// results are in points_heap with negative distance2
				// we need to mix identical points, as we can easily find them: they appear consecutively
				var result_points = new List<Vector3d>();
				// Points whose distance is within SMALLER_EPSILON of the last kept point are
				// checked only against the run of points kept since the distance last changed. A
				// point within 1e-6 of one of them (squared 1e-12) is dropped as a duplicate.
				// previous_d starts at infinity, so the first point always opens a new run.
				float previous_d = Mathf.Infinity;
				int last_same_as_previous_index = 0;
				while (!points_heap.Empty)
				{
					var(neg_d, pt) = points_heap.PopItem();
					var d = -neg_d;
					bool ignore_this_point = false;
					if (previous_d - d < SMALLER_EPSILON)
					{
						for (int i = result_points.Count - 1; i >= last_same_as_previous_index; i--)
							if (Vector3d.Distance2(pt, result_points[i]) < 0.000_000_000_001f)
							{
								ignore_this_point = true;
								break;
							}
					}
					else
						last_same_as_previous_index = result_points.Count;
					if (!ignore_this_point)
					{
						previous_d = d;
						result_points.Add(pt);
					}
				}

				// cache_index is passed along so that drawing reuses this slot's GraphicsBuffer.
				th_answer = new NearbyVertices(result_points, cache_index);
			}

			public void Start()
			{
				if (!started)
				{
					// When Schedule outputs a ThreadStart, the previously scheduled computation is
					// marked not started, so its next Start call schedules it again.
					dispatcher.Schedule(Th_Compute, out ThreadStart ts);
					if (ts != null)
						previous_scheduled_nvcompute.started = false;
					previous_scheduled_nvcompute = this;
					started = true;
				}
			}

			public bool TryGetAnswer(out NearbyVertices nv)
			{
				nv = th_answer;
				return nv != null;
			}
		}

		public static void ClearCache()
		{
			if (!cache_is_empty)
			{
				Array.Clear(cache, 0, CACHE_LENGTH);
				cache_is_empty = true;
			}
			// Setting ctrl_nvs to null makes every controller restart from a fresh state.
			ctrl_nvs = null;
		}
		/// <summary>
		/// Returns the cached computation for an exactly equal centre, filter and mode, whether it
		/// is finished or still pending. Slots fill from the front, so the first empty slot ends
		/// the search. When all twelve slots hold other queries, the lowest generation is replaced.
		/// </summary>
		private static NVCompute GetNVCompute(Vector3d center, int accept_subgroups, EMode mode)
		{
			for (int i = 0; i < CACHE_LENGTH; i++)
			{ 
				if (cache[i] == null)
				{
					return _MakeNearbyVertices(i, center, accept_subgroups, mode);
				}
				
				if (cache[i].center == center
					&& cache[i].accept_subgroups == accept_subgroups
					&& cache[i].mode == mode)
					return cache[i];
			}
			int mini = 0;
			ulong minug = ulong.MaxValue;
			for (int i = 0; i < CACHE_LENGTH; i++)
				if (cache[i].generation < minug)
				{
					mini = i;
					minug = cache[i].generation;
				}
			return _MakeNearbyVertices(mini, center, accept_subgroups, mode);
		}

		private static NVCompute _MakeNearbyVertices(int i, Vector3d center, int accept_subgroups, EMode mode)
		{
			var new_nvcompute = new NVCompute() { geometry = SceneLoader.Get<Model>().geometry, center = center, accept_subgroups = accept_subgroups, mode = mode, cache_index = i };
			cache[i] = new_nvcompute;
			cache_is_empty = false;
			return new_nvcompute;
		}

		private const float SMALLER_EPSILON = 0.000_001f;
		private const int RESULT_COUNT_MAX = 32;

		private static Selection selection => SceneLoader.Get<Selection>();

		private int cache_index;

		/// <summary>
		/// Indices into points chosen by UpdateAxis, with -1 meaning none.
		/// </summary>
		int i_left = -1;
		int i_right = -1;
		int i_skipped = -1;
		Vector4[] world_pos_data;
		GraphicsBuffer gb_pos = null;
		int world_pos_data_used;
		MaterialPropertyBlock mpb = null;
		/// <summary>
		/// Becomes true once the controller locks. Flash then draws every point instead of only the
		/// two neighbours.
		/// </summary>
		bool show_all;

		private void Recompute()
		{
			// Negative infinity never matches a real localToWorld matrix, so the next Flash call
			// rebuilds the marker positions.
			previous_matrix.m00 = float.NegativeInfinity;
		}
		Matrix4x4 previous_matrix;
		static GraphicsBuffer index_buffer;
		static int prop_CBufPoints;
		static int prop_RWorldSpaceCameraPos;

		private NearbyVertices(List<Vector3d> points, int cache_index)
		{
			this.points = points;
			this.cache_index = cache_index;
		}

		public bool Empty => points.Count == 0;

		/// <summary>
		/// Projects each point's offset from the centre onto axis_right and keeps the nearest
		/// negative projection as i_left and the nearest non-negative one as i_right. For offsets
		/// of -0.3, -0.1, 0.2 and 0.5, it picks -0.1 and 0.2. A point at the centre, or on cur_edge
		/// when one is given, is set aside as i_skipped. The marker data is rebuilt only if one of
		/// the three indices changes.
		/// </summary>
		public void UpdateAxis(Vector3d center, Vector3 axis_right, SymEdge? cur_edge = null)
		{
			float dot_left = -float.PositiveInfinity;
			float dot_right = float.PositiveInfinity;
			int i_left = -1, i_right = -1;
			int i_skipped = -1;
			for (int i = points.Count - 1; i >= 0;  i--)
			{
				// recompute every time to avoid numerical errors in the computation of center
				Vector3 v = points[i] - center;
				if (cur_edge == null)
				{
					if (v.sqrMagnitude < 0.000_000_000_001f)
					{
						i_skipped = i;
						continue;
					}
				}
				else if (points[i].IsBetweenPoints(cur_edge.Value.v1, cur_edge.Value.v2, 0.000_001f))
				{
					i_skipped = i;
					continue;
				}
				float dot = Vector3.Dot(v, axis_right);
				if (dot < 0.0f)
				{
					if (dot > dot_left)
					{
						dot_left = dot;
						i_left = i;
					}
				}
				else
				{
					if (dot < dot_right)
					{
						dot_right = dot;
						i_right = i;
					}
				}
			}
			if (this.i_left == i_left && this.i_right == i_right && this.i_skipped == i_skipped)
				return;
			this.i_left = i_left;
			this.i_right = i_right;
			this.i_skipped = i_skipped;
			this.Recompute();
		}

		/// <summary>
		/// The shared index buffer gives each point a quad of four vertices split into two
		/// triangles, so a point needs 6 indices. Each cache slot gets a constant buffer of
		/// RESULT_COUNT_MAX Vector4 values, and the property block binds 16 bytes for each point.
		/// </summary>
		private void SetupData()
		{
			gb_pos = graphic_buffers[cache_index];
			if (gb_pos == null)
			{
				unsafe
				{
					if (index_buffer == null)
					{
						const int RESULT_COUNT_MAX = NearbyVertices.RESULT_COUNT_MAX;
						prop_CBufPoints = Shader.PropertyToID("CBufPoints");
						prop_RWorldSpaceCameraPos = Shader.PropertyToID("RWorldSpaceCameraPos");
						index_buffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, RESULT_COUNT_MAX * 2 * 3, sizeof(short));
						var indexes = new ushort[RESULT_COUNT_MAX * 2 * 3];
						for (int i = 0; i < RESULT_COUNT_MAX; i++)
						{
							indexes[i * 6 + 0] = (ushort)(i * 4 + 0);
							indexes[i * 6 + 1] = (ushort)(i * 4 + 1);
							indexes[i * 6 + 2] = (ushort)(i * 4 + 3);

							indexes[i * 6 + 3] = (ushort)(i * 4 + 0);
							indexes[i * 6 + 4] = (ushort)(i * 4 + 3);
							indexes[i * 6 + 5] = (ushort)(i * 4 + 2);
						}
						index_buffer.SetData(indexes);
					}
					const GraphicsBuffer.Target TARGET = GraphicsBuffer.Target.Constant;
					gb_pos = graphic_buffers[cache_index] = new GraphicsBuffer(
						TARGET,
						count: NearbyVertices.RESULT_COUNT_MAX,
						stride: sizeof(Vector4));
				}
			}

			world_pos_data = new Vector4[points.Count];
			mpb = new MaterialPropertyBlock();
			mpb.SetConstantBuffer(prop_CBufPoints, gb_pos, 0, 4 * 4 * world_pos_data.Length);
		}

		/// <summary>
		/// Rebuilds positions only after Recompute or when the model matrix has changed. Each point
		/// is converted to a Vector4 with w=0, and the left and right neighbours are tagged w=-1
		/// and w=1.
		/// </summary>
		public void Flash(int graphic_mode)
		{
			if (mpb == null)
				SetupData();
			var model_transform = SceneLoader.Get<Model>().transform;
			var l2w_matrix = model_transform.localToWorldMatrix;
			if (l2w_matrix != previous_matrix)
			{
				if (show_all)
				{
					world_pos_data_used = 0;
					for (int i = 0; i < points.Count; i++)
					{
						if (i == i_skipped)
							continue;
						int world_pos_used = world_pos_data_used++;
						world_pos_data[world_pos_used] = model_transform.TransformPoint(points[i]);
						if (i == i_left)
							world_pos_data[world_pos_used].w = -1;
						if (i == i_right)
							world_pos_data[world_pos_used].w = 1;
					}
				}
				else
				{
					world_pos_data_used = 0;
					if (i_left >= 0)
					{
						int world_pos_used = world_pos_data_used++;
						world_pos_data[world_pos_used] = model_transform.TransformPoint(points[i_left]);
						world_pos_data[world_pos_used].w = -1;
					}
					if (i_right >= 0)
					{
						int world_pos_used = world_pos_data_used++;
						world_pos_data[world_pos_used] = model_transform.TransformPoint(points[i_right]);
						world_pos_data[world_pos_used].w = 1;
					}
				}
				gb_pos.SetData(world_pos_data);
				previous_matrix = l2w_matrix;
			}

			if (world_pos_data_used > 0)
			{
				// Mode 0 passes a fixed position instead of the head position, and the mode also
				// selects the material.
				mpb.SetVector(
					prop_RWorldSpaceCameraPos,
					graphic_mode == 0
						? new Vector4(0, -1024f, 0, 0)
						: Baroque.GetHeadTransform().position);
				Graphics.DrawProcedural(
					selection.nearbyVerticesMaterials[graphic_mode],
					new Bounds(Vector3.zero, new Vector3(1000.0f, 1000.0f, 1000.0f)),
					MeshTopology.Triangles,
					index_buffer,
					world_pos_data_used * 6,
					1,
					null,
					mpb,
					UnityEngine.Rendering.ShadowCastingMode.Off,
					false,
					0);
			}
		}

		/// <returns>true if found</returns>
		public bool TryGetNextPoint(bool right, out Vector3d point)
		{
			int i = right ? i_right : i_left;
			if (i >= 0 && i < points.Count)
			{
				point = points[i];
				return true;
			}
			if (i_skipped >= 0 && i_skipped < points.Count)
			{
				point = points[i_skipped];
				return true;
			}
			point = Vector3d.zero;
			return false;
		}

		const float RESET_STATE_TIMEOUT = 1.0f;	// how long can we be disributed before we abandon the locked state

		/// <summary>
		/// Accessed through GetAdditionalData, which holds one entry per controller.
		/// </summary>
		static CtrlNV[] ctrl_nvs;	// once per controller

		/// <summary>
		/// Shared across controllers, this holds the earliest time the next joystick step may fire.
		/// </summary>
		static Timed.Time end_joystick_tick;

		// if (right), move to the right, and vice-versa
		static void _MoveScrollWheel(CtrlNV ctrl_nv, bool right)
		{
			// The first successful step switches the state to Locked and forces a redraw with all
			// points shown.
			if (ctrl_nv.state == CtrlNVState.Off || ctrl_nv.nv == null)
				return;
			if (!ctrl_nv.nv.TryGetNextPoint(right, out Vector3d point))
				return;
			ctrl_nv.cur_locked_point = point;
			if (ctrl_nv.state != CtrlNVState.Locked)
			{
				ctrl_nv.state = CtrlNVState.Locked;
				ctrl_nv.nv.show_all = true;
				ctrl_nv.nv.Recompute();
			}
		}

		static void _SendMovedEvent(Controller ctrl, CtrlNV ctrl_nv)
		{
			// A nonzero value here comes from deflection while the touchpad is not touched, so it
			// acts as a joystick. Below 0.6 it resets auto-repeat, between 0.6 and 0.82 nothing
			// happens, and above 0.82 it steps once. Further steps wait 0.45 s for the first
			// repeat and then 0.15 s each.
			float touchpad_x = !ctrl.touchpadTouched ? ctrl.touchpadPosition.x : 0.0f;
			if (touchpad_x != 0.0f)
			{
				if (Mathf.Abs(touchpad_x) < 0.6f) {
					end_joystick_tick = Timed.Time.NegativeInfinity;
					// dead corridor, otherwise joystick is too noisy
				} else if (Mathf.Abs(touchpad_x) > 0.82f) {
					if (Timed.time > end_joystick_tick) {
						if (end_joystick_tick == Timed.Time.NegativeInfinity)
							end_joystick_tick = Timed.time + 0.45f;	// should be big enough to allow manual change of direction
						else
							end_joystick_tick = Timed.time + 0.15f;
						ctrl_nv.scroll_x = 0;
						_MoveScrollWheel(ctrl_nv, touchpad_x > 0);
						ctrl.HapticPulse(500);
					}
				}
			}
			else if (ctrl_nv.scroll_x > 0.33f)
			{
				ctrl_nv.scroll_x -= 0.39600003f;
				_MoveScrollWheel(ctrl_nv, right: true);
				ctrl.HapticPulse(500);
			}
			else if (ctrl_nv.scroll_x < -0.33f)
			{
				ctrl_nv.scroll_x += 0.39600003f;
				_MoveScrollWheel(ctrl_nv, false);
				ctrl.HapticPulse(500);
			}
		}

		static void DetectJoystickLeftRight(Controller controller, CtrlNV ctrl_nv)
		{
			var text_on_controller = SceneLoader.Get<TextOnController>();
			text_on_controller.SetVerticalOnly(controller);

			const float TRACKPAD_SPEED = 2.4f;

			bool set_to_zero = true;

			// if we free the touchpad, just reset tracking (as if we haven't touched back the same point)
			if (controller.isReady && controller.touchpadTouched && !controller.touchpadPressed)
			{
				float new_val = controller.touchpadPosition.x;
				var old_val = ctrl_nv.prev_touchpad_x;
				ctrl_nv.prev_touchpad_x = new_val;
				if (old_val != null)
				{
					ctrl_nv.scroll_x += new_val - (float)old_val;
					_SendMovedEvent(controller, ctrl_nv);
					set_to_zero = false;
				}
			}
			else
				ctrl_nv.prev_touchpad_x = null;

			// if not touching touchpad, move anyway
			var touchpad_position = controller.touchpadPosition;
			// Joystick deflection without touch adds x times elapsed time times TRACKPAD_SPEED.
			// scroll_x resets to zero on frames with neither kind of input.
			if (controller.isReady && !controller.touchpadTouched && touchpad_position.sqrMagnitude >= 0.000_001f)
			{
				ctrl_nv.scroll_x += touchpad_position.x * UnityEngine.Time.deltaTime * TRACKPAD_SPEED;
				_SendMovedEvent(controller, ctrl_nv);
				set_to_zero = false;
			}

			if (set_to_zero)
				ctrl_nv.scroll_x = 0;
		}

		/// <summary>
		/// Vertices are always accepted, a group wrapping a vertex only outside edge mode, and an
		/// along-edge hit only outside vertex mode; mode is updated to match.
		/// </summary>
		static bool AcceptClosest(Selection.Select closest, ref EMode mode)
		{
			switch (closest)
			{
				case Selection.SelectVertex _:
					return true;
				case Selection.SelectGroup select_group when mode != EMode.Edge && select_group.item_select is Selection.SelectVertex:
					mode = EMode.Vertex;
					return true;
				case Selection.SelectAlongEdge select_edge when mode != EMode.Vertex:
					mode = EMode.Edge;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Returns true when the closest hit suits nearby-vertex handling, and updates this
		/// controller's state, computation and drawing as a side effect.
		/// </summary>
		public static bool FindClosest(Controller ctrl, int ignore, out Selection.Select closest)
		{
			var ctrl_nv = ctrl.GetAdditionalData(ref ctrl_nvs);

			double dmin = selection.DistanceVertexMin();

			Vector3d ctrl_position = ToolBase.GetPos(ctrl);

			// accept_subgroups is 0, 32, 64 or 96. Any of IGN_VERTEX, IGN_VERTEX_ALONE and
			// PREFER_NEARBY_EDGES selects edge mode.
			int accept_subgroups = ignore & (Selection.ACCEPT_SUBGROUP | Selection.ACCEPT_ANYGROUP);
			EMode mode = (ignore & (Selection.IGN_VERTEX | Selection.IGN_VERTEX_ALONE | Selection.PREFER_NEARBY_EDGES)) != 0 ? EMode.Edge : EMode.Vertex;

			// A lock is dropped when the filter or mode changes, or when the controller is more
			// than the square root of 8 times dmin from the hovered point; with dmin 0.01 that is
			// about 0.028.
			if (ctrl_nv.state == CtrlNVState.Locked)
			{
				if (ctrl_nv.accept_subgroups != accept_subgroups
					|| mode != ctrl_nv.mode
					|| Vector3d.Distance2(ctrl_nv.hover_vertex_or_edge, ctrl_position) > 8.0 * dmin * dmin)
				{
					ctrl_nv.state = CtrlNVState.Off;
				}
			}

			if (ctrl_nv.state == CtrlNVState.Locked)
			{
				// While locked, the search centres on cur_locked_point and is restricted to
				// vertices or to edges.
				ignore = Selection.IGN_MIDPOINT | accept_subgroups;
				switch (mode = ctrl_nv.mode)
				{
					case EMode.Vertex:
						ignore |= Selection.ONLY_VERTEX;
						break;
					case EMode.Edge:
						ignore |= Selection.ONLY_EDGE;
						break;
					default:
						throw new Exception("ctrl_nv.mode must not be Undecided");
				}
				closest = ToolBase.FindClosest(ctrl, ignore, ctrl_nv.cur_locked_point);
			}
			else
				closest = ToolBase.FindClosest(ctrl, ignore, ctrl_position);

			if (AcceptClosest(closest, ref mode))
			{
				var timenow = Timed.time;

				Vector3d vertex_or_edge = closest.GetPoint();
				double distance2_from_previous_already_computed = Vector3d.Distance2(ctrl_nv.hover_vertex_or_edge, ctrl_position);
				// Tracking restarts when it was off, the filter or mode changed, an unlocked
				// controller moved more than dmin, or no hover was seen for RESET_STATE_TIMEOUT
				// seconds.
				if (ctrl_nv.state == CtrlNVState.Off
					|| ctrl_nv.accept_subgroups != accept_subgroups
					|| ctrl_nv.mode != mode
					|| (ctrl_nv.state != CtrlNVState.Locked && distance2_from_previous_already_computed > dmin * dmin)
					|| timenow - ctrl_nv.hover_most_recent > RESET_STATE_TIMEOUT)
				{
					ctrl_nv.state = CtrlNVState.HoverVertex;
					ctrl_nv.hover_vertex_or_edge = vertex_or_edge;
					ctrl_nv.accept_subgroups = accept_subgroups;
					ctrl_nv.mode = mode;
					ctrl_nv.hover_start = timenow;
					ctrl_nv.nvcompute = null;
					ctrl_nv.nv = null;
					ctrl_nv.prev_touchpad_x = null;
					ctrl_nv.scroll_x = 0;
				}
				else if (ctrl_nv.nvcompute == null || (ctrl_nv.state == CtrlNVState.HoverVertex && distance2_from_previous_already_computed > 0.5 * dmin * dmin))
				{
					ctrl_nv.hover_vertex_or_edge = vertex_or_edge;
					ctrl_nv.nvcompute = GetNVCompute(vertex_or_edge, accept_subgroups, mode);
					ctrl_nv.nv = null;
				}

				ctrl_nv.hover_most_recent = timenow;

				if (ctrl_nv.nvcompute != null)
				{
					if (ctrl_nv.nvcompute.TryGetAnswer(out ctrl_nv.nv))
					{
						var nv = ctrl_nv.nv;
						if (!nv.Empty)
						{
							SymEdge? cur_edge = closest is Selection.SelectAlongEdge cur_edge_select ? cur_edge_select.AsEdge() : (SymEdge?)null;
							var o2w = SceneLoader.Get<Model>().transform;
							Vector3 ws_headset = Baroque.GetHeadTransform().position;
							Vector3 cs_headset = o2w.InverseTransformPoint(ws_headset);
							var cs_up = o2w.InverseTransformDirection(Vector3.up);
							// The cross product of the model-space direction to the headset with
							// model-space up gives a horizontal axis, so left and right are as the
							// user sees them.
							Vector3 axis_right = Vector3.Cross(cs_headset - (Vector3)vertex_or_edge, cs_up);
							axis_right -= Vector3.one * 0.000_01f;
							nv.UpdateAxis(vertex_or_edge, axis_right, cur_edge);
							nv.Flash(ctrl_nv.mode == EMode.Vertex ? 0 : 1);
							DetectJoystickLeftRight(ctrl, ctrl_nv);
						}
					}
					else
						ctrl_nv.nvcompute.Start();
				}

				return true;
			}
			else
			{
				// tolerate vertices out of range for a while
				if (ctrl_nv.state != CtrlNVState.Locked
					|| Timed.time - ctrl_nv.hover_most_recent > 2.0f)
				{
					ctrl_nv.state = CtrlNVState.Off;
					ctrl_nv.nvcompute = null;
					ctrl_nv.nv = null;
				}
			}
			return false;
		}
	}
}
