/*
 * Declares the handler signature for track protocol events.
 */
namespace RaceCoordinator.Protocols
{
    public delegate void ProtocolEventHandler(object o, ProtocolEventArgs e);
}
