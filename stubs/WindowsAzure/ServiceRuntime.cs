// Stand-in for the Azure role runtime: the fabric cannot be had here. Settings come from
// ServiceConfiguration.cscfg and endpoints from ServiceDefinition.csdef, both read from the
// folder of the running program; each endpoint listens on the loopback address with its port.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.ServiceRuntime {
    public abstract class RoleEntryPoint {
        public virtual bool OnStart() {
            return true;
        }

        public virtual void Run() {
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public static class RoleEnvironment {
        static readonly Dictionary<string, string> settings = Load("ServiceConfiguration.cscfg")
            .Where(e => e.Name.LocalName == "Setting").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value"));

        public static readonly RoleInstance CurrentRoleInstance = new RoleInstance();

        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        public static string GetConfigurationSettingValue(string configurationSettingName) {
            return settings[configurationSettingName];
        }

        /// <summary>The fabric restarts a recycled instance; here the host program ends.</summary>
        public static void RequestRecycle() {
            Environment.Exit(0);
        }

        internal static IEnumerable<XElement> Load(string file) {
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Descendants();
        }
    }

    public class RoleInstance {
        public readonly IDictionary<string, RoleInstanceEndpoint> InstanceEndpoints = RoleEnvironment.Load("ServiceDefinition.csdef")
            .Where(e => e.Attribute("port") != null)
            .ToDictionary(e => (string)e.Attribute("name"), e => new RoleInstanceEndpoint { IPEndpoint = new IPEndPoint(IPAddress.Loopback, (int)e.Attribute("port")) });
    }

    public class RoleInstanceEndpoint {
        public IPEndPoint IPEndpoint { get; set; }
    }

    public abstract class RoleEnvironmentChange {
    }

    public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange {
        public string ConfigurationSettingName { get; set; }
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs {
        public ReadOnlyCollection<RoleEnvironmentChange> Changes { get; set; }
    }

    public class RoleEnvironmentChangingEventArgs : CancelEventArgs {
        public ReadOnlyCollection<RoleEnvironmentChange> Changes { get; set; }
    }
}
