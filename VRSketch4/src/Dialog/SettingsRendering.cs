/*
 * Drives the rendering page of the settings dialog and holds the rendering options as static
 * state, so they outlive the dialog and other classes can read them through the static getters.
 * Most options are read from the registry on first use, cached behind a sentinel value (-1, null
 * or Unknown), and written back with MessageBox.WriteRegistryLazy when changed. PreparePanel
 * rebinds every control each time the page is refreshed: it removes old listeners, loads the
 * current values, then attaches new handlers. Many handlers change an option and call
 * UpdateOptions, which can re-derive options from the model, push edge, shadow and fog state to
 * Model, and refresh the page. Skybox, passthrough, sun-picking and custom-warehouse actions go to
 * SkyboxPicker, tools and CustomWarehouse, often deferred through SceneLoader.OneShotEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SCG = System.Collections.Generic;
using BaroqueUI;


namespace VRSketch4.Dialog
{
	public class SettingsRendering : PageDlg
	{
		public Toggle followsToggle, hideEdgesToggle, hideRestToggle, turnsWithModelToggle, groupsFrameToggle, textLabelsToggle;
		public Toggle useTimeDateToggle;
		public Slider shadowTimeSlider, shadowDateSlider;
		public Button buttonPickSun;
		public Button buttonCustomWarehouse;
		public Slider fogSilder, fogBrightnessSlider;
		public Text noFogText;
		public Button skyboxOrientationButton;
		public Dropdown passthroughDropdown;
		public Slider edgeWidthSlider;
		public Slider alphaRestSlider, textScaleSlider;
		public SliderWithText[] settingSliders;
		public Text fpsText;
		public Toggle edgeStyleStandaloneToggle, edgeStyleOnFaceToggle;
		public Transform edgeWidthBulle;

		/// <summary>
		/// While true, UpdateOptions overwrites the edge, hide-rest and fog options from the model;
		/// most manual changes on this page set it to false first so their value is not replaced.
		/// </summary>
		static bool options_follows_sketchup = true;
		static bool option_show_edges = true;
		static bool option_hide_rest_of_model = false;
		/// <summary>
		/// Null means the registry has not been read yet; the matching getter fills it on first
		/// call. The same holds for the other nullable options below.
		/// </summary>
		static bool? option_sun_turns_with_model = null;
		static bool? option_groups_frame = null;
		static bool? option_text_labels = null;
		static bool option_use_time_date = true;

		public enum EEdgeStyle { Unknown, Standalone, OnFace }
		const string UNITY_EDGE_STYLE = "unity_edge_style";
		static EEdgeStyle option_edge_style = EEdgeStyle.Unknown;
		public enum DefaultBackFaceMat { SameAsFront, Darker, Hidden }
		/// <summary>
		/// -1 marks "not loaded yet" for this and the -1 floats below; the getters replace it with
		/// the registry value or a default.
		/// </summary>
		static int option_default_back_face_mat = -1;
		static float option_edge_width = -1;
		static float option_edge_backfaces = -1;
		static int? option_pseudo_opaque_alpha = null;
		static float option_text_scale = -1;

		/// <summary>
		/// Sun direction used when option_use_time_date is on; option_sun_direction_manual is used
		/// otherwise. GetOptionSunDirectionClampedToHorizon picks between them.
		/// </summary>
		static Quaternion option_sun_direction;
		static Quaternion option_sun_direction_manual;
		static DateTime? option_shadow_time = null;
		static Model.FogInfo option_fog;
		/// <summary>
		/// The shadow slider's hint as first found on its HintInPopupDialog, captured once so it
		/// can be put back after being replaced by the no-date/time hint.
		/// </summary>
		static string original_hint_shadows;
		/// <summary>
		/// Integer setting persisted under one registry name, with a default and a maximum that
		/// maps onto a SliderWithText.
		/// </summary>
		class Setting
		{
			string reg_name;
			int default_value;
			int max_value;
			/// <summary>
			/// -1 means not read from the registry yet; Value loads it on first access.
			/// </summary>
			int current_value = -1;

			public Setting(string reg_name, int default_value, int max_value = 100)
			{
				this.reg_name = reg_name;
				this.default_value = default_value;
				this.max_value = max_value;
			}
			public int Value {
				get {
					// Lazy load: an empty or unparsable registry string falls back to
					// default_value, and the result is cached.
					if (current_value < 0) {
						string v = MessageBox.ReadRegistry(reg_name, "");
						int q;
						if (v == "" || !int.TryParse(v, out q))
							q = default_value;
						current_value = q;
					}
					return current_value;
				}
				set {
					// Writes to the registry only when the value actually changes.
					if (current_value == value) return;
					current_value = value;
					MessageBox.WriteRegistryLazy(reg_name, current_value.ToString());
				}
			}
			public void InitializeSliderWithText(SliderWithText st, Action< int > on_value_changed, 
				Func< string > get_short_text)
			{
				// Without a callback the slider is shown read-only.
				st.slider.interactable = on_value_changed != null;
				// Listeners are removed before setting value so that loading the current value
				// does not fire a handler left from an earlier call.
				st.onValueChanged.RemoveAllListeners();
				// Linear map from 0..max_value to 0..slider.maxValue; for example a setting of 80
				// of 100 on a slider with maxValue 10 gives 8.
				st.value = Mathf.Lerp(0, st.slider.maxValue, (float)Value / max_value);
				st.defaultValue = Mathf.Lerp(0, st.slider.maxValue, (float)default_value / max_value);
				st.getShortText = get_short_text;
				st.UpdateSubcomponents();
				if (on_value_changed != null)
					st.onValueChanged.AddListener(new_value => {
						// Inverse of the mapping above, rounded to an integer: slider 8 of 10 with
						// max_value 100 gives 80. The callback receives the stored value.
						int new_setting = Mathf.RoundToInt(Mathf.Lerp(0, max_value, new_value / st.slider.maxValue));
						Value = new_setting;
						on_value_changed(current_value);
					});
			}
		}
		/// <summary>
		/// Quality level; HighQualitySetting reads it as a high/low switch with the threshold at
		/// 50.
		/// </summary>
		static Setting option_quality = new Setting("unity_quality2", 100, 100);
		static Setting option_q_shadows = new Setting("unity_q_shadows", 80, 100);
		static Setting option_q_ambient_light = new Setting("unity_q_ambient", 50, 100);
		static Setting option_q_ao = new Setting("unity_q_ao", 50, 100);

		/*************************************************************************************************/
		/*                                           for other classes                                   */
		/*************************************************************************************************/
		public static bool GetOptionShowEdges() { return option_show_edges; }
		public static bool GetOptionHideRestOfModel() { return option_hide_rest_of_model; }
		public static Model.FogInfo GetOptionFog() { return option_fog; }

		public static float GetOptionEdgeWidth()
		{
			// First call loads the width; an empty or unparsable string gives 1.6. Once any value
			// of 0 or more is cached, the registry is not read again.
			if (option_edge_width < 0) {
				string s = MessageBox.ReadRegistry("unity_edge_width", "");
				if (s == "" || !float.TryParse(s, out option_edge_width))
					option_edge_width = 1.6f;
			}
			return option_edge_width;
		}
		public static float GetOptionEdgeBackfaces()
		{
			// Same lazy load as the edge width; the fallback is 0. The value is the slider
			// fraction raised to the power 1.6; see the backfaces slider in PreparePanel.
			if (option_edge_backfaces < 0) {
				string s = MessageBox.ReadRegistry("unity_edge_backfaces", "");
				if (s == "" || !float.TryParse(s, out option_edge_backfaces))
					option_edge_backfaces = 0;
			}
			return option_edge_backfaces;
		}
		public static EEdgeStyle GetOptionEdgeStyle()
		{
			// Any stored string other than "on_face", including an empty one, gives Standalone, so
			// Unknown is never returned.
			if (option_edge_style == EEdgeStyle.Unknown) {
				string s = MessageBox.ReadRegistry(UNITY_EDGE_STYLE, "");
				switch (s) {
				case "on_face": option_edge_style = EEdgeStyle.OnFace; break;
				default       : option_edge_style = EEdgeStyle.Standalone; break;
				}
			}
			return option_edge_style;
		}

		public static Quaternion GetOptionSunDirectionClampedToHorizon()
		{
			// Picks the time/date direction or the manually picked one, then limits the Euler x
			// angle.
			Quaternion q = option_use_time_date ? option_sun_direction : option_sun_direction_manual;
			Vector3 v = q.eulerAngles;
			// eulerAngles.x is in [0, 360); angles below 270 are shifted up by 360, so the range
			// becomes [270, 630). The clamp then keeps x in [347.7, 552.3]. For example, x = 10
			// becomes 370 and is unchanged, while x = 300 stays 300 and is clamped to 347.7.
			while (v.x < 270)   // bottom
				v.x += 360;
			v.x = Mathf.Clamp(v.x, 347.7f, 552.3f);
			return Quaternion.Euler(v);
		}

		public static bool GetOptionSunTurnsWithModel()
		{
			if (option_sun_turns_with_model == null) {
				// Default "1": a missing value means on, but a stored non-numeric string means
				// off.
				string v = MessageBox.ReadRegistry("unity_sun_turns_with_model", "1");
				int iv;
				option_sun_turns_with_model = int.TryParse(v, out iv) && iv != 0;
			}
			return (bool)option_sun_turns_with_model;
		}

		public static bool GetOptionGroupsFrame()
		{
			if (option_groups_frame == null) {
				// Default "0": a missing or unparsable value means off.
				string v = MessageBox.ReadRegistry("unity_groups_frame", "0");
				int iv;
				option_groups_frame = int.TryParse(v, out iv) && iv != 0;
			}
			return (bool)option_groups_frame;
		}

		public static bool GetOptionTextLabels()
		{
			if (option_text_labels == null) {
				string v = MessageBox.ReadRegistry("unity_text_labels", "1");
				int iv;
				// Unlike the two getters above, an unparsable string leaves labels on; only a
				// parsed 0 turns them off.
				option_text_labels = !int.TryParse(v, out iv) || iv != 0;
			}
			return (bool)option_text_labels;
		}

		public static DefaultBackFaceMat GetDefaultBackFaceOption()
		{
			if (option_default_back_face_mat < 0) {
				string v = MessageBox.ReadRegistry("unity_default_back_face_mat", "");
				int i;
				// Empty or unparsable registry values fall back to Darker; a parsed integer is
				// cast to the enum as it is.
				if (v == "" || !int.TryParse(v, out i))
					i = (int)DefaultBackFaceMat.Darker;
				option_default_back_face_mat = i;
			}
			return (DefaultBackFaceMat)option_default_back_face_mat;
		}

		public static int GetOptionPseudoOpaqueAlpha()
		{
			if (option_pseudo_opaque_alpha == null) {
				string v = MessageBox.ReadRegistry("unity_pseudo_opaque_alpha", "");
				int i;
				// Percentage, 100 when nothing valid is stored.
				option_pseudo_opaque_alpha = int.TryParse(v, out i) ? i : 100;
			}
			return (int)option_pseudo_opaque_alpha;
		}
		
		public static float GetOptionTextScale()
		{
			// A cached value below 1e-8 counts as not loaded. A failed TryParse leaves 0, which
			// the next check replaces with 1.
			if (option_text_scale < 1.0E-8f) {
				string v = MessageBox.ReadRegistry("unity_text_scale", "1");
				float.TryParse(v,out option_text_scale);
				if (option_text_scale < 1.0E-8f)
					option_text_scale = 1;
			}
			return option_text_scale;
		}

		public static bool HighQualitySetting { get { return option_quality.Value > 50; } }
		public static int ShadowsPercentageSetting { get { return option_q_shadows.Value; } }
		public static int AmbientLightPercentageSetting { get { return option_q_ambient_light.Value; } }
		public static int AmbientOcclusionPercentageSetting { get { return option_q_ao.Value; } }

		public static void SetupSunDirection( Quaternion dir )
		{
			option_sun_direction = dir;
		}

		/// <summary>
		/// With no argument, the manual direction is seeded from the time/date direction, but only
		/// while it still equals default(Quaternion); a direction picked earlier is kept.
		/// </summary>
		public static void SetupSunDirectionManual(Quaternion? dir = null)
		{
			if (dir == null) {
				if (option_sun_direction_manual.Equals(default(Quaternion)))
					option_sun_direction_manual = option_sun_direction;
			} else
				option_sun_direction_manual = (Quaternion)dir;
		}

		public static void ClearShadowTime()
		{
			option_shadow_time = null;
		}

		public static void SetupShadowTime( double time_t )
		{
			// time_t is a count of seconds since the Unix epoch; send_time_date in PreparePanel
			// does the inverse conversion.
			option_shadow_time = new DateTime(1970, 1, 1).AddSeconds(time_t);
		}

		/// <summary>
		/// Operation sent through NetworkConn.ExecuteOperations to set the shadow time, in Unix
		/// seconds.
		/// </summary>
		[Serializable]
		public class KShadowTime : KBase
		{
			public long time_t;
			public string cmd = "shadow_time";
		};
		/*************************************************************************************************/
		/*                                           the dialog                                          */
		/*************************************************************************************************/
		public override void PreparePanel()
		{
			// Each control follows the same order: remove listeners, set the current value, add
			// the handler. Setting isOn or value with a handler still attached would run that
			// handler and change options while the page is only being refreshed.
			followsToggle.onValueChanged.RemoveAllListeners();
			followsToggle.isOn = options_follows_sketchup;
			followsToggle.onValueChanged.AddListener(delegate (bool value) {
				options_follows_sketchup = value;
				UpdateOptions();
			});
		
			hideEdgesToggle.onValueChanged.RemoveAllListeners();
			hideEdgesToggle.isOn = !option_show_edges;
			// Only ever turns edges off, whatever the toggle's new value; edges come back on
			// through either edge-style toggle below.
			hideEdgesToggle.onValueChanged.AddListener(delegate (bool value) {
				if (option_show_edges) {
					options_follows_sketchup = false;
					option_show_edges = false;
				}
				UpdateOptions();
			});

			// these two follow from the edge style

			void SetUpEdgeStyleToggle(Toggle toggle, EEdgeStyle style, string setting_value)
			{
				toggle.onValueChanged.RemoveAllListeners();
				// When edges are hidden, both style toggles show as off.
				toggle.isOn = option_show_edges && GetOptionEdgeStyle() == style;
				toggle.onValueChanged.AddListener(delegate (bool value) {
					// Persists the style only when it differs, and turns edges back on if they
					// were hidden, taking control away from SketchUp.
					if (GetOptionEdgeStyle() != style) {
						option_edge_style = style;
						MessageBox.WriteRegistryLazy(UNITY_EDGE_STYLE, setting_value);
					}
					if (!option_show_edges) {
						options_follows_sketchup = false;
						option_show_edges = true;
					}
					UpdateOptions();
				});
			}
			SetUpEdgeStyleToggle(edgeStyleStandaloneToggle, EEdgeStyle.Standalone, "standalone");
			SetUpEdgeStyleToggle(edgeStyleOnFaceToggle, EEdgeStyle.OnFace, "on_face");

			// Piecewise map from edge width to slider position: widths 0..1 map to 0..20, widths
			// 1..3 map to 20..40, and larger widths add 5 per unit. The default width 1.6 gives 20
			// + 0.6 * 10 = 26.
			float edge_value(float v)
			{
				return v <= 1 ? v * 20 : v <= 3 ? 20 + (v - 1) * 10 : 40 + (v - 3) * 5;
			}
			// Inverse of edge_value: slider 26 gives 1 + 6 / 10 = 1.6. Over the slider range 1..50
			// this gives widths from 0.05 to 5.
			float edge_width(float s)
			{
				return s <= 20 ? s / 20 : s <= 40 ? 1 + (s - 20) / 10 : 3 + (s - 40) / 5;
			}
			void update_edge_width_display()
			{
				edgeWidthSlider.GetComponentInChildren<Text>().text = string.Format("(width: {0:F2})", GetOptionEdgeWidth());
			}
			void update_edge_backfaces_display()
			{
				// Shows the slider fraction, not the stored power: a stored 0.33 is roughly 0.5
				// after the 1/1.6 power and displays as 50%.
				edgeWidthSlider.GetComponentInChildren<Text>().text = string.Format("(backfaces: {0}%)",
					Mathf.RoundToInt(Mathf.Pow(GetOptionEdgeBackfaces(), 1 / 1.6f) * 100));
			}

			edgeWidthSlider.onValueChanged.RemoveAllListeners();
			// The same slider serves two purposes: edge width for on-face edges, backfaces amount
			// for standalone edges. It is hidden when edges are off.
			if (option_show_edges && GetOptionEdgeStyle() == EEdgeStyle.OnFace) {
				edgeWidthSlider.gameObject.SetActive(true);
				edgeWidthSlider.minValue = 1;
				edgeWidthSlider.maxValue = 50;
				edgeWidthSlider.value = edge_value(GetOptionEdgeWidth());
				edgeWidthSlider.onValueChanged.AddListener(delegate (float value) {
					option_edge_width = edge_width(value);
					update_edge_width_display();
					SceneLoader.Get<Model>().geometry?.UpdateEdgeStyle();
					MessageBox.WriteRegistryLazy("unity_edge_width", string.Format("{0:F2}", option_edge_width));
				});
				update_edge_width_display();
				edgeWidthSlider.GetComponent<HintInPopupDialog>().hint = "Change the apparent thickness\nof edges around faces.";
				Vector3 ls = edgeWidthBulle.transform.localScale;
				// Mirrors the edgeWidthBulle child vertically: negative y scale in on-face mode,
				// positive in standalone mode.
				ls.y = -Mathf.Abs(ls.y);
				edgeWidthBulle.transform.localScale = ls;
			} else if (option_show_edges && GetOptionEdgeStyle() == EEdgeStyle.Standalone) {
				edgeWidthSlider.gameObject.SetActive(true);
				edgeWidthSlider.minValue = 0;
				edgeWidthSlider.maxValue = 10;
				// The stored value is a fraction raised to the power 1.6, so the slider shows its
				// 1/1.6 root scaled to 0..10.
				edgeWidthSlider.value = Mathf.Pow(GetOptionEdgeBackfaces(), 1 / 1.6f) * 10;
				edgeWidthSlider.onValueChanged.AddListener(delegate (float value) {
					// Slider 5 gives 0.5, which is stored as 0.5^1.6, about 0.33. Four decimals
					// are kept in the registry.
					value = Mathf.Clamp01(value / 10);
					option_edge_backfaces = Mathf.Pow(value, 1.6f);
					update_edge_backfaces_display();
					SceneLoader.Get<Model>().geometry?.UpdateEdgeStyle();
					MessageBox.WriteRegistryLazy("unity_edge_backfaces", string.Format("{0:F4}", option_edge_backfaces));
				});
				update_edge_backfaces_display();
				edgeWidthSlider.GetComponent<HintInPopupDialog>().hint = "If set to more than 0%,\nshows all edges behind faces.\nNote: slow on big models";
				Vector3 ls = edgeWidthBulle.transform.localScale;
				ls.y = Mathf.Abs(ls.y);
				edgeWidthBulle.transform.localScale = ls;
			} else
				edgeWidthSlider.gameObject.SetActive(false);

			void set_hide_rest_of_model(bool value)
			{
				options_follows_sketchup = false;
				option_hide_rest_of_model = value;
				UpdateOptions();
				SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged();  // to also update the list of selected meshes
			}
				
			hideRestToggle.onValueChanged.RemoveAllListeners();
			hideRestToggle.isOn = option_hide_rest_of_model;
			hideRestToggle.onValueChanged.AddListener(set_hide_rest_of_model);

			void update_alpha_rest_display()
			{
				// When the rest of the model is hidden, the percentage is replaced by "-".
				alphaRestSlider.GetComponentInChildren<Text>().text = !option_hide_rest_of_model ?
					string.Format("{0}%)", GetOptionPseudoOpaqueAlpha()) : "- )";
			}

			alphaRestSlider.onValueChanged.RemoveAllListeners();
			// The slider works in steps of 5%: the default 100 puts it at 20, and slider 13 gives
			// 65%.
			alphaRestSlider.value = GetOptionPseudoOpaqueAlpha() / 5f;
			alphaRestSlider.onValueChanged.AddListener(delegate (float value) {
				option_pseudo_opaque_alpha = Mathf.RoundToInt(value * 5);
				update_alpha_rest_display();
				SceneLoader.Get<Model>().SetPseudoOpaqueAlpha();
				MessageBox.WriteRegistryLazy("unity_pseudo_opaque_alpha", option_pseudo_opaque_alpha.ToString());
				if (option_hide_rest_of_model)  // clicking on the slider forces rendering of the rest of the model
					set_hide_rest_of_model(false);
			});
			update_alpha_rest_display();

			groupsFrameToggle.onValueChanged.RemoveAllListeners();
			groupsFrameToggle.isOn = GetOptionGroupsFrame();
			groupsFrameToggle.onValueChanged.AddListener(delegate (bool value) {
				SceneLoader.Get<Model>().frameAroundGroups = value;
				SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
				option_groups_frame = value;
				MessageBox.WriteRegistryLazy("unity_groups_frame", value ? "1" : "0");
			});
			
			textLabelsToggle.onValueChanged.RemoveAllListeners();
			textLabelsToggle.isOn = GetOptionTextLabels();
			textLabelsToggle.onValueChanged.AddListener(delegate (bool value) {
				option_text_labels = value;
				SceneLoader.Get<TextNotes>().UpdateTextNotes();
				// Rebuilds the page on a later one-shot event so that the text scale slider below
				// appears or disappears with the labels.
				SceneLoader.OneShotEvent(() => SettingsDialog.RefreshPage<SettingsRendering>());
				MessageBox.WriteRegistryLazy("unity_text_labels", value ? "1" : "0");
			});
			textScaleSlider.onValueChanged.RemoveAllListeners();
			if (GetOptionTextLabels()) {
				textScaleSlider.gameObject.SetActive(true);
				textScaleSlider.value = GetSliderValueFromTextScale(GetOptionTextScale());
				textScaleSlider.onValueChanged.AddListener(delegate (float value) {
					option_text_scale = GetTextScaleFromSliderValue(value);
					UpdateTextScaleLabel();
					MessageBox.WriteRegistryLazy("unity_text_scale", string.Format("{0:F6}", option_text_scale));
				});
				UpdateTextScaleLabel();
			} else
				textScaleSlider.gameObject.SetActive(false);

			// Without a server connection for edits, the date/time toggle is shown off and
			// disabled. option_use_time_date itself is left unchanged and applies again once
			// connected.
			bool has_no_server_connection = !SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
			bool use_time_date = option_use_time_date && !has_no_server_connection;
			useTimeDateToggle.onValueChanged.RemoveAllListeners();
			useTimeDateToggle.isOn = use_time_date;
			useTimeDateToggle.interactable = !has_no_server_connection;
			useTimeDateToggle.onValueChanged.AddListener(delegate (bool value) {
				options_follows_sketchup = false;
				// Seeds the manual sun direction from the current one if none was picked yet, so
				// switching to manual starts from where the sun is now.
				SetupSunDirectionManual(null);
				option_use_time_date = value;
				UpdateOptions();
			});

			turnsWithModelToggle.onValueChanged.RemoveAllListeners();
			turnsWithModelToggle.isOn = GetOptionSunTurnsWithModel();
			turnsWithModelToggle.onValueChanged.AddListener(delegate (bool value) {
				option_sun_turns_with_model = value;
				UpdateOptions();
				// The registry write uses WriteRegistry, not the lazy form, and is deferred to a
				// one-shot event together with the custom sky save.
				SceneLoader.OneShotEvent(() => {
					MessageBox.WriteRegistry("unity_sun_turns_with_model", value ? "1" : "0");
					if (SkyboxPicker.CustomSkybox)  // need to refresh the skybox settings if custom
						SkyboxPicker.SaveInRegistry();  // (this checkbox is saved in the sky settings)
				});
			});

			UnityAction update_time_and_date_displayed = delegate () {
				string text_time = "n/a", text_date = "n/a";
				// Both labels show "n/a" until a shadow time has been received.
				if (option_shadow_time != null) {
					var time = ((DateTime)option_shadow_time).TimeOfDay;
					text_time = string.Format("{0:D2}:{1:D2}", time.Hours, time.Minutes);
					string[] months = new string[] {
						"jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
					text_date = string.Format("{0}.{1:D2}", months[((DateTime)option_shadow_time).Month - 1],
						((DateTime)option_shadow_time).Day);
				}
				shadowTimeSlider.GetComponentInChildren<Text>(true).text = text_time;
				shadowDateSlider.GetComponentInChildren<Text>(true).text = text_date;
			};
			// Shared by both sliders: it ignores its argument and rebuilds the date from both
			// slider values, then sends it.
			UnityAction<float> send_time_date = delegate (float a)
			{
				if (option_shadow_time == null)
					return;

				int year = ((DateTime)option_shadow_time).Year;
				// January 1 of the current year, plus the time slider in seconds, plus the whole
				// number of days from the date slider.
				DateTime dt = new DateTime(year, 1, 1);
				dt = dt.AddSeconds(shadowTimeSlider.value);
				dt = dt.AddDays((int)shadowDateSlider.value);
				// In a 365-day year, a date slider at 365 lands in the next year; it is stepped
				// back one day to the last day of the year.
				while (dt.Year > year)  // leap days or whatever
					dt = dt.AddDays(-1);
				option_shadow_time = dt;
				update_time_and_date_displayed();

				// Converts back to Unix seconds, as SetupShadowTime expects.
				long seconds = (long)(dt.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

				var ops = new SCG.List<KBase>();
				ops.Add(new KShadowTime { time_t = seconds });
				SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
			};
			shadowTimeSlider.onValueChanged.RemoveAllListeners();
			shadowDateSlider.onValueChanged.RemoveAllListeners();
			// The pick-sun button appears exactly when the date/time sliders are hidden.
			buttonPickSun.gameObject.SetActive(!use_time_date);
			shadowTimeSlider.gameObject.SetActive(use_time_date);
			shadowDateSlider.gameObject.SetActive(use_time_date);
			string hint_shadows = null;
			if (option_shadow_time != null) {
				shadowTimeSlider.interactable = true;
				// Values are set before the listeners are added. The date slider is 0-based,
				// matching AddDays in send_time_date.
				shadowTimeSlider.value = (float)((DateTime)option_shadow_time).TimeOfDay.TotalSeconds;
				shadowTimeSlider.onValueChanged.AddListener(send_time_date);
				shadowDateSlider.interactable = true;
				shadowDateSlider.value = ((DateTime)option_shadow_time).DayOfYear - 1;
				shadowDateSlider.onValueChanged.AddListener(send_time_date);
				hint_shadows = original_hint_shadows;
			} else {
				shadowTimeSlider.interactable = false;
				shadowDateSlider.interactable = false;
				hint_shadows = "Position of the sun outside the warehouse.\nCANNOT BE BASED ON DATE/TIME HERE:\nthis would require a link with Sketchup";
			}
			update_time_and_date_displayed();
			if (hint_shadows != null) {
				var hip = shadowTimeSlider.GetComponentInParent<HintInPopupDialog>();
				// The hint is captured the first time any hint is applied. After that,
				// original_hint_shadows holds the component's first hint and is not overwritten by
				// the no-date/time text.
				if (original_hint_shadows == null)
					original_hint_shadows = hip.hint;
				hip.hint = hint_shadows;
			}

			// settingSliders must hold at least four entries, in this order: quality, shadows,
			// ambient light, ambient occlusion.
			option_quality.InitializeSliderWithText(settingSliders[0], value => AdjustDisplayQuality(), 
				() => HighQualitySetting ? "high" : "low");
			option_q_shadows.InitializeSliderWithText(settingSliders[1], value => AdjustDisplayQuality(),
				() => ShadowsPercentageSetting.ToString() + "%");
			option_q_ambient_light.InitializeSliderWithText(settingSliders[2], value => AdjustDisplayQuality(),
				() => AmbientLightPercentageSetting.ToString() + "%");
			option_q_ao.InitializeSliderWithText(settingSliders[3], value => AdjustDisplayQuality(),
				() => AmbientOcclusionPercentageSetting.ToString() + "%");

			Text label = buttonCustomWarehouse.GetComponentInChildren<Text>();
			string custom_warehouse_button_hint;
			CWMode cwmode;
			// Three cases: no custom warehouse yet means Set; a custom one while inside the
			// warehouse means Reset; a custom one while outside means Change. The chosen mode is
			// captured by the click handler.
			if (!CustomWarehouse.HasGotCustomWarehouse) {
				label.text = "Set model as custom background";
				custom_warehouse_button_hint = "Replace the default warehouse background with\nthe currently loaded model, at its current position.\nNote that edges are never shown on custom warehouse models";
				cwmode = CWMode.Set;
			} else if (InWarehouseNow) {
				label.text = "Reset default warehouse";
				custom_warehouse_button_hint = "Remove the custom background model and\nuse the default warehouse again";
				cwmode = CWMode.Reset;
			} else {
				label.text = "Change custom background model";
				custom_warehouse_button_hint = "Change the custom background model to the\ncurrently loaded model at its current position.\nNote that edges are never shown on custom warehouse models";
				cwmode = CWMode.Change;
			}
			buttonCustomWarehouse.onClick.RemoveAllListeners();
			buttonCustomWarehouse.onClick.AddListener(delegate () { ClickCustomWarehouse(cwmode); });
			buttonCustomWarehouse.GetComponent<HintInPopupDialog>().hint = custom_warehouse_button_hint;

			var passthrough_not_available_hint = new List<string> {
				"Passthrough cannot be enabled in the current",
				"configuration. It requires either a Quest headset",
				"or a Pico Neo in standalone mode." };
			passthroughDropdown.onValueChanged.RemoveAllListeners();
			if (SkyboxPicker.CanEnablePassthrough) {
				passthroughDropdown.interactable = true;
				passthroughDropdown.options = new List<Dropdown.OptionData> {
					new Dropdown.OptionData("Passthrough: disabled"),
					new Dropdown.OptionData("Passthrough: regular mode"),
					new Dropdown.OptionData("Passthrough: edge-enhanced"),
					new Dropdown.OptionData("Passthrough: room depth"),
				};
				// SkyboxPicker modes 32..34 map to dropdown entries 1..3; any other mode shows
				// entry 0, "disabled".
				int value = SkyboxPicker.DefaultSkyboxMode - 31;
				if (value < 1 || value > 3)
					value = 0;
				passthroughDropdown.value = value;
				passthroughDropdown.onValueChanged.AddListener(delegate (int value) {
					// Reverse mapping: entries 1..3 become modes 32..34, and entry 0 passes 0 to
					// UseDefaultSkybox.
					if (value >= 1 && value <= 3)
						value += 31;
					UseDefaultSkybox(value);
				});
				// When passthrough is available, the not-available text is replaced by usage
				// notes; the same list fills the hint in both cases.
				passthrough_not_available_hint.Clear();
				passthrough_not_available_hint.Add("Passthrough uses the image gathered from the");
				passthrough_not_available_hint.Add("cameras on the headset to show your surroundings.");
				passthrough_not_available_hint.Add("");
				passthrough_not_available_hint.Add("With Oculus Link to a PC, you need to enable");
				passthrough_not_available_hint.Add("passthrough in the PC's Oculus App: Settings → Beta →");
				passthrough_not_available_hint.Add("Developer Runtime Features → Passthrough over Oculus Link.");
				passthrough_not_available_hint.Add("");
				passthrough_not_available_hint.Add("The 'edge-enhanced' mode can be useful when viewing");
				passthrough_not_available_hint.Add("a large model to avoid hitting the real walls.");
				passthrough_not_available_hint.Add("");
				passthrough_not_available_hint.Add("The 'room depth' mode (Quest 3 only) uses the");
				passthrough_not_available_hint.Add("3D shape of the room, which you need to set up in");
				passthrough_not_available_hint.Add("the Quest's main menu: Settings → Physical space →");
				passthrough_not_available_hint.Add("Space setup → Setup. You may also want to remove");
				passthrough_not_available_hint.Add("the guardian, for example by redrawing the boundary");
				passthrough_not_available_hint.Add("one meter beyond your walls.");
			} else {
				passthroughDropdown.value = 0;
				passthroughDropdown.interactable = false;
			}
			passthroughDropdown.GetComponentInParent<HintInPopupDialog>().hint = 
				string.Join("\n", passthrough_not_available_hint);

			var on_change_fog = new UnityAction<float>(delegate (float a) {
				options_follows_sketchup = false;
				// Both fog sliders share this handler and read both values. Brightness sets a gray
				// between black and white.
				float density = fogSilder.value;
				Color fog_color = Color.Lerp(Color.black, Color.white, fogBrightnessSlider.value);
				// A density below 0.001 turns fog off entirely and shows the no-fog text in place
				// of the brightness slider.
				if (density < 0.001) {
					option_fog = null;
					ShowBrightnessSlider(false);
				} else {
					option_fog = new Model.FogInfo { density = density, color = fog_color };
					ShowBrightnessSlider(true);
				}
				SceneLoader.Get<Model>().SetFogInfo();
			});
			fogSilder.onValueChanged.RemoveAllListeners();
			fogSilder.value = option_fog != null ? (float)option_fog.density : 0;
			fogSilder.onValueChanged.AddListener(on_change_fog);
			fogBrightnessSlider.onValueChanged.RemoveAllListeners();
			if (option_fog == null || option_fog.density == 0) {
				ShowBrightnessSlider(false);
			} else {
				// The fog color is a gray, so its green channel equals the brightness slider
				// value.
				fogBrightnessSlider.value = option_fog.color.g;
				ShowBrightnessSlider(true);
			}
			fogBrightnessSlider.onValueChanged.AddListener(on_change_fog);

			skyboxOrientationButton.interactable = SkyboxPicker.CustomSkybox;
		}

		float GetSliderValueFromTextScale( float scale )
		{
			// Non-finite or near-zero scales fall back to 1, which is slider 0.
			if (!CheckFinite.IsFinite(scale) ||  scale < 1.0E-8f)
				scale = 1;
			// Base-10 log scale with 8 slider steps per factor of ten: scale 1 gives 0, slider 8
			// gives 10x, and slider -8 gives 0.1x.
			return Mathf.Log10(scale) * 8;
		}
		float GetTextScaleFromSliderValue( float sb_value )
		{
			float scale = Mathf.Pow(10, sb_value / 8);
			return scale;
		}
		void UpdateTextScaleLabel()
		{
			string result;
			float scale = GetOptionTextScale();
			// The 9.9 offset keeps the rounded mantissa at two digits: mantissa falls in [9.9,
			// 99), which rounds to 10..99. For scale 9.96, exp is 0 and the mantissa 9.96 rounds
			// to "10"; with an offset of 10 it would give exp -1 and "100".
			float exp = Mathf.Floor(Mathf.Log10(scale) - Mathf.Log10(9.9f));
			float mantissa = scale * Mathf.Pow(10, -exp);
			string two = Mathf.RoundToInt(mantissa).ToString();
			Debug.Assert(two.Length == 2);
			// exp -1 means the scale lies between 0.99 and 9.9: scale 1 gives mantissa "10" and
			// prints "1", scale 2.5 prints "2.5".
			if (exp == -1) {
				if (two[1] == '0')
					result = two[0].ToString();
				else
					result = two[0].ToString() + '.' + two[1].ToString();
			} else if (exp >= 0) {
				// Scale 25 gives exp 0 and "25"; scale 150 gives exp 1, mantissa "15" and one zero
				// appended, so "150".
				result = two + new string('0', (int)exp);
			} else {
				if (two[1] == '0')
					two = two.Substring(0, 1); // remove last 0
				// Scale 0.5 gives exp -2 and mantissa "50", whose trailing zero is removed, so
				// "0.5". Each further decade down adds one leading zero.
				result = "0." + new string('0', (int)(-2 - exp)) + two;
			}
			result += "x)";
			textScaleSlider.GetComponentInChildren<Text>().text = result;
		}

		void ShowBrightnessSlider(bool active)
		{
			fogBrightnessSlider.gameObject.SetActive(active);
			noFogText.gameObject.SetActive(!active);
		}

		public void PickSunDirection()
		{
			// Does nothing without a recent controller to run the tool with.
			BaroqueUI.Controller pick_in_ctrl = PopupDialogCanvas.most_recent_ctrl;
			if (!pick_in_ctrl)
				return;

			options_follows_sketchup = false;
			// Switches to the manual sun, seeded from the current direction if none was picked
			// before. The option change is applied before the tool starts at that direction.
			SetupSunDirectionManual();
			option_use_time_date = false;
			UpdateOptions();
			SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();

			var pickSunDirection = GetComponentInChildren<T_PickSunDirection>();
			pickSunDirection.Setup(option_sun_direction_manual);
			PopupDialogCanvas.Deselect();
			ToolBase.StartUsingTool(pickSunDirection, pick_in_ctrl);
		}

		public static void UpdateOptions()
		{
			Model model = SceneLoader.Get<Model>();
			// While following SketchUp, the model's allowed actions and fog replace the local
			// options. The hide-rest comparison must come before the overwrite, otherwise the
			// change would never be detected and NetworkConn never notified.
			if (options_follows_sketchup) {
				if (option_hide_rest_of_model != model.allowed_actions[Model.AA_HIDE_REST_OF_MODEL])
					SceneLoader.OneShotEvent(SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged);
				option_show_edges = !model.allowed_actions[Model.AA_HIDE_EDGES];
				option_hide_rest_of_model = model.allowed_actions[Model.AA_HIDE_REST_OF_MODEL];
				option_fog = model.linear_fog_info;
			}
			if (model.geometry != null)
				model.geometry.UpdateEdgeStyle();
			model.SetShadowInfo();
			model.SetFogInfo();
			// Refreshing the page runs PreparePanel again, so all controls reflect the updated
			// options.
			SettingsDialog.RefreshPage<SettingsRendering>();
		}

		public void SkyboxImageButton()
		{
			BaroqueUI.Controller ctrl = PopupDialogCanvas.most_recent_ctrl;
			if (!ctrl)
				return;
			// Extra buttons in the file dialog pick built-in skies by index instead of a file.
			var toggles = new FileOpenDialog.ExtraButton[] {
				new FileOpenDialog.ExtraButton { text = "use default sky", action = () => UseDefaultSkybox(0) },
				new FileOpenDialog.ExtraButton { text = "sunny sky"     , action = () => UseDefaultSkybox(1) },
			};
			// The folder context is static and survives between openings; the first time, it
			// starts in the folder of the current custom sky image if there is one.
			if (_skybox_folder_context == null) {
				_skybox_folder_context = FileOpenDialog.FolderContext.NewPictureContext();
				if (SkyboxPicker.CustomSkyboxFilename != null)
					_skybox_folder_context.last_seen_directory = Path.GetDirectoryName(SkyboxPicker.CustomSkyboxFilename);
			}
			FileOpenDialog.OpenFileOpenDialog(ctrl, "Sky 360° image file", UseSkyboxFile, 
				_skybox_folder_context, transform, toggles);
		}
		static FileOpenDialog.FolderContext _skybox_folder_context = null;

		void UseDefaultSkybox(int index)
		{
			// The whole change runs on a later one-shot event, and saving to the registry is
			// deferred by one more event after the skybox is set.
			SceneLoader.OneShotEvent(delegate () {
				SkyboxPicker.SetDefaultSkybox(index);
				SceneLoader.OneShotEvent(() => SkyboxPicker.SaveInRegistry());
				SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
				SettingsDialog.RefreshPage<SettingsRendering>();
			});
		}

		void UseSkyboxFile(string path)
		{
			SelectAndLoadFileInUnity(path, path);
		}

		static void ShowError(string display_path, string text)
		{
			// Keeps only the file name after the last slash or backslash; with neither, the whole
			// string is kept.
			int i = display_path.LastIndexOfAny(new[] { '/', '\\' });
			display_path = display_path.Substring(i + 1);   // get filename only
			var dialog = PopupDialogsContainer.GetDialog<SettingsDialog>();
			// The message box is parented to the settings dialog when one exists, otherwise to
			// nothing.
			Transform parent = dialog != null ? dialog.transform : null;
			var most_recent_ctrl = PopupDialogCanvas.most_recent_ctrl;
			MessageBoxDialog.OpenMessageBoxDialog(most_recent_ctrl, "Error", MessageBoxDialog.RED,
				"'" + display_path + "'\n" + text, parent);
		}

		static void SelectAndLoadFileInUnity(string display_path, string path)
		{
			// On failure only the error is shown; the save, teleport and refresh happen only on
			// success.
			if (!SkyboxPicker.SetCustomSkybox(path))
				ShowError(display_path, "This file could not be opened.  Check the file.  Note that its size must " +
					"be between 10 x 10 and 16384 x 16384 pixels.");
			else {
				SceneLoader.OneShotEvent(() => SkyboxPicker.SaveInRegistry());
				SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
				SettingsDialog.RefreshPage<SettingsRendering>();
			}
		}

		public void ChangeSkyOrientation()
		{
			BaroqueUI.Controller ctrl = PopupDialogCanvas.most_recent_ctrl;
			// Only applies to a custom skybox and needs a controller for the tool.
			if (!SkyboxPicker.CustomSkybox || ctrl == null)
				return;
			Model model = SceneLoader.Get<Model>();
			model.TeleportOutOfWarehouseNow();
			var this_dlg = GetComponentInParent<PopupDialogCanvas>().gameObject;

			var pick_sky_orientation = GetComponentInChildren<T_PickSkyOrientation>();
			pick_sky_orientation.Setup();
			// The dialog is hidden while the orientation tool runs; the tool's reenable callback
			// shows it again.
			pick_sky_orientation.reenable = () => this_dlg.SetActive(true);
			PopupDialogCanvas.Deselect();
			ToolBase.StartUsingTool(pick_sky_orientation, ctrl);
			this_dlg.SetActive(false);
		}

		bool InWarehouseNow {
			get { return TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse; }
		}

		enum CWMode { Set, Change, Reset }

		/// <summary>
		/// Teleport action that applies the warehouse change before the base class changes
		/// location, so the move happens with the new warehouse already loaded.
		/// </summary>
		class TeleportingSetCustomWarehouse : Model.TeleportingBackToWarehouse
		{
			internal CWMode target_mode;
			internal Transform in_front_of;
			protected override void ChangeLocation(Model model)
			{
				ClickCustomWarehouseNow(target_mode, in_front_of);
				base.ChangeLocation(model);
			}
		}
		static void ClickCustomWarehouseNow(CWMode target_mode, Transform in_front_of)
		{
			try {
				switch (target_mode) {
				case CWMode.Set:
				case CWMode.Change:
					// Set and Change dump the current model as a new warehouse file without
					// textures and load it right away, so the user sees the result before
					// confirming.
					CustomWarehouse.DumpNew(with_textures: false);
					CustomWarehouse.Reload(textures: false);

					// ask end-user
					SceneLoader.OneShotEvent(() =>
						MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
							target_mode == CWMode.Set ?
							"This is how the warehouse will look like in VR Sketch now.  It will remain " +
							"this way until you click 'reset default warehouse'.  Proceed?" :
							"Change the custom warehouse to this?",
							in_front_of, delegate (BaroqueUI.Controller ctrl2, bool accept) {
								// Accepting keeps the new file and stores it in the registry;
								// refusing deletes it and reloads the warehouse from the registry,
								// which still names the previous one.
								if (accept) {
									CustomWarehouse.ConfirmNewFile();
									CustomWarehouse.StoreUpdatedRegistry();
								} else {
									CustomWarehouse.RemoveNewFile();
									CustomWarehouse.LoadFromRegistry(force_reload:true);
								}
								SceneLoader.OneShotEvent(() => SettingsDialog.RefreshCurrentPage());
							}));
					break;
				case CWMode.Reset:
					// The standard warehouse is shown before the question. Refusing reloads the
					// custom one from the registry, and accepting deletes its file.
					CustomWarehouse.ResetStandardWarehouse();
					CustomWarehouse.RemoveNewFile();
					// ask end-user
					SceneLoader.OneShotEvent(() =>
						MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
							"Remove the custom warehouse?", in_front_of,
							delegate (BaroqueUI.Controller ctrl2, bool accept) {
								if (accept) {
									CustomWarehouse.RemoveOldFile();
									CustomWarehouse.StoreUpdatedRegistry();
								} else
									CustomWarehouse.LoadFromRegistry(force_reload: true);
								SceneLoader.OneShotEvent(() => SettingsDialog.RefreshCurrentPage());
							}));
					break;
				}
			} catch (Exception e) {
				Debug.LogException(e);
			}
		}

		void ClickCustomWarehouse(CWMode target_mode)
		{
			// Set and Change need the model in its final position outside the warehouse; only
			// Reset may run from inside.
			if (InWarehouseNow && target_mode != CWMode.Reset) {
				MessageBoxDialog.OpenMessageBoxDialog(null, "Custom warehouse", MessageBoxDialog.BLACK,
					"You must first exit the warehouse and put your model in the position you want.",
					buttonCustomWarehouse.transform);
				return;
			}
			var action = new TeleportingSetCustomWarehouse { target_mode = target_mode,
				in_front_of = buttonCustomWarehouse.transform };
			action.Start();
		}

		void LateUpdate()
		{
			// Assigns the text only when it changes, which avoids rebuilding the UI text every
			// frame.
			if (fpsText.text != FPSDisplay.current_fps)
				fpsText.text = FPSDisplay.current_fps;
		}

		public static void AdjustDisplayQuality()
		{
			// Applied whenever a quality slider moves: shaders are adjusted first, then the
			// default material colors.
			SceneLoader.Get<Materials>().AdjustShadersForQuality();
			SceneLoader.Get<Materials>().AdjustDefaultMaterialColors();
		}
	}
}
