/*
 * Carries the new connection state to ConnectionStateChanged subscribers; TDO200 raises it
 * whenever its IsConnected setter runs.
 */
using System;

namespace IXSALIA.Journal.TDO200.Communication.Events
{
    public class ConnectionStateEventArgs : EventArgs
    {
        public readonly bool IsConnected;

        public ConnectionStateEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }
}
