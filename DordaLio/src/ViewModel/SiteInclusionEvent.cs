/*
 * Defines a Prism pub-sub event type whose payload is a VMSite.
 */
using Prism.Events;

namespace DordaLio.ViewModel
{
    public class SiteInclusionEvent : PubSubEvent<VMSite>
    {
    }
}
