using DordaLio.Model;
using DordaLio.Services;
using DordaLio.Utils;
using CymeTec;
using CommonServiceLocator;
using System.Collections.Generic;
using System.IO;

namespace DordaLio.Files
{
    /// <summary>
    /// Base class for file importers. Subclasses fill Patterns and set Error and ErrorDetail for
    /// the caller to show. The message service is resolved through the global ServiceLocator, so
    /// the container must already be configured.
    /// </summary>
    public abstract class FileImporter
    {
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

        /// <summary>
        /// Returns true only when the stream was parsed without failure. The stream is closed by
        /// the implementation.
        /// </summary>
        public abstract bool Import(Stream stream, string name, bool visible);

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
