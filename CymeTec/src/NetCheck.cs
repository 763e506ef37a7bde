// Stand-in for the network licence check: it would look on the local network for other copies
// running under the same serial number. No connection is made here, no copy is found, and
// NetEvent is never raised.
namespace CymeTec
{
    using System;

    /// <summary>
    /// The network check of the number of copies running under one licence.
    /// </summary>
    public static class NetCheck
    {
        /// <summary>
        /// Raised when more copies than the licence allows are found.
        /// </summary>
        public static event NetEventHandler NetEvent;

        /// <summary>
        /// Checks the copies running under this serial number against the user limit. Here only
        /// this copy can be counted.
        /// </summary>
        public static void NetCheckInit(Guid productGuid, uint serialNumber, byte majorVersion, uint userLimit)
        {
            const uint copiesFound = 1;
            if (userLimit > 0 && copiesFound > userLimit)
            {
                NetEvent?.Invoke(null, new NetEventArgs());
            }
        }
    }
}
