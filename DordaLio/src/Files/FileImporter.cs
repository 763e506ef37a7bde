using DordaLio.Model;
using DordaLio.Services;
using DordaLio.Utils;
using CymeTec;
using CMGraphView.Model;
using CommonServiceLocator;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace DordaLio.Files
{
    /// <summary>
    /// Base class for file importers. Subclasses fill Patterns and set Error and ErrorDetail for
    /// the caller to show. The message service is resolved through the global ServiceLocator, so
    /// the container must already be configured. Each importer overrides one of the two forms of
    /// Import(Stream, …); GetFileImporter chooses the importer for a file.
    /// </summary>
    public abstract class FileImporter
    {
        /// <summary>The observed pattern files: two columns of x and y, or an ASCII step scan (".asc").</summary>
        public static readonly string[] ObservedExtensions = { ".xy", ".xye", ".dat", ".txt", ".csv", ".asc" };

        /// <summary>The session documents of this version (".crd6") and of the older one (".crd5").</summary>
        public static readonly string[] DocumentExtensions = { ".crd6", ".crd5" };

        /// <summary>The first bytes of the older binary structure files, whatever their extension.</summary>
        private static readonly string[] BinaryStructureSignatures = { "CMDF", "CMD5" };

        protected IPatternFactory PatternFactory;
        protected IDisplayMessage DisplayMessage;
        public List<CDPattern> Patterns { get; private set; }
        public string ErrorDetail { get; protected set; }
        public string Error { get; protected set; }

        public FileImporter(IPatternFactory patternFactory)
        {
            Patterns = new List<CDPattern>();
            PatternFactory = patternFactory;
            DisplayMessage = ServiceLocator.Current.GetInstance<IDisplayMessage>();
        }

        /// <summary>An importer of the file at path, creating its patterns with the application's pattern factory.</summary>
        protected FileImporter(string path, bool hideErrors) : this(ContainerLocator.Container.Resolve<IPatternFactory>())
        {
            FilePath = path;
            HideErrors = hideErrors;
        }

        /// <summary>Gets the path of the file that Import(bool) reads.</summary>
        public string FilePath { get; private set; }

        /// <summary>Gets or sets whether Import(bool) keeps a failure from the user (it is still logged).</summary>
        public bool HideErrors { get; set; }

        /// <summary>Gets the graph model that the session documents restore.</summary>
        protected CMIGraphModel GraphModel
        {
            get { return ContainerLocator.Container.Resolve<CMIGraphModel>(); }
        }

        /// <summary>
        /// Returns true only when the stream was parsed without failure. The stream is closed by
        /// the implementation.
        /// </summary>
        public virtual bool Import(Stream stream, string name, bool visible)
        {
            return Import(stream, FilePath, name, visible);
        }

        /// <summary>The same as Import(stream, name, visible), for the importers that read the path too.</summary>
        public virtual bool Import(Stream stream, string path, string name, bool visible)
        {
            return Import(stream, name, visible);
        }

        /// <summary>
        /// Imports the file at FilePath, its patterns named by its file name; when that fails and
        /// HideErrors is not set, tells the user why.
        /// </summary>
        public bool Import(bool visible)
        {
            Stream stream;
            try
            {
                stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            }
            catch (IOException e)
            {
                Error = "Unable to open file!";
                ErrorDetail = e.Message;
                stream = null;
            }
            return Import(stream, visible);
        }

        /// <summary>
        /// Imports the stream of the file at FilePath, as Import(bool) does with the file; a null
        /// stream is a file that could not be opened.
        /// </summary>
        public bool Import(Stream stream, bool visible)
        {
            bool imported = stream != null && Import(stream, FilePath, Path.GetFileNameWithoutExtension(FilePath), visible);
            if (!imported)
            {
                Logger.Instance.WarnFormat("Cannot import {0}: {1} {2}", FilePath, Error, ErrorDetail);
                if (!HideErrors)
                {
                    DisplayMessage.ShowWarning(Error ?? "Unable to read file!", ErrorDetail ?? string.Format("{0} holds no structure or pattern that can be read.", Path.GetFileName(FilePath)));
                }
            }
            return imported;
        }

        /// <summary>The importer of each kind of file by its extension, given the file's path.</summary>
        private static readonly Dictionary<string, Func<string, FileImporter>> Importers = new Dictionary<string, Func<string, FileImporter>>
        {
            { ".cif", path => new CIFFileImporter(ContainerLocator.Container.Resolve<IPatternFactory>()) },
            { ".cmtx", path => new CMTXFileImporter(ContainerLocator.Container.Resolve<IPatternFactory>()) },
            { ".cmdx", path => new CMDXFileImporter(ContainerLocator.Container.Resolve<IPatternFactory>()) },
            { ".xy", path => new ObservedFileImporter(path) },
            { ".xye", path => new ObservedFileImporter(path) },
            { ".dat", path => new ObservedFileImporter(path) },
            { ".txt", path => new ObservedFileImporter(path) },
            { ".csv", path => new ObservedFileImporter(path) },
            { ".asc", path => new ASCIIFileImporter(path) },
            { ".crd6", path => new CD6DocumentImporter(path) },
            { ".crd5", path => new CD5DocumentImporter(path) },
        };

        /// <summary>
        /// The importer for the file at path, chosen by its extension, or for the older binary
        /// structure files by their first bytes; null for a file of no known kind, or an observed
        /// pattern or session document that the caller does not accept.
        /// </summary>
        public static FileImporter GetFileImporter(string path, bool acceptObservedPatterns, bool acceptDocuments)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            FileImporter importer = null;
            if ((!acceptObservedPatterns && ObservedExtensions.Contains(extension)) || (!acceptDocuments && DocumentExtensions.Contains(extension)))
            {
                return null;
            }
            if (Importers.TryGetValue(extension, out Func<string, FileImporter> create))
            {
                importer = create(path);
            }
            else if (BinaryStructureSignatures.Contains(Signature(path)))
            {
                importer = new CrystalFileImporter(ContainerLocator.Container.Resolve<IPatternFactory>());
            }
            if (importer != null)
            {
                importer.FilePath = path;
            }
            return importer;
        }

        /// <summary>The first four bytes of the file as characters, empty when it has fewer or cannot be read.</summary>
        private static string Signature(string path)
        {
            try
            {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var bytes = new byte[4];
                    return file.Read(bytes, 0, 4) == 4 ? Encoding.ASCII.GetString(bytes) : string.Empty;
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
        }

        /// <summary>The picture of the kind of file the importer reads, as PNG; null when there is none.</summary>
        public virtual MemoryStream IconImage()
        {
            return GetIcon(Path.GetExtension(FilePath ?? string.Empty).TrimStart('.'));
        }

        /// <summary>
        /// The icon that Windows shows for the file being imported, as PNG, or null when there is no
        /// file; ext names the kind of file.
        /// </summary>
        protected MemoryStream GetIcon(string ext)
        {
            if (FilePath == null || !File.Exists(FilePath))
            {
                return null;
            }
            var image = new MemoryStream();
            using (Icon icon = Icon.ExtractAssociatedIcon(FilePath))
            using (Bitmap bitmap = icon.ToBitmap())
            {
                bitmap.Save(image, ImageFormat.Png);
            }
            image.Position = 0;
            return image;
        }

        protected CMCrystal NewCrystal()
        {
            return PatternFactory.NewCrystal();
        }

        protected void AddCrystalPattern(CMCrystal crystal, string name, bool visible = true)
        {
            CDCrystalPattern pattern = PatternFactory.NewCrystalPattern(crystal, name, visible);
            Patterns.Add(pattern);
        }

        protected void AddObservedPattern(List<DataPoint> points, string name, bool visible = true)
        {
            CDObservedPattern pattern = PatternFactory.NewObservedPattern(points, name, visible);
            Patterns.Add(pattern);
        }
    }
}
