/*
 * Picks the DataTemplate for a MarkerStyle item by looking up a resource named after the style,
 * for example "CircleTemplate" for Circle and "CircleSolidTemplate" for CircleSolid. FindResource
 * searches from the container element upward through its resources and the application resources,
 * and throws if the key is found nowhere. The method returns null for None, for any style not
 * listed in the switch, for a null item, or when the container is not a FrameworkElement.
 */
namespace DordaLio.Wpf {
  using System.Windows;
  using System.Windows.Controls;

  using CMGraphView;

  /// <summary>
  /// Each numeric dash length becomes text in the current culture and the parts are joined with
  /// commas.
  /// </summary>
  public class MarkerStyleDataTemplateSelector : DataTemplateSelector {
     //============================================================================
     public override DataTemplate SelectTemplate(object item, DependencyObject container) {
        FrameworkElement element = container as FrameworkElement;

        // The container must be a FrameworkElement because FindResource is defined there, and the
        // item must be a MarkerStyle so that only marker values reach the switch.
        if (element != null && item != null && item is MarkerStyle) {
           MarkerStyle? markerStyle = item as MarkerStyle?;
           switch (markerStyle) {
              // None has no template and falls through to the final null.
              case MarkerStyle.None:
                 break;
              case MarkerStyle.Plus:
                 return element.FindResource("PlusTemplate") as DataTemplate;
              case MarkerStyle.Cross:
                 return element.FindResource("CrossTemplate") as DataTemplate;
              case MarkerStyle.Circle:
                 return element.FindResource("CircleTemplate") as DataTemplate;
              case MarkerStyle.Square:
                 return element.FindResource("SquareTemplate") as DataTemplate;
              case MarkerStyle.Diamond:
                 return element.FindResource("DiamondTemplate") as DataTemplate;
              case MarkerStyle.Delta:
                 return element.FindResource("DeltaTemplate") as DataTemplate;
              case MarkerStyle.Nabla:
                 return element.FindResource("NablaTemplate") as DataTemplate;
              // Solid variants have their own templates, named like the outline ones with "Solid"
              // added.
              case MarkerStyle.CircleSolid:
                 return element.FindResource("CircleSolidTemplate") as DataTemplate;
              case MarkerStyle.SquareSolid:
                 return element.FindResource("SquareSolidTemplate") as DataTemplate;
              case MarkerStyle.DiamondSolid:
                 return element.FindResource("DiamondSolidTemplate") as DataTemplate;
              case MarkerStyle.DeltaSolid:
                 return element.FindResource("DeltaSolidTemplate") as DataTemplate;
              case MarkerStyle.NablaSolid:
                 return element.FindResource("NablaSolidTemplate") as DataTemplate;
           }
        }

        return null;
     }
  }
}
