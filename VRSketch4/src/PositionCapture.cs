/*
 * Serializable record of head position and rotation, plus model position, rotation and scale.
 */
using System;
using UnityEngine;

namespace VRSketch4 {

    [Serializable]
    public class PositionCapture {
        public Vector3 head_position;
        public Vector3 head_rotation;
        public Vector3 model_position;
        public Vector3 model_rotation;
        public Vector3 model_scale;
    }
}
