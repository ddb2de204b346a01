/*
 * Declares the callback signature used to report network status changes.
 */
using PrinoNor.Client.Core.Models;

namespace PrinoNor.Client.Core
{
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);
}
