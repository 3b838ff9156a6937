/*
 * Shows a spinning, fading-in wait model on each tracked controller while a wait is in progress.
 * StartWaitAnimation records the start time and activates the object; HideWaitAnimation only
 * clears that time, after which the next Update deactivates the object, fires the stat event and
 * destroys the models. Per-controller models are kept in wait_models through GetAdditionalData and
 * share one copied material.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4 {

    public class WaitAnimation : MonoBehaviour {
        public GameObject waitPrefab;
        public Timed.Time start_wait_animation = Timed.Time.Zero;

        StatEvent wait_anim_stat_event;
        Material wait_material;
        WaitModel[] wait_models = new WaitModel[0];

        class WaitModel {
            internal Transform tr;
            internal bool kill;
        }

        public void StartWaitAnimation(bool record_stat_event)
        {
            start_wait_animation = Timed.time;
            gameObject.SetActive(true);
            if (record_stat_event)
                wait_anim_stat_event.Rearm();
            else
                wait_anim_stat_event.TurnOff();
        }

        public void HideWaitAnimation()
        {
            start_wait_animation = Timed.Time.Zero;
        }

        /// <summary>
        /// Every existing model is first marked for removal and models on controllers tracked this
        /// frame are unmarked, so untracked controllers lose theirs at the end.
        /// </summary>
        void Update()
        {
            foreach (var wm in wait_models)
                wm.kill = wm.tr != null;

            if (start_wait_animation.seconds > 0) {
                foreach (var ctrl in Baroque.GetControllers()) {
                    if (!ctrl.isTrackingWithSomeConfidence)
                        continue;

                    var wm = ctrl.GetAdditionalData<WaitModel>(ref wait_models);
                    if (wm.tr == null) {
                        wm.tr = Instantiate(waitPrefab.transform, ctrl.transform);
                        wm.tr.localScale = new Vector3(2.55f, 2.55f, 1);
                        var rend = wm.tr.GetComponentInChildren<MeshRenderer>();
                        // The first model's material is copied once and shared by all, so one
                        // colour change fades every model.
                        if (wait_material == null)
                            wait_material = new Material(rend.sharedMaterial);
                        rend.sharedMaterial = wait_material;
                    }

                    Vector3 pos = Vector3.zero;
                    switch (ctrl.controllerModel) {
                    case BaroqueUI.Controller.Model.HTCVive:
                        pos = new Vector3(0, 0.01f, -0.05f);
                        break;
                    case BaroqueUI.Controller.Model.OculusTouch:
                    case BaroqueUI.Controller.Model.PicoNeo3:
                    case BaroqueUI.Controller.Model.Other:
                        pos = new Vector3(0, 0.005f, 0);
                        break;
                    case BaroqueUI.Controller.Model.Knuckles:
                        pos = ctrl.hotspot.localPosition;
                        pos.y += 0.0362f;
                        break;
                    case BaroqueUI.Controller.Model.VRInk:
                        break;
                    }
                    wm.tr.localPosition = pos;
                    wm.tr.localRotation = Quaternion.Euler(90, 0, Timed.time.MultiplyModulo(-270f, 360));
                    wm.kill = false;
                }

                if (wait_material != null) {
                    // Alpha grows as the square of twice the elapsed time, capped at 0.85: 0.25 at
                    // 0.25 seconds, reaching the cap near 0.46 seconds.
                    float alpha = Timed.time - start_wait_animation;
                    alpha *= 2;
                    alpha *= alpha;
                    if (alpha > 0.85f)
                        alpha = 0.85f;
                    wait_material.color = new Color(0, 0, 0, alpha);
                }
            }
            else {
                // Once hidden, no model is unmarked, so the loop below destroys them all.
                gameObject.SetActive(false);
                wait_anim_stat_event.Fire("wait animation");
            }

            foreach (var wm in wait_models)
                if (wm.kill) {
                    DestroyExtensions.DestroyGameObject(wm.tr.gameObject);
                    wm.tr = null;
                }
        }
    }
}
