// Stand-in for CMControlLibrary.FontChooser (the maker's control library, not in the tree): the
// view model of the font browser, listing the installed families, their typefaces and a size.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace CMControlLibrary.FontChooser
{
    public class VMFontChooser : INotifyPropertyChanged
    {
        private static readonly XmlLanguage English = XmlLanguage.GetLanguage("en-us");

        private FontFamily _selectedFontFamily;
        private IReadOnlyList<FamilyTypeface> _typefaces = new FamilyTypeface[0];
        private IReadOnlyList<string> _typefaceNames = new string[0];
        private int _selectedTypefaceIndex = -1;
        private double _fontSize = 12.0;
        private string _sampleText = "The quick brown fox jumps over the lazy dog. 0123456789";

        public VMFontChooser()
        {
            FontFamilies = Fonts.SystemFontFamilies
                .OrderBy(f => f.Source, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            FontSizes = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };

            var messageFont = SystemFonts.MessageFontFamily.Source;
            SelectedFontFamily = FontFamilies.FirstOrDefault(f => f.Source == messageFont)
                ?? FontFamilies.FirstOrDefault();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The installed font families, sorted by name.
        /// </summary>
        public IReadOnlyList<FontFamily> FontFamilies { get; }

        public FontFamily SelectedFontFamily
        {
            get { return _selectedFontFamily; }
            set
            {
                if (Equals(_selectedFontFamily, value))
                {
                    return;
                }
                _selectedFontFamily = value;
                OnPropertyChanged(nameof(SelectedFontFamily));
                LoadTypefaces();
            }
        }

        /// <summary>
        /// The names of the typefaces of the selected family ("Regular", "Bold Italic", ...).
        /// </summary>
        public IReadOnlyList<string> TypefaceNames
        {
            get { return _typefaceNames; }
        }

        public int SelectedTypefaceIndex
        {
            get { return _selectedTypefaceIndex; }
            set
            {
                if (_selectedTypefaceIndex != value)
                {
                    SelectTypeface(value);
                }
            }
        }

        public FontStyle PreviewFontStyle
        {
            get { return SelectedTypeface?.Style ?? FontStyles.Normal; }
        }

        public FontWeight PreviewFontWeight
        {
            get { return SelectedTypeface?.Weight ?? FontWeights.Normal; }
        }

        public FontStretch PreviewFontStretch
        {
            get { return SelectedTypeface?.Stretch ?? FontStretches.Normal; }
        }

        public IReadOnlyList<double> FontSizes { get; }

        /// <summary>
        /// The preview size in device-independent units. Values that are not positive numbers
        /// are ignored.
        /// </summary>
        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0 || value == _fontSize)
                {
                    return;
                }
                _fontSize = value;
                OnPropertyChanged(nameof(FontSize));
            }
        }

        public string SampleText
        {
            get { return _sampleText; }
            set
            {
                if (_sampleText == value)
                {
                    return;
                }
                _sampleText = value;
                OnPropertyChanged(nameof(SampleText));
            }
        }

        private FamilyTypeface SelectedTypeface
        {
            get
            {
                if (_selectedTypefaceIndex < 0 || _selectedTypefaceIndex >= _typefaces.Count)
                {
                    return null;
                }
                return _typefaces[_selectedTypefaceIndex];
            }
        }

        private void LoadTypefaces()
        {
            _typefaces = _selectedFontFamily == null
                ? new FamilyTypeface[0]
                : _selectedFontFamily.FamilyTypefaces
                    .OrderBy(t => t.Weight.ToOpenTypeWeight())
                    .ThenBy(t => t.Stretch.ToOpenTypeStretch())
                    .ThenBy(t => t.Style == FontStyles.Normal ? 0 : 1)
                    .ToList();
            _typefaceNames = _typefaces.Select(TypefaceName).ToList();
            OnPropertyChanged(nameof(TypefaceNames));

            // Keep to the regular face of the new family when it has one.
            var regular = _typefaces
                .Select((t, i) => new { Typeface = t, Index = i })
                .FirstOrDefault(x => x.Typeface.Weight == FontWeights.Normal
                    && x.Typeface.Style == FontStyles.Normal
                    && x.Typeface.Stretch == FontStretches.Normal);
            SelectTypeface(regular != null ? regular.Index : (_typefaces.Count > 0 ? 0 : -1));
        }

        // Always notifies, because a new family can keep the same index for a different face.
        private void SelectTypeface(int index)
        {
            _selectedTypefaceIndex = index;
            OnPropertyChanged(nameof(SelectedTypefaceIndex));
            OnPropertyChanged(nameof(PreviewFontStyle));
            OnPropertyChanged(nameof(PreviewFontWeight));
            OnPropertyChanged(nameof(PreviewFontStretch));
        }

        private static string TypefaceName(FamilyTypeface typeface)
        {
            if (typeface.AdjustedFaceNames.TryGetValue(English, out var name) && !string.IsNullOrEmpty(name))
            {
                return name;
            }
            if (typeface.AdjustedFaceNames.Count > 0)
            {
                return typeface.AdjustedFaceNames.Values.First();
            }
            return string.Join(" ", typeface.Weight, typeface.Style, typeface.Stretch);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
