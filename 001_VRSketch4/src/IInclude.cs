namespace VRSketch4
{
    /// <summary>
    /// What T_CopyAlongSpline lets FindClosest pick, said as the Selection flags that FindClosest
    /// takes: groups are accepted; with a path, edges and points stay pickable (nothing to ignore);
    /// without one, only faces are picked. The selection is not a pick flag, so SELECTED_ONLY
    /// adds nothing.
    /// </summary>
    public static class IInclude
    {
        public const int GROUPS = Selection.ACCEPT_SUBGROUP;
        public const int ALL_EDGES = 0;
        public const int POINTS = 0;
        public const int SELECTED_ONLY = 0;
        public const int FACE_PICK_INSIDE = Selection.ONLY_FACE;
    }
}
