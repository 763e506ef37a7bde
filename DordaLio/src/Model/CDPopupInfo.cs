/*
 * Carries display-ready strings for a fit's popup, together with flags saying which optional rows
 * to show; CDDatabaseObject.PopupInfo fills it.
 */
using System.ComponentModel;

namespace DordaLio.Model
{
    public class CDPopupInfo
    {
        public string SpacegroupAndCrystalSystem { get; set; }
        public string CellParameters { get; set; }
        public string CellParameters2 { get; set; }
        public string Volume { get; set; }
        public string Density { get; set; }
        public string CODCode { get; set; }
        public string Filename { get; set; }
        public string Publication { get; set; }
        public string Notes { get; set; }
        public bool CellParameters2Visible { get; set; }
        public bool CODCodeVisible { get; set; }
        public bool FilenameVisible { get; set; }
        public bool PublicationVisible { get; set; }
        public bool NotesVisible { get; set; }


        /// <summary>
        /// Starts with every optional row hidden, so any field left unset stays invisible. In the
        /// WPF designer it fills in sample notes and cell values instead, so the popup layout can
        /// be previewed. The new DependencyObject serves only as the argument that
        /// GetIsInDesignMode needs.
        /// </summary>
        public CDPopupInfo()
        {
            this.CODCodeVisible = this.FilenameVisible = this.PublicationVisible = this.NotesVisible = this.CellParameters2Visible = false;
            if (DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
            {
                this.NotesVisible = true;
                this.Notes = "This is a multiline comment to test how it looks in Design Mode";
                this.CellParameters = "a = 5";
                this.CellParameters2 = "beta = 5";
                this.CellParameters2Visible = true;
            }
        }
    }
}
