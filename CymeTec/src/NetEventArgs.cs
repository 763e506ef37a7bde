using System;

namespace CymeTec
{
    /// <summary>
    /// NetEventArgs is a type of its own, declared separately from this delegate.
    /// </summary>
    public delegate void NetEventHandler(Object sender , NetEventArgs e);

    /// <summary>
    /// Arguments of a NetCheck.NetEvent.
    /// </summary>
    public class NetEventArgs : EventArgs
    {
    }

}
