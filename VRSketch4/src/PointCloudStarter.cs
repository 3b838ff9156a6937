/*
 * ScriptableObject that owns the single displayed point cloud; a non-null mesh_config means a
 * cloud is shown. CommandPointCloud clears any previous cloud and instantiates the prefab under
 * the Model at identity transform. It then picks a network or local reader for the command's name,
 * sets the point budget, cache size, camera and point radius from command.v, and teleports out of
 * the warehouse after a short delay. CommandPointCloudData forwards incoming file data to the
 * active reader.
 */
using BAPointCloudRenderer.ObjectCreation;
using BAPointCloudRenderer.CloudController;
using System.Collections;
using BaroqueUI;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VRSketch4
{
	[CreateAssetMenu(fileName = "PointCloudStarter.asset", menuName = "VRSketch/PointCloudStarter", order = 999)]
	public class PointCloudStarter : ScriptableObject
	{
		public Transform modelPointCloudPrefab;
		public GrayTool pointCloudGrayPrefab;

        internal ComputeBufMeshConfiguration mesh_config { get; private set; } = null;

        public void AddGrayTool(ToolSelectionUI tsel_ui)
        {
			Instantiate(pointCloudGrayPrefab, tsel_ui.transform);
		}

		public bool IsDisplayingPointCloud()
		{
			return mesh_config != null;
		}

		public void ClearPointCloud()
		{
			if (mesh_config != null)
				mesh_config.gameObject.DestroyGameObject();
			mesh_config = null;
		}

		public void CommandPointCloud(QCommand command, bool from_local_file)
		{
			ClearPointCloud();
			// A command with an empty name only clears the current cloud.
			if (string.IsNullOrEmpty(command.name))
				return;

			Transform model = Instantiate(modelPointCloudPrefab, SceneLoader.Get<Model>().transform);

			model.localPosition = Vector3.zero;
			model.localRotation = Quaternion.identity;
			model.localScale = Vector3.one;

			mesh_config = model.GetComponent<ComputeBufMeshConfiguration>();

			var point_cloud = mesh_config.GetComponent<PointCloudLoader>();

			IPointCloudReader reader;
			if (!from_local_file)
				reader = new PointCloudNetworkReader(command.name);
			else
				reader = new PointCloudLocalReader(command.name);
			point_cloud.cloudReader = reader;

			var cloud_set = mesh_config.GetComponent<DynamicPointCloudSet>();
			// When the third value is not positive, the cloud is recentred on its transform's
			// position.
			cloud_set.moveCenterToTransformPosition = command.v.GetValueOrDefault(2) <= 0;
			cloud_set.pointBudget = (uint)command.v[0];
			// The cache holds twice the point budget plus 5,000,000 points, for example a budget
			// of 1,000,000 gives 7,000,000.
			cloud_set.cacheSizeInPoints = cloud_set.pointBudget * 2 + 5000000u;

			Camera[] cameras = Baroque.GetAllCameras();
			// Rendering is tied to the first camera in the list.
			Camera camera_to_render_cloud = cameras.GetValueOrDefault(0);
			cloud_set.userCamera = camera_to_render_cloud;

			mesh_config.pointRadius = (float)command.v[1];

			SceneLoader.Get<Model>().StartCoroutine(TeleportOutOfWarehouse());
		}

		IEnumerator TeleportOutOfWarehouse()
        {
			// The teleport starts 0.2 s after loading begins, with a 0.5 s fade-out.
			yield return new WaitForSeconds(0.2f);
			var tl = new Model.TeleportingOutOfWarehouse { fadeout_time = 0.5f };
			tl.Start();
		}

		public void CommandPointCloudData(QCommand command)
		{
			if (mesh_config == null)
				return;

			var point_cloud = mesh_config.GetComponent<PointCloudLoader>();
			// names[0] is the base path and names[1] the relative file path, matching what the
			// network reader sends; data is ignored when no cloud is loaded.
			point_cloud.cloudReader.GotData(command.names[0], command.names[1], command._rawdata);
		}
	}
}
