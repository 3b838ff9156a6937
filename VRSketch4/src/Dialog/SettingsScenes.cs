/*
 * Builds the settings page that lists the model's scenes in a lazily populated vertical list:
 * first an entry that teleports back to the Warehouse view, then one row per scene, then a button
 * that starts the scene-picking tool. Clicking a scene row sends a change-to-scene operation when
 * connected for edits, and otherwise teleports locally. Each row's knob opens a menu to rename the
 * scene, mark it as the one opened on load, or delete it. These edits become K* messages that run
 * as one batch, with a T_Select step appended at the end. The opened-on-load flag exists only as a
 * name suffix. The rotate-world option is cached in a static field and backed by the registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using SimpleJSON;


namespace VRSketch4.Dialog
{
	public class SettingsScenes : PageDlg
	{
		public RectTransform contentRtr;
		public ButtonWithTransition sceneItemPrefab;
		public Transform warehouseItemsPrefab;
		public Button addScenesPrefab;
		public float marginTop, sceneItemHeight, warehouseItemHeight;
		public float addScenesY;
		public RectTransform scrollViewRtr;
		public RectTransform cantTeleportRtr;


		/// <summary>
		/// Null until the first read, so only the first GetOptionRotateWorld call reads the
		/// registry. SetOptionRotateWorld updates both the cache and the registry.
		/// </summary>
		static bool? opt_rotate_world;
		/// <summary>
		/// Matched case-insensitively by IsSceneAuto, and its length is used for stripping, so
		/// "Lobby [vr sketch auto]" becomes "Lobby".
		/// </summary>
		const string SUFFIX_AUTO = " [VR Sketch auto]";


		public static bool GetOptionRotateWorld()
		{
			// A missing key defaults to "1", so the option is on unless some other value has been
			// stored.
			if (opt_rotate_world == null)
				opt_rotate_world = MessageBox.ReadRegistry("unity_scene_rotate_world", "1") == "1";
			return opt_rotate_world.Value;
		}

		static void SetOptionRotateWorld(bool value)
		{
			opt_rotate_world = value;
			MessageBox.WriteRegistry("unity_scene_rotate_world", value ? "1" : "0");
		}


		//
		// Populating the panel
		//

		public override void PreparePanel()
		{
			// Both the lazy-list registrations and the instantiated children are cleared, so each
			// refresh rebuilds the page from scratch.
			var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
			ll.ClearItemsList();
			PopulationDlg.DestroyContent(contentRtr);

			// With a fixed model position, the banner is shown and the scroll view's top is
			// lowered by the banner's height, so no rows sit beneath it.
			if (SceneLoader.Get<Model>().fixed_model_position) {
				scrollViewRtr.offsetMax = new Vector2(0f, -cantTeleportRtr.rect.height);
				cantTeleportRtr.gameObject.SetActive(true);
			}
			else {
				scrollViewRtr.offsetMax = new Vector2(0f, 0f);
				cantTeleportRtr.gameObject.SetActive(false);
			}

			List<Model.Scene> scenes = SceneLoader.Get<Model>().all_scenes;
			int scene_count = scenes == null ? 0 : scenes.Count;

			// Items stack by advancing top and bottom. For example, with marginTop 10,
			// warehouseItemHeight 50 and sceneItemHeight 40, the warehouse entry spans 10–60,
			// scene 0 spans 60–100 and scene 1 spans 100–140.
			float top = marginTop, bottom = top + warehouseItemHeight;
			ll.AddItem(top, bottom, new MaskVerticalLazyList.Builder(
						(RectTransform parent, float ytop, float ybottom) => {
							var obj = Instantiate(warehouseItemsPrefab, parent);
							obj.localPosition = new Vector3(0f, -ybottom, 0f);
							var button = obj.GetComponentInChildren<ButtonWithTransition>();
							button.onClick.AddListener(() => {
								bool change_visible_layers = false;
								// Every layer and folder is reset to its default visibility, and
								// the flag records whether any of them changed.
								foreach (var layer_or_folder in SettingsLayers.EnumLayersAndFolders()) {
									if (layer_or_folder.self_visible != layer_or_folder.default_visible) {
										layer_or_folder.self_visible = layer_or_folder.default_visible;
										change_visible_layers = true;
									}
								}
								var mode = new Model.TeleportingBackToWarehouse { change_visible_layers = change_visible_layers };
								mode.Start();

								PopupDialogCanvas.Deselect();
							});
							return obj.gameObject;
						}));

			for (int i = 0; i < scene_count; i++) {
				var scene = scenes[i];
				// A per-iteration copy of the index, so each row's callbacks use their own index
				// rather than the shared loop variable.
				int scene_index = i;

				top = bottom; bottom += sceneItemHeight;
				// AddItem's return value is stored before any click can happen, so the click
				// handler reads the real item id.
				int maskitem = -1;
				maskitem = ll.AddItem(top, bottom, new MaskVerticalLazyList.Builder(
						(RectTransform parent, float ytop, float ybottom) => {
							var obj = Instantiate(sceneItemPrefab, parent);
							obj.transform.localPosition = new Vector3(0f, -ybottom, 0f);
							obj.GetComponentInChildren<Text>().text = scene.name;
							obj.onClick.AddListener(() => {
								ll.ScrollToBringItemIntoView(maskitem);

								if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits()) {
									List<KBase> ops = new List<KBase>();
									ops.Add(new KChangeToScene { index = scene_index });
									SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
								}
								else {
									SceneLoader.Get<Model>().TeleportCommand(scene.v_location, scene.hidden_layers);
								}
							});

							var knob = obj.transform.Find("Knob").GetComponent<GraphicWithClick>();
							var knob_image = knob.GetComponentInChildren<Image>();
							knob.onPointerEnter = () => knob_image.color = knob.color.CustomizeAlpha(1f);
							knob.onPointerExit = () => knob_image.color = Color.white;
							// The menu receives the scene name as it was when this row was built.
							knob.onPointerDown = () => StartCoroutine(ShowMenu(scene_index, scene.name));

							var knob_go = knob.gameObject;
							// The knob stays hidden until the row is highlighted or pressed.
							knob_go.SetActive(false);
							obj.onStateTransition = (ButtonWithTransition.TransitionState state) => {
								knob_go.SetActive(state == ButtonWithTransition.TransitionState.Highlighted || state == ButtonWithTransition.TransitionState.Pressed);
							};
							return obj.gameObject;
						}));
			}

			top = bottom; bottom += addScenesY;
			ll.AddItem(top, bottom, new MaskVerticalLazyList.Builder(
						(RectTransform parent, float ytop, float ybottom) => {
							var obj = Instantiate(addScenesPrefab, parent);
							obj.transform.localPosition = new Vector3(contentRtr.rect.width * 0.5f, -ybottom, 0f);
							obj.onClick.AddListener(AddScenes);
							// Whether the button is enabled is decided once, when the item is
							// built, from the current edit connection.
							obj.interactable = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
							return obj.gameObject;
						}));

			var toggle2 = transform.Find("RotateWorld").GetComponent<Toggle>();
			toggle2.isOn = GetOptionRotateWorld();
			toggle2.onValueChanged.AddListener(SetOptionRotateWorld);

			// While the scene-picking tool is active, the list scrolls to normalized position
			// zero, which is the bottom of a vertical scroll, where the add button is.
			if (ToolBase.GetCurrentlyUsedTool() is T_PickNewScenes)
				GetComponentInChildren<ScrollRect>().normalizedPosition = Vector2.zero;
		}

		public static void UpdatedSceneList()
		{
			SettingsDialog.RefreshPage<SettingsScenes>();
		}

		public static void ChangedFixedModel()
		{
			SettingsDialog.RefreshPage<SettingsScenes>();
		}

		void AddScenes()
		{
			var ctrl = BaroqueUI.PopupDialogCanvas.most_recent_ctrl;
			// The tool needs a controller to drive it. The method also stops when
			// ReportIfWeCannotExecuteOperations returns true.
			if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
				return;

			var tool = GetComponent<T_PickNewScenes>();
			tool.more = false;
			BaroqueUI.PopupDialogCanvas.Deselect();
			ToolBase.StartUsingTool(tool, ctrl, false);
		}


		/// <summary>
		/// Each action is enabled only when connected for edits, and the check mark reflects the
		/// name suffix.
		/// </summary>
		IEnumerator ShowMenu(int scene_index, string old_name)
		{
			bool can_edit = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();

			var items = new List<PopupMenuItem>() {
				new PopupMenuItem("rename...",  PopupMenuItem.ActionIf(can_edit, () => StartCoroutine(RenameScene(scene_index, old_name)))),
				new PopupMenuItem("go here when opening model",  PopupMenuItem.CheckedIf(IsSceneAuto(old_name)), PopupMenuItem.ActionIf(can_edit, () => SwapSceneAuto(scene_index, old_name))),
				PopupMenuItem.separator,
				new PopupMenuItem("delete (no undo!)", PopupMenuItem.ActionIf(can_edit, () => DeleteScene(scene_index, old_name))),
			};

			// The method contains no yield, so it hands the menu's enumerator directly to whoever
			// started it.
			return ShowMenuCoroutine(items);
		}


		//
		// Deleting a scene
		//

		void DeleteScene(int scene_index, string old_name)
		{
			var tr = ExecuteOp.GetNativeGroupTransform();

			List<KBase> ops = new List<KBase>();
			ops.Add(new KDeleteScene { index = scene_index, old_name = old_name });
			// Appended after the delete so that T_Select's step runs in the same batch.
			ops.Add(ToolBase.FindTool<T_Select>().apply_delete_scene.KeepSelected);
			ExecuteOp.ExecuteOperations(tr, ops, ExecuteOp.BlinkSelected.Ignore, null);
		}


		//
		// Renaming a scene
		//

		IEnumerator RenameScene(int scene_index, string old_name)
		{
			// The keypad shows the name without the suffix, and the suffix is re-added on confirm.
			// For example, "Lobby [VR Sketch auto]" is shown as "Lobby", and typing "Hall" stores
			// "Hall [VR Sketch auto]".
			bool is_auto = IsSceneAuto(old_name);
			var displayed_old_name = _RemoveSuffixAuto(old_name);

			return ShowTextKeypadCoroutine(
					PopupDialogCanvas.most_recent_ctrl, "Rename Scene", displayed_old_name, (string displayed_new_name) => {
						List<KBase> ops = new List<KBase>();
						ops.Add(new KRenameScene { index = scene_index, old_name = old_name, new_name = is_auto ? _AddSuffixAuto(displayed_new_name) : displayed_new_name });
						RenameSceneNow(ops);
					});
		}

		void RenameSceneNow(List<KBase> msgs)
		{
			/* finish with T_Select's apply_rename_scene.KeepSelected */
			var tr = ExecuteOp.GetNativeGroupTransform();

			// An empty batch returns before the T_Select step is appended.
			if (msgs.Count == 0)
				return;

			msgs.Add(ToolBase.FindTool<T_Select>().apply_rename_scene.KeepSelected);
			ExecuteOp.ExecuteOperations(tr, msgs, ExecuteOp.BlinkSelected.Ignore, null);
		}


		//

		public void ResetOrientation()
		{
			var mode = new Model.TeleportingTurnInPlace(transform.position);
			mode.Start();
		}

		public static bool IsSceneAuto(string name) => name.ToLowerInvariant().EndsWith(SUFFIX_AUTO.ToLowerInvariant());
		/// <summary>
		/// Adding the suffix is idempotent, so a name that already carries it is returned
		/// unchanged.
		/// </summary>
		static string _AddSuffixAuto(string name) { if (IsSceneAuto(name)) return name; else return name + SUFFIX_AUTO; }
		static string _RemoveSuffixAuto(string name) { if (!IsSceneAuto(name)) return name; else return name.Substring(0, name.Length - SUFFIX_AUTO.Length); }

	    void SwapSceneAuto(int scene_index, string old_name)
	    {
	        var scenes = SceneLoader.Get<Model>().all_scenes;
	        if (scenes == null)
	        	return;

	        var msgs = new List<KBase>();
			string new_name = old_name;

	        // Turning the flag on first strips the suffix from every scene that carries it, which
	        // leaves this scene as the only marked one. Turning it off just strips the suffix from
	        // this scene.
	        if (!IsSceneAuto(new_name)) {  /* swapping to automatic */
				for (int i = 0; i < scenes.Count; i++) {
					if (IsSceneAuto(scenes[i].name)) {
						msgs.Add(new KRenameScene { index = i, old_name = scenes[i].name,
											new_name = _RemoveSuffixAuto(scenes[i].name) });
					}
				}
				new_name = _AddSuffixAuto(new_name);
			}
			else {                        /* swapping to manual */
				new_name = _RemoveSuffixAuto(new_name);
			}

			// The chosen scene's rename is added last, and all renames run as one batch.
			msgs.Add(new KRenameScene { index = scene_index, old_name = old_name, new_name = new_name });

			RenameSceneNow(msgs);
	    }


		//
		// KMessages
		//

		[Serializable]
		public class KChangeToScene : KBase
		{
			public int index;
			/// <summary>
			/// The cmd string identifies the operation, and index points into the model's
			/// all_scenes list.
			/// </summary>
			public string cmd = "change_to_scene";
		}

		[Serializable]
		public class KDeleteScene : KBase
		{
			public int index;
			public string old_name;
			public string cmd = "edit_delete_scene";
		}

		[Serializable]
		public class KRenameScene : KBase
		{
			public int index;
			/// <summary>
			/// Both the old and new names travel with the index.
			/// </summary>
			public string old_name, new_name;
			public string cmd = "edit_rename_scene";
		}
	}
}
