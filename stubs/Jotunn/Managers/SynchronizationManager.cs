// Stand-in for Jotunn's SynchronizationManager (admin-only settings sent from the server to clients).
// The world's server and its local client are one process here: the local values stand, and
// nothing is received from elsewhere.
using System;
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Raised when admin-only settings arrive from a server.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Sends changed admin-only settings to the connected clients: none are remote here.</summary>
        public void SynchronizeChangedConfig()
        {
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }
}
