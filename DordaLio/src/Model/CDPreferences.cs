using System;

namespace DordaLio.Model
{
    /// <summary>
    /// The user's settings that Preferences&lt;CDPreferences&gt; stores.
    /// </summary>
    [Serializable]
    public class CDPreferences
    {
        public CDPreferences()
        {
            DiffractionDatabaseFilePath = string.Empty;
            StructureDatabaseURL = "http://crystallography.net/cod/";
            RefinementAsymmetryCutoffTwoTheta = 30;
            RefinementMaxUnsuccessfulIterations = 5;
            RefinementMaxIterations = 20;
            RefinementMinFractionalChange = 0.001;
        }

        /// <summary>Gets or sets whether the plot opens with the ruler shown.</summary>
        public bool ShowRuler { get; set; }

        public bool AutoCloseInspectorGroups { get; set; }

        /// <summary>Gets or sets the main window's state at the end of the last run; null before the first.</summary>
        public CDSavedWindowState MainWindowState { get; set; }

        /// <summary>Gets or sets the phase library file, empty for the library the program ships.</summary>
        public string DiffractionDatabaseFilePath { get; set; }

        /// <summary>Gets or sets the online structure database: a phase-ID candidate's file is this address, its code and ".cif".</summary>
        public string StructureDatabaseURL { get; set; }

        /// <summary>Gets or sets the 2θ, in degrees, below which the refinement makes peaks asymmetric.</summary>
        public double RefinementAsymmetryCutoffTwoTheta { get; set; }

        /// <summary>Gets or sets the cycles without a lower χ² after which the refinement stops.</summary>
        public int RefinementMaxUnsuccessfulIterations { get; set; }

        public int RefinementMaxIterations { get; set; }

        /// <summary>Gets or sets the fractional fall of χ² below which a cycle counts as unsuccessful.</summary>
        public double RefinementMinFractionalChange { get; set; }
    }
}
