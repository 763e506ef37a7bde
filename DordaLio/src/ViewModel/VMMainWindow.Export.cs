using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CMGraphView;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;
using DordaLio.Services;
using DordaLio.Writers;
using Microsoft.Win32;
using Prism.Ioc;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The export, print and file-association commands, and the hand-off of a crystal structure
    /// to the structure editor.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>The program's own files, which it opens from the shell once associated, with their descriptions.</summary>
        private static readonly Dictionary<string, string> AssociatedFiles = new Dictionary<string, string>
        {
            { FileImporter.DocumentExtensions[0], "Diffraction session" },
            { FileImporter.DocumentExtensions[1], "Diffraction session (older version)" },
            { ".cif", "Crystallographic Information File" },
            { ".cmtx", "Crystal structure text file" },
            { ".cmdx", "Crystal structure file" },
        };

        /// <summary>The page set up for printing; null until the page setup is first shown.</summary>
        private PageSettings pageSettings;

        /// <summary>Writes the profile of each selected pattern, as drawn in the plotted range, to a text file of x and y.</summary>
        private void OnExportProfileCommand()
        {
            foreach (CDPattern pattern in SelectedPatterns.ToList())
            {
                ExportTo("Export Profile", pattern.Title, "Profile (*.txt)|*.txt|XY data (*.xy)|*.xy", path => pattern.ExportProfile(path, PlotSpecs));
            }
        }

        private void OnExportReflexionsCommand()
        {
            ExportCrystal("Export Reflexions", "Reflexions (*.txt)|*.txt", (pattern, path) =>
                ReflexionsFileWriter.WriteReflexions(pattern.Crystal.Reflexions, string.Format("Position ({0})", PlotSpecs.XUnits), path));
        }

        private void OnExportStructureFactorsCommand()
        {
            ExportCrystal("Export Structure Factors", "Structure factors (*.txt)|*.txt", (pattern, path) => ReflexionsFileWriter.WriteStructureFactors(pattern.Crystal.Reflexions, path));
        }

        private void OnExportCMTXCommand()
        {
            ExportCrystal("Export CMTX", "CMTX file (*.cmtx)|*.cmtx", (pattern, path) => CMTXFileWriter.Write(pattern.Crystal, pattern.Title, path));
        }

        private void OnExportCIFCommand()
        {
            ExportCrystal("Export CIF", "CIF file (*.cif)|*.cif", (pattern, path) => CIFFileWriter.Write(pattern.Crystal, pattern.Title, path));
        }

        /// <summary>
        /// The export dialog chooses the format, magnification and background; the graph is then
        /// written at the magnified size of the plot, which the dialog reports in pixels.
        /// </summary>
        private void OnExportGraphicsCommand()
        {
            var vm = new VMExportGraphics(GraphModel.GraphicsSize.Width, GraphModel.GraphicsSize.Height);
            if (NavigationService.ShowMenuWindow(vm) != true)
            {
                return;
            }
            string extension = vm.ExportFormat == ExportFormat.JPEG ? "jpg" : vm.ExportFormat.ToString().ToLowerInvariant();
            ExportTo("Export Graphics", DocumentName, string.Format("{0} (*.{1})|*.{1}", vm.ExportFormat, extension),
                path => GraphModel.ExportGraphics(path, vm.ExportFormat, vm.Magnification, 96, vm.AllowTransparentBackground && vm.TransparentBackground));
        }

        /// <summary>
        /// Prints the graph as on paper, on the page set up. Where the command is given the element
        /// that shows PrintingImage, the printing service prints that element; else the image is
        /// printed here, fitted to the page within its margins.
        /// </summary>
        private void OnPrintCommand(object parameter)
        {
            ContainerLocator.Container.Resolve<IPrinting>().Print(parameter, DocumentName, dialog =>
            {
                var printDialog = (PrintDialog)dialog;
                bool landscape = pageSettings?.Landscape == true;
                if (landscape)
                {
                    printDialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
                }
                PrintingImage = GraphModel.Preview();
                if (parameter is Visual)
                {
                    return;
                }
                double width = printDialog.PrintableAreaWidth, height = printDialog.PrintableAreaHeight;
                var page = landscape && width < height ? new Size(height, width) : new Size(width, height);
                Margins margins = pageSettings?.Margins ?? new Margins(0, 0, 0, 0);
                // Page settings give margins in hundredths of an inch; WPF lays out in 96ths.
                var image = new System.Windows.Controls.Image
                {
                    Source = PrintingImage,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(margins.Left * 0.96, margins.Top * 0.96, margins.Right * 0.96, margins.Bottom * 0.96),
                };
                image.Measure(page);
                image.Arrange(new Rect(page));
                printDialog.PrintVisual(image, DocumentName);
            });
        }

        /// <summary>The paper, orientation and margins that printing uses.</summary>
        private void OnPageSetupCommand()
        {
            pageSettings = pageSettings ?? new PageSettings();
            using (var dialog = new System.Windows.Forms.PageSetupDialog { PageSettings = pageSettings })
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Associates the program's own files with it, so that the shell opens them here; where all
        /// are associated already, offers to remove the associations.
        /// </summary>
        private void OnFileAssociationsCommand()
        {
            string list = string.Join(", ", AssociatedFiles.Keys);
            if (AssociatedFiles.Keys.All(ext => RegisterHelper.IsFileAssociatedWithApplication(ext, ApplicationId(ext))))
            {
                if (DisplayMessage.Ask("File Associations", string.Format("The files {0} open with this program. Remove these associations?", list)))
                {
                    ReportAssociations(AssociatedFiles.Keys.Where(ext => !RegisterHelper.UnAssociateFileWithApplication(ext, ApplicationId(ext))));
                }
            }
            else if (DisplayMessage.Ask("File Associations", string.Format("Open the files {0} with this program?", list)))
            {
                ReportAssociations(AssociatedFiles.Where(file => !RegisterHelper.AssociateFileWithApplication(file.Key, ApplicationId(file.Key), file.Value, 0)).Select(file => file.Key));
            }
        }

        /// <summary>
        /// Writes the selected crystal to a CMTX file and opens it in the structure editor that the
        /// registry names; where none is installed, says so.
        /// </summary>
        private void OnVisualizeCrystalStructureCommand()
        {
            if (!(SelectedPattern is CDCrystalPattern pattern))
            {
                return;
            }
            string editor = RegisterHelper.GetCrystalMakerPath();
            if (string.IsNullOrEmpty(editor) || !File.Exists(editor))
            {
                DisplayMessage.ShowAlert("Visualize Crystal Structure", "No structure editor is installed on this computer, so the crystal structure cannot be shown.");
                return;
            }
            string path = Path.Combine(Path.GetTempPath(), FileNameOf(pattern.Title) + ".cmtx");
            CMTXFileWriter.Write(pattern.Crystal, pattern.Title, path);
            Process.Start(editor, "\"" + path + "\"");
        }

        private static string ApplicationId(string extension)
        {
            return "WinCD" + extension;
        }

        private void ReportAssociations(IEnumerable<string> failed)
        {
            string list = string.Join(", ", failed);
            if (list.Length > 0)
            {
                DisplayMessage.ShowAlert("File Associations", string.Format("The association of {0} could not be changed.", list));
            }
        }

        private void ExportCrystal(string title, string filter, Action<CDCrystalPattern, string> write)
        {
            if (SelectedPattern is CDCrystalPattern pattern)
            {
                ExportTo(title, pattern.Title, filter, path => write(pattern, path));
            }
        }

        /// <summary>Asks where to save, named after name, and writes there; a file that cannot be written is reported.</summary>
        private void ExportTo(string title, string name, string filter, Action<string> write)
        {
            var dialog = new SaveFileDialog { Title = title, FileName = FileNameOf(name), Filter = filter, RestoreDirectory = true };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                write(dialog.FileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                DisplayMessage.ShowAlert(title, string.Format("{0} could not be written: {1}", dialog.FileName, e.Message));
            }
        }

        /// <summary>A title as a file name: characters that a file name cannot hold become '_'.</summary>
        private static string FileNameOf(string title)
        {
            return string.Concat((string.IsNullOrWhiteSpace(title) ? "Untitled" : title).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        }
    }
}
