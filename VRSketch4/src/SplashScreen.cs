using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VRSketchCloud;

namespace VRSketch4
{
    /// <summary>
    /// The loading screen shown while a model arrives: the component definitions (counted against
    /// the Plug's estimate), then the textures, while the background thread builds the picking
    /// tree (groups processed out of all groups). Each part fills its share of the progress bar.
    /// The Th_ methods run on the background thread; Update shows the progress.
    /// </summary>
    public class SplashScreen : MonoBehaviour
    {
        public GameObject splashRoot;
        public Text titleText;
        public Text progressText;
        public Image progressBar;
        public CollabCode collabCodePrefab;

        const float SHARE_CDEFS = 0.5f, SHARE_TEXTURES = 0.2f, SHARE_BVH = 0.3f;

        bool showing;
        int cdef_estimate, cdefs_received;
        bool all_cdefs_received;
        int textures_expected, textures_received;
        bool all_textures_received;
        int bvh_done, bvh_total;            // written by the background thread
        volatile bool bvh_complete;

        public float progress { get; private set; }

        public void ShowSplashScreen(int num_cdef_estimates, MultiPlayerNetworking mp_session)
        {
            showing = true;
            cdef_estimate = Mathf.Max(1, num_cdef_estimates);
            cdefs_received = 0;
            all_cdefs_received = false;
            textures_expected = 0;
            textures_received = 0;
            all_textures_received = false;
            Interlocked.Exchange(ref bvh_done, 0);
            Interlocked.Exchange(ref bvh_total, 0);
            bvh_complete = false;
            titleText.text = mp_session != null ? "Joining the collaborative session..." : "Loading the model...";
            splashRoot.SetActive(true);
            Update();
        }

        public void ProgressReceiveCDef()
        {
            cdefs_received++;
        }

        public void CompleteReceivedAllCDefs(int num_textures)
        {
            all_cdefs_received = true;
            textures_expected = num_textures;
            all_textures_received = num_textures == 0;
        }

        public void ProgressReceiveTexture()
        {
            textures_received++;
        }

        public void CompleteReceivedAllTextures()
        {
            all_textures_received = true;
        }

        public void CompleteLoadingModel()
        {
            showing = false;
            splashRoot.SetActive(false);
        }

        public void Th_SetBVHTreeEstimate(int groups_done, int groups_total)
        {
            Interlocked.Exchange(ref bvh_total, groups_total);
            Interlocked.Exchange(ref bvh_done, groups_done);
        }

        public void Th_BVHTreeComplete()
        {
            bvh_complete = true;
        }

        /// <summary>
        /// Shows the screen where the code of a collaborative session is entered, unless it is
        /// already there. console_start: the session was started from the CAD host's side, whose code
        /// follows.
        /// </summary>
        public void ShowCollabScreenNote(bool console_start)
        {
            titleText.text = console_start ? "Joining the collaborative session started in the CAD host..."
                                           : "Enter the code of the collaborative session";
            progressText.text = "";
            splashRoot.SetActive(true);
            if (FindObjectOfType<CollabCode>() == null)
                Instantiate(collabCodePrefab, splashRoot.transform);
        }

        void Update()
        {
            if (!showing)
                return;
            float cdefs = all_cdefs_received ? 1f : Mathf.Min(cdefs_received / (float)cdef_estimate, 0.99f);
            float textures = all_textures_received ? 1f : textures_expected == 0 ? 0f : textures_received / (float)textures_expected;
            int done = Volatile.Read(ref bvh_done), total = Volatile.Read(ref bvh_total);
            float bvh = bvh_complete ? 1f : total == 0 ? 0f : Mathf.Min(done / (float)total, 0.99f);
            progress = SHARE_CDEFS * cdefs + SHARE_TEXTURES * textures + SHARE_BVH * bvh;

            progressBar.fillAmount = progress;
            if (!all_cdefs_received)
                progressText.text = string.Format("receiving the model: {0} / ~{1}", cdefs_received, cdef_estimate);
            else if (!all_textures_received)
                progressText.text = string.Format("receiving the textures: {0} / {1}", textures_received, textures_expected);
            else
                progressText.text = string.Format("preparing: {0:F0}%", 100 * progress);
        }
    }
}
