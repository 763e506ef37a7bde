// Stand-in for CMControlLibrary.FontChooser (the maker's control library, not in the tree): the
// modal font browser window, built in code and bound to a VMFontChooser DataContext.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace CMControlLibrary.FontChooser
{
    public class FontChooserWindow : Window
    {
        public FontChooserWindow()
        {
            Title = "Fonts";
            Width = 640;
            Height = 480;
            MinWidth = 400;
            MinHeight = 300;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddAt(grid, new TextBlock { Text = "Family" }, 0, 0);
            AddAt(grid, new TextBlock { Text = "Typeface" }, 0, 1);
            AddAt(grid, new TextBlock { Text = "Size" }, 0, 2);

            var families = new ListBox { DisplayMemberPath = "Source", Margin = new Thickness(0, 4, 6, 6) };
            families.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("FontFamilies"));
            families.SetBinding(ListBox.SelectedItemProperty, new Binding("SelectedFontFamily"));
            families.SelectionChanged += (s, e) => families.ScrollIntoView(families.SelectedItem);
            AddAt(grid, families, 1, 0);

            var typefaces = new ListBox { Margin = new Thickness(0, 4, 6, 6) };
            typefaces.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("TypefaceNames"));
            typefaces.SetBinding(ListBox.SelectedIndexProperty, new Binding("SelectedTypefaceIndex"));
            AddAt(grid, typefaces, 1, 1);

            var size = new ComboBox
            {
                IsEditable = true,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 6)
            };
            size.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("FontSizes"));
            size.SetBinding(ComboBox.TextProperty, new Binding("FontSize") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            AddAt(grid, size, 1, 2);

            var preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) };
            preview.SetBinding(TextBlock.TextProperty, new Binding("SampleText"));
            preview.SetBinding(TextBlock.FontFamilyProperty, new Binding("SelectedFontFamily"));
            preview.SetBinding(TextBlock.FontStyleProperty, new Binding("PreviewFontStyle"));
            preview.SetBinding(TextBlock.FontWeightProperty, new Binding("PreviewFontWeight"));
            preview.SetBinding(TextBlock.FontStretchProperty, new Binding("PreviewFontStretch"));
            preview.SetBinding(TextBlock.FontSizeProperty, new Binding("FontSize"));
            var previewBorder = new Border
            {
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Background = Brushes.White,
                Child = new ScrollViewer { Content = preview, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            };
            AddAt(grid, previewBorder, 2, 0);
            Grid.SetColumnSpan(previewBorder, 3);

            var close = new Button
            {
                Content = "Close",
                MinWidth = 80,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            close.Click += (s, e) => Close();
            AddAt(grid, close, 3, 0);
            Grid.SetColumnSpan(close, 3);

            Content = grid;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private static void AddAt(Grid grid, UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
    }
}
