using System;

namespace PrinoNor.Client.Core.Models
{
    /// <summary>
    /// Codes sent to the host through CoreBridge.PluginCallback; every code is distinct.
    /// </summary>
    public enum CoreBridgeActionFlags : byte
    {
        OnConnected = 1,
        OnDisconnected = 2
    }

    public enum MESSAGETYPE : byte
    {
        MSG_LOG = 3
    }

    public class NetworkStatusChangedArgs : EventArgs
    {
    }
}
