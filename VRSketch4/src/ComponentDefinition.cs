/*
 * Stores a group's transform, its inverse and whether its determinant is negative, then applies
 * that transform to geometry, text and matrices. The static Apply and ApplyReversed helpers take a
 * ComponentDefinition and do nothing when its native_transform is null. The instance methods work
 * the other way: they map vectors, points and matrices through the inverse before passing them to
 * the KApplyGeometry converters. KSetCtx is a serializable command record.
 */
using System;
using System.Collections.Generic;
using BaroqueUI;
using VRSketch4.CommandLine;
using VRSketch4.Dialog;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using VRSketch4.ComponentTools;
using VRSketch4.UI;

namespace VRSketch4
{
	/// <summary>
	/// Transform applied on baked meshes and face/edges.
	/// </summary>
	public class NativeTransform
	{
		public GroupGeometry owner;

		/// <summary>
		/// Sets all three fields together so that inverse and negative_det stay consistent with
		/// transform; negative_det is cached here rather than recomputed on each use.
		/// </summary>
		public void Update(Matrix4x4d transform, Matrix4x4d inverse)
		{
			this.transform = transform;
			this.inverse = inverse;
			negative_det = transform.NegativeDet();
		}

		public Matrix4x4d transform = Matrix4x4d.identity;
		public Matrix4x4d inverse = Matrix4x4d.identity;
		public bool negative_det = false;

		static public void Apply(ComponentDefinition cdef, FaceEdgeDefinition fedef)
		{
			if (cdef.native_transform != null)
				fedef.TransformFaceEdge(cdef.native_transform.transform, cdef.native_transform.inverse, cdef.native_transform.negative_det);
		}

		static public void Apply(ComponentDefinition cdef, TextDefinition tdef)
		{
			if (cdef.native_transform != null)
				tdef.TransformText(cdef.native_transform.transform);
		}

		/// <summary>
		/// The transform is composed on the left, while ApplyReversed composes the inverse on the
		/// right, so the two mirror each other.
		/// </summary>
		static public void Apply(ComponentDefinition cdef, ref Matrix4x4d matrix)
		{
			if (cdef.native_transform != null)
				matrix = cdef.native_transform.transform * matrix;
		}

		static public void ApplyReversed(ComponentDefinition cdef, ref Matrix4x4d matrix)
		{
			if (cdef.native_transform != null)
				matrix = matrix * cdef.native_transform.inverse;
		}

		public double[] Vector3a(Vector3d v1)
		{
			v1 = inverse.MultiplyVector(v1);
			return KApplyGeometry.Vec3a(v1);
		}

		public double[] Vector3a(List<Vector3d> v_list)
		{
			var transformed_v_list = new List<Vector3d>(v_list.Count);
			foreach (var v in v_list)
				transformed_v_list.Add(inverse.MultiplyVector(v));
			return KApplyGeometry.Vec3a(transformed_v_list);
		}

		public double[] Point3a(Vector3d v1)
		{
			v1 = inverse.MultiplyPoint(v1);
			return KApplyGeometry.Vec3a(v1);
		}

		public double[] Point3a(List<Vector3d> v_list)
		{
			var transformed_v_list = new List<Vector3d>(v_list.Count);
			foreach (var v in v_list)
				transformed_v_list.Add(inverse.MultiplyPoint(v));
			return KApplyGeometry.Vec3a(transformed_v_list);
		}

		public double[] Matrix16a(Matrix4x4d mat)
		{
			mat = inverse * mat;
			return KApplyGeometry.Matrix16a(mat);
		}

		/// <summary>
		/// The scale is the length ratio of the normal before and after the inverse. For example,
		/// an inverse that halves lengths along the normal gives 0.5, so a distance of 4 becomes 2.
		/// The sign flips when the inverse reverses orientation.
		/// </summary>
		public double ScaleOfVec3a(Vector3d normal, double signed_distance)
		{
			Vector3d transformed_normal = inverse.MultiplyVector(normal);
			var scale = (double)transformed_normal.magnitude / normal.magnitude;
			if (inverse.NegativeDet())
				scale = -scale;
			signed_distance *= scale;
			return KApplyGeometry.Scale(signed_distance);
		}

		/// <summary>
		/// The point is mapped through the inverse first, and direction then picks one of its
		/// components (0, 1 or 2).
		/// </summary>
		public double Vector3aAlongAxis(Vector3d v1, int direction)
		{
			v1 = inverse.MultiplyPoint(v1);
			return KApplyGeometry.Scale(v1[direction]);
		}
	}

	[Serializable]
	public class KSetCtx : KBase
	{
		public string cmd = "edit_set_ctx";
		public int cdef_id;
		public int client;
		public int[] cgids;
	}
}
