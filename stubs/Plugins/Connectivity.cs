// Stands in for Plugin.Connectivity (CrossConnectivity) and Plugin.Connectivity.Abstractions
// (ConnectivityChangedEventArgs); the app subscribes CrossConnectivity.Current.ConnectivityChanged
// and reads args.IsConnected.
using System;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    /// <summary>
    /// The network state of this machine as the app sees it; connected unless set otherwise.
    /// </summary>
    public class ConnectivityImplementation
    {
        private bool _isConnected = true;

        /// <summary>
        /// Setting a new value raises ConnectivityChanged.
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected == value)
                {
                    return;
                }
                _isConnected = value;
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = value });
            }
        }

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}
