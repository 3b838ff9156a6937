using UnityEngine;
using BaroqueUI;

namespace VRSketchTutorial
{
    /// <summary>
    /// The stand beside the user during the tutorial, holding one page per lesson (its children
    /// named "Lesson N"). Shown in front of the user when a lesson starts; hidden when the tutorial
    /// stops or the user teleports away in the tutorial model.
    /// </summary>
    public class TutorialStand : MonoBehaviour
    {
        const float DISTANCE = 1.2f;

        internal void Show(int lesson)
        {
            Transform head = Baroque.GetHeadTransform();
            Vector3 forward = head.forward;
            forward.y = 0;
            if (forward.sqrMagnitude < 1e-6f)    // looking straight up or down
                forward = Vector3.forward;
            forward.Normalize();
            transform.position = new Vector3(head.position.x, 0, head.position.z) + forward * DISTANCE;
            transform.rotation = Quaternion.LookRotation(forward);
            for (int i = 0; i < transform.childCount; i++)
            {
                var page = transform.GetChild(i);
                page.gameObject.SetActive(page.name == "Lesson " + lesson);
            }
            gameObject.SetActive(true);
        }

        public static void HideTutorialStand()
        {
            var stand = FindObjectOfType<TutorialStand>();
            if (stand != null)
                stand.gameObject.SetActive(false);
        }
    }
}
