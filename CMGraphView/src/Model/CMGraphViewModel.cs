namespace CMGraphView.Model
{
    /// <summary>
    /// Makes graph models: each call gives a new one (the application has two, the main plot and
    /// the scattering-factors plot).
    /// </summary>
    public static class CMGraphViewModel
    {
        public static CMIGraphModel GetModel()
        {
            return new CMGraphModel();
        }
    }
}
