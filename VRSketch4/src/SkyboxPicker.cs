using System;
using System.Globalization;
using System.IO;
using BaroqueUI;
using UnityEngine;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// The sky seen outside the warehouse: one of the default skies (mode 0 the default sky, 1
    /// the sunny sky), a passthrough mode (32 regular, 33 edge-enhanced, 34 room depth: the
    /// headset's cameras show the room and the warehouse never appears), or a custom 360° image
    /// whose orientation (yaw, elevation in degrees) the user can grab. The custom sky turns with
    /// the model when the "turns with model" option was on when its settings were saved. Fog
    /// makes the sky a uniform colour. The choice is kept in the registry ("unity_skybox").
    /// A renderer: it sets the skybox material and the cameras' background, nothing is drawn.
    /// </summary>
    public class SkyboxPicker : MonoBehaviour
    {
        public Material[] defaultSkyboxes;      // by mode: 0 default sky, 1 sunny sky
        public Material customSkyboxMaterial;   // panoramic sky taking _MainTex, _Rotation, _Elevation

        const string REGISTRY_KEY = "unity_skybox";
        const int PASSTHROUGH_FIRST = 32, PASSTHROUGH_LAST = 34;
        const float SMOOTH_TURN_DEGREES_PER_SECOND = 90f;
        const int MIN_SIZE = 10, MAX_SIZE = 16384;

        static SkyboxPicker instance;

        public static int DefaultSkyboxMode { get; private set; }
        public static bool CustomSkybox { get; private set; }
        public static string CustomSkyboxFilename { get; private set; }

        static Texture2D custom_texture;
        static Vector2 custom_orientation;
        static bool custom_turns_with_model;
        static Color? uniform_color;
        static float shown_yaw, target_yaw;

        public static bool AlwaysHideWarehouse =>
            !CustomSkybox && DefaultSkyboxMode >= PASSTHROUGH_FIRST && DefaultSkyboxMode <= PASSTHROUGH_LAST;

        /// <summary>Passthrough needs the cameras of an Oculus Quest headset.</summary>
        public static bool CanEnablePassthrough => OVRPlugin.GetSystemHeadsetType() != OVRPlugin.SystemHeadset.None;

        void Awake()
        {
            instance = this;
            Apply();
        }

        /// <summary>Line: mode;yaw;elevation;turns-with-model (0/1);custom file (empty if none).</summary>
        public static void LoadFromRegistry()
        {
            string[] words = MessageBox.ReadRegistry(REGISTRY_KEY, "").Split(new[] { ';' }, 5);
            int mode = 0;
            float yaw = 0, elevation = 0;
            if (words.Length >= 4)
            {
                int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out mode);
                float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out yaw);
                float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out elevation);
                custom_turns_with_model = words[3] == "1";
            }
            DefaultSkyboxMode = mode;
            CustomSkybox = false;
            if (words.Length == 5 && words[4] != "" && SetCustomSkybox(words[4]))
                custom_orientation = new Vector2(yaw, elevation);
            Apply();
            FixCustomSkyboxOrientation(screen_is_black: true);
        }

        public static void SaveInRegistry()
        {
            custom_turns_with_model = SettingsRendering.GetOptionSunTurnsWithModel();
            string line = string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3};{4}",
                DefaultSkyboxMode, custom_orientation.x, custom_orientation.y,
                custom_turns_with_model ? "1" : "0", CustomSkybox ? CustomSkyboxFilename : "");
            MessageBox.WriteRegistry(REGISTRY_KEY, line);
            FixCustomSkyboxOrientation(screen_is_black: true);
        }

        public static void SetDefaultSkybox(int mode)
        {
            DefaultSkyboxMode = mode;
            CustomSkybox = false;
            Apply();
        }

        /// <summary>
        /// Loads a 360° image file as the sky. False if the file can't be read or decoded, or if
        /// its size is not between 10 x 10 and 16384 x 16384 pixels; the sky is then unchanged.
        /// </summary>
        public static bool SetCustomSkybox(string path)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Sky image " + path + ": " + e.Message);
                return false;
            }
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(data) ||
                    texture.width < MIN_SIZE || texture.height < MIN_SIZE ||
                    texture.width > MAX_SIZE || texture.height > MAX_SIZE)
            {
                texture.DestroyTexture();
                return false;
            }
            if (custom_texture != null)
                custom_texture.DestroyTexture();
            custom_texture = texture;
            CustomSkyboxFilename = path;
            CustomSkybox = true;
            custom_orientation = Vector2.zero;
            Apply();
            FixCustomSkyboxOrientation(screen_is_black: true);
            return true;
        }

        public static Vector2 GetCustomSkyboxOrientation() => custom_orientation;

        public static void SetCustomSkyboxOrientation(Vector2 orientation)
        {
            // The elevation stays between straight down and straight up.
            orientation.y = Mathf.Clamp(orientation.y, -90f, 90f);
            custom_orientation = orientation;
            FixCustomSkyboxOrientation(screen_is_black: true);
        }

        /// <summary>
        /// Recomputes the custom sky's yaw after the model turned. While the screen is black the
        /// sky jumps there; otherwise it turns there smoothly, so the view does not jerk.
        /// </summary>
        public static void FixCustomSkyboxOrientation(bool screen_is_black)
        {
            target_yaw = custom_orientation.x;
            if (custom_turns_with_model)
            {
                var model = SceneLoader.Get<Model>();
                if (model != null)
                    target_yaw += model.transform.rotation.eulerAngles.y;
            }
            if (screen_is_black || !CustomSkybox)
                shown_yaw = target_yaw;
            SetCustomMaterialOrientation();
        }

        /// <summary>A colour (the fog's) replaces the sky; null gives the sky back.</summary>
        public static void SetUniformColor(Color? color)
        {
            uniform_color = color;
            Apply();
        }

        void Update()
        {
            if (!CustomSkybox || shown_yaw == target_yaw)
                return;
            float delta = Mathf.DeltaAngle(shown_yaw, target_yaw);
            float step = SMOOTH_TURN_DEGREES_PER_SECOND * Time.deltaTime;
            shown_yaw = Mathf.Abs(delta) <= step ? target_yaw : shown_yaw + Mathf.Sign(delta) * step;
            SetCustomMaterialOrientation();
        }

        static void SetCustomMaterialOrientation()
        {
            if (instance == null || !CustomSkybox)
                return;
            instance.customSkyboxMaterial.SetFloat("_Rotation", Mathf.Repeat(shown_yaw, 360f));
            instance.customSkyboxMaterial.SetFloat("_Elevation", custom_orientation.y);
        }

        static void Apply()
        {
            if (instance == null)
                return;
            bool passthrough = AlwaysHideWarehouse;
            if (CustomSkybox)
            {
                instance.customSkyboxMaterial.mainTexture = custom_texture;
                RenderSettings.skybox = instance.customSkyboxMaterial;
                SetCustomMaterialOrientation();
            }
            else if (!passthrough)
                RenderSettings.skybox = instance.defaultSkyboxes[Mathf.Clamp(DefaultSkyboxMode, 0, instance.defaultSkyboxes.Length - 1)];

            // Passthrough shows the headset's cameras through a fully transparent background.
            foreach (var cam in Baroque.GetAllCameras())
            {
                if (passthrough)
                {
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = Color.clear;
                }
                else if (uniform_color.HasValue)
                {
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = uniform_color.Value;
                }
                else
                    cam.clearFlags = CameraClearFlags.Skybox;
            }
        }
    }
}
