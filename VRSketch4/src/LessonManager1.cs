using System.IO;
using UnityEngine;
using VRSketch4;

namespace VRSketchTutorial
{
    /// <summary>
    /// The tutorial that the Plug runs on its tutorial model: a lesson shows the tutorial stand in
    /// front of the user, and a lesson's video (a recording in VideoReader's format, sent by the
    /// Plug) plays back, its teacher moving in the model.
    /// </summary>
    public class LessonManager1 : MonoBehaviour
    {
        public TutorialStand tutorialStand;   // set from the editor

        VideoReader video;

        /// <summary>
        /// The stand shows at the next frame, after the model's first placement (whose teleport
        /// hides the stand of a tutorial model) that the same load runs.
        /// </summary>
        public void StartTutorial(int lesson)
        {
            SceneLoader.OneShotEvent(() => tutorialStand.Show(lesson));
        }

        public void StartTutorialVideo(byte[] rawdata)
        {
            StopVideo();
            var reader = new VideoReader();
            reader.Open("tutorial video", new MemoryStream(rawdata), SceneLoader.Get<Model>().transform);
            video = reader;
        }

        public void StopTutorial()
        {
            StopVideo();
            TutorialStand.HideTutorialStand();
        }

        void FixedUpdate()
        {
            if (video == null)
                return;
            // Ends at the update after the last frame, so that its pose is seen.
            if (video.ReplayFinished())
                StopVideo();
            else
                video.DoFixedUpdate();
        }

        void StopVideo()
        {
            if (video != null)
                video.Close();
            video = null;
        }
    }
}
