/*
 * Runs a settings popup with several pages and a column of tab buttons, one per page, drawn with
 * an active prefab for the selected page. Selecting a tab rebuilds all buttons, shows the chosen
 * page and calls its PreparePanel, and deactivates the other pages one frame later. The last
 * visited page index is static, so reopening the dialog returns to it. Static helpers find a page
 * inside the open dialog so other code can refresh it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BaroqueUI;


namespace VRSketch4.Dialog {

    public class SettingsDialog : MonoBehaviour {
        public float buttonsX;
        public float buttonsYFirst;
        public float buttonsYStep;
        public Transform settingsBtnActive;
        public Transform settingsBtnInactive;
        public Text titleText;
        public PageDlg[] allPages;

        Transform[] settings_buttons;
        /// <summary>
        /// Static, so it is shared by every dialog instance and remembered after the dialog closes.
        /// </summary>
        static int last_visited_page;


        void Start() {
            // The pages are hidden and the initial page is activated only if no buttons have been
            // built yet.
            if (settings_buttons == null) {
                foreach (var page in allPages)
                    page.gameObject.SetActive(false);

                ActivatePageNumber(last_visited_page);
            }
        }
        
        void ActivatePageNumber(int page_number) {
            var canvas = GetComponentInChildren<PopupDialogCanvas>(true);
            if (canvas == null) return;

            // Button x is measured from the canvas's left edge. With buttonsX 40 and a canvas 400
            // wide, the button sits at -160.
            float px = 0.5f * (canvas.transform as RectTransform).rect.width;   // NOTE: needs the right scale for the canvas
            if (settings_buttons == null)
                settings_buttons = new Transform[allPages.Length];
            // Every button is destroyed and recreated, since the selected one uses a different
            // prefab. Each new button gets a single click listener.
            for (int i = 0; i < settings_buttons.Length; i++) {
                //Once the "setting_button" is not null but does not exist, the instantiation of a new button will not be
                //performed. We correct this by removing each button:
                Transform button = settings_buttons[i];
                if (button != null) {
                    button.gameObject.DestroyGameObject();
                    settings_buttons[i] = null;
                }

                var prefab = i == page_number ? settingsBtnActive : settingsBtnInactive;
                button = Instantiate(prefab, canvas.transform);
                settings_buttons[i] = button;
                button.localPosition = new Vector3(buttonsX - px, buttonsYFirst + i * buttonsYStep, 0);
                button.localRotation = Quaternion.identity;
                button.localScale = Vector3.one;
                button.GetComponentInChildren<Text>().text = allPages[i].pageName;

                // A per-iteration copy, so each listener activates its own page and not the loop's
                // final index.
                int pagenum = i;
                button.GetComponentInChildren<ButtonWithTransition>().onClick.AddListener(
                    () => ActivatePageNumber(pagenum));

                _HideOrShowPanel(allPages[i], i == page_number);
            }
            last_visited_page = page_number;
        }
        
        /// <summary>
        /// pageActive is set before PreparePanel runs, so RefreshPage sees the new state.
        /// Deactivating a hidden page waits one frame through _Activate.
        /// </summary>
        void _HideOrShowPanel(PageDlg page, bool active) {
            page.pageActive = active;
            if (active) {
                titleText.text = page.pageName;
                page.gameObject.SetActive(true);
                page.PreparePanel();
            }
            else
                StartCoroutine(_Activate(page, false));
        }

        IEnumerator _Activate(PageDlg page, bool active) {
            yield return null;
            page.gameObject.SetActive(active);
        }


        // -------------------- external API --------------------


        public static T GetPage<T>() where T : PageDlg {
            // Returns null when the dialog is not open. Inactive pages are searched as well.
            var dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg == null)
                return null;
            return dlg.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// Activates the first page of type T. Does nothing if there is none.
        /// </summary>
        public void ActivatePage<T>() where T : PageDlg {
            for (int i = 0; i < allPages.Length; ++i)
                if (allPages[i] is T) {
                    ActivatePageNumber(i);
                    return;
                }
        }

        /// <summary>
        /// Only rebuilds the page if it is the active one. Inactive pages are rebuilt when
        /// activated.
        /// </summary>
        public static void RefreshPage<T>() where T : PageDlg {
            /* Refresh a page in SettingsDialog. Should only be used in circumstances where
             * the default "price" of refreshing a page (up to several seconds) is acceptable.
             */
            var page = GetPage<T>();
            if (page != null && page.pageActive)
                page.PreparePanel();
        }

        /// <summary>
        /// Rebuilds the tab buttons and re-prepares the last visited page.
        /// </summary>
        public static void RefreshCurrentPage() {
            var dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
            if (dlg != null)
                dlg.ActivatePageNumber(last_visited_page);
        }
    }
}
