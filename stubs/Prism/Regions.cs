// Stand-in for Prism.Regions (Prism is not served by the registry): the parameters that the
// navigation service passes to the windows it opens, by name.
using System.Collections.Generic;

namespace Prism.Regions
{
    public class NavigationParameters : Dictionary<string, object>
    {
    }
}
