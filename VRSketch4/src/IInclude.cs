namespace VRSketch4
{
    /// <summary>
    /// What T_CopyAlongSpline lets FindClosest pick, said as the Selection flags that FindClosest
    /// takes: groups are accepted; edges, points and faces stay pickable, with a path or without
    /// one (nothing to ignore), so edges can be clicked to define the path. The selection is not
    /// a pick flag, so SELECTED_ONLY adds nothing.
    /// </summary>
    public static class IInclude
    {
        public const int GROUPS = Selection.ACCEPT_SUBGROUP;
        public const int ALL_EDGES = 0;
        public const int POINTS = 0;
        public const int SELECTED_ONLY = 0;
        public const int FACE_PICK_INSIDE = 0;
    }
}
