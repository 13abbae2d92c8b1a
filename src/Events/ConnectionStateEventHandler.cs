/*
 * Signature for handlers of connection-state changes raised by TDO200.
 */
namespace IXSALIA.Journal.TDO200.Communication.Events
{
    public delegate void ConnectionStateEventHandler(object sender, ConnectionStateEventArgs args);
}
