namespace VRSketch4
{
    /// <summary>Profiling of the background threads: named sections that requests are filed
    /// under (GeomBkgndThread tags each request with one).</summary>
    public static class BTProfiler
    {
        public class Section
        {
            public readonly string name;

            public Section(string name)
            {
                this.name = name;
            }
        }
    }
}
