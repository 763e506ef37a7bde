using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DordaLio.Wpf
{
    /// <summary>
    /// Attached bool property for a RowDefinition that turns the IsEnabled of the Grid children
    /// placed in that row on or off.
    /// </summary>
    public class RowEnabler
    {
        //Declare an attached dependency property
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled",                //name
                                                 typeof(bool),          //type 
                                                 typeof(RowEnabler),         //parent owner type
                                                 new FrameworkPropertyMetadata(true, IsEnabledChanged));
             //metadata

        //Declare the Set and Get methods
        public static void SetIsEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }
        public static bool GetIsEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Runs only when the value changes, so the default of true leaves children alone until the
        /// property is first set to false.
        /// </summary>
        private static void IsEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            RowDefinition rd = sender as RowDefinition;
            Grid g = rd.Parent as Grid;
            int row = 0;
            // Finds the row's index by reference; if it is not found, row ends equal to the row
            // count.
            for (; row < g.RowDefinitions.Count; row++)
            {
                if (g.RowDefinitions[row].Equals(rd))
                {
                    break;
                }
            }

            List<UIElement> uiElements = new List<System.Windows.UIElement>();
            for (int i = 0; i < g.Children.Count; i++)
            {
                // Compares the boxed Grid.Row value, so children without Grid.Row (default 0)
                // count as row 0, and children spanning in from a row above are skipped.
                if (g.Children[i].GetValue(Grid.RowProperty).Equals(row))
                {
                    uiElements.Add(g.Children[i]);
                }
            }

            //now you have a list of UI elements with the same Row property
            for (int i = 0; i < uiElements.Count; i++)
            {
                // Each child's descendants follow its IsEnabled through WPF's usual inheritance.
                uiElements[i].IsEnabled = (bool)e.NewValue;
            }

        }
    }
}
