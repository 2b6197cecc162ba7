using System.Runtime.InteropServices;

namespace RENRILIO.FENDABEX.HypervProxy
{
    /// <summary>
    /// The event (source) interface that ObjHypervProxy names for COM clients; ObjHypervProxy raises no events.
    /// </summary>
    [ComVisible(true), Guid(ObjHypervProxy.EventsId), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IObjHypervProxyEvents
    {
    }
}
