using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using CMGraphView;
using CymeTec;
using DordaLio.Model;
using DordaLio.Services;
using Prism.Commands;
using Prism.Ioc;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// Helpers the view models share: number formatting, dialogs, paths, command state and the
    /// demo check.
    /// </summary>
    public static class VMUtils
    {
        /// <summary>
        /// Tells a command to ask again whether it can execute; commands that are not Prism
        /// delegate commands are left alone.
        /// </summary>
        public static readonly Action<ICommand> RaiseCanExecuteChanged = command => (command as DelegateCommandBase)?.RaiseCanExecuteChanged();

        /// <summary>
        /// A value with its standard uncertainty in brackets, in the last digits of the value, as
        /// 1.2345(12) or 0.254(3): the uncertainty keeps two digits when they read below 20, one
        /// otherwise. Without a positive uncertainty the value has four decimals.
        /// </summary>
        public static string FormattedNumber(double value, double error)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
            if (!(error > 0.0) || double.IsInfinity(error))
            {
                return value.ToString("F4", CultureInfo.InvariantCulture);
            }
            int decimals = -(int)Math.Floor(Math.Log10(error));
            if (error * Math.Pow(10.0, decimals) < 2.0)
            {
                decimals++;
            }
            decimals = Math.Max(decimals, 0);
            double digits = Math.Round(error * Math.Pow(10.0, decimals));
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture) + "(" + digits.ToString("F0", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Asks for a folder; null when the dialog is cancelled.
        /// </summary>
        public static string FolderBrowserDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// The folder of the program's assembly.
        /// </summary>
        public static string GetExecutingPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Checks the stored licence as the main window does (its code, this major version and the
        /// refused serial numbers); a copy without a valid licence is the demo version, which shows
        /// the demo window, and the caller then leaves the feature undone.
        /// </summary>
        /// <returns>True when this is the demo version and the demo window was shown.</returns>
        public static bool WillShowDemoWindow()
        {
            var preferences = Preferences<CDPreferences>.Load(false);
            var license = new CMLicense("");
            if (!string.IsNullOrEmpty(preferences.LicenceEncrypted))
            {
                license.EncryptLicence = preferences.LicenceEncrypted;
            }
            int version = Assembly.GetExecutingAssembly().GetName().Version.Major;
            if (license.Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, version, preferences.BlackList).Valid)
            {
                return false;
            }
            ContainerLocator.Container.Resolve<INavigationService>().ShowDemo();
            return true;
        }

        /// <summary>
        /// A pattern of spikes, one per point inside a d-spacing range: each point holds
        /// a d-spacing and a height, and the spike stands at the plot's x for that d-spacing.
        /// </summary>
        /// <param name="points">The d-spacings and heights of the peaks.</param>
        /// <param name="dSpacingRange">The d-spacing range of the plot; peaks outside it are left out.</param>
        /// <param name="name">The name of the pattern the peaks belong to.</param>
        /// <param name="color">The colour of the spikes.</param>
        /// <param name="lineWidth">The width of the spikes.</param>
        public static CDObservedPattern PatternWithPeakPositions(List<DataPoint> points, CMRange dSpacingRange, string name, CMColor color, double lineWidth)
        {
            double dMin = Math.Min(dSpacingRange.Min, dSpacingRange.Max);
            double dMax = Math.Max(dSpacingRange.Min, dSpacingRange.Max);
            var spikes = points
                .Where(p => p.X >= dMin && p.X <= dMax)
                .Select(p => new DataPoint(CDPlotSpecs.Instance.XForDSpacing(p.X), p.Y))
                .Where(p => !double.IsNaN(p.X))
                .OrderBy(p => p.X)
                .ToList();
            var pattern = ContainerLocator.Container.Resolve<IPatternFactory>().NewObservedPattern(spikes, name + " Peak Positions", true);
            pattern.Selected = false;
            pattern.InternalObservedSerie.Color = color.ToColor();
            pattern.InternalObservedSerie.MarkerStyle = MarkerStyle.None;
            pattern.InternalObservedSerie.LineStyle = LineStyle.Spike;
            pattern.InternalObservedSerie.SolidFill = false;
            pattern.InternalObservedSerie.LineWidth = lineWidth;
            return pattern;
        }
    }
}
