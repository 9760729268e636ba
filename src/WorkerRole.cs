/*
 * Hosts a string-reversal WCF service over net.tcp inside an Azure worker role, and holds a
 * queue-driven way to do the same work. OnStart starts diagnostics and registers how storage
 * settings are read. Run then calls StartStringReversalService, which opens a ServiceHost for
 * ReverseStringTools on the role's StringReverserService endpoint and blocks for the instance's
 * lifetime. ProcessInboundQueue polls a configured queue, reverses each message with
 * ReverseStringTools, passes the pair to StoreResults and only then deletes the message. The
 * serviceHost field is shared by both service start methods.
 */
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using StringReversalLibrary;
using StringReversalLibrary.Contract;

namespace Worker_Process_String {
    public class WorkerRole : RoleEntryPoint {
        /// <summary>
        /// Set by whichever start method runs; the role keeps it referenced while that method's
        /// loop holds Run open.
        /// </summary>
        ServiceHost serviceHost;

        /// <summary>
        /// StartStringReversalService never returns normally: it either loops forever or rethrows a
        /// failure from Open.
        /// </summary>
        public override void Run() {
            StartStringReversalService();
        }

        void ProcessInboundQueue() {
            //
            // Create the queue if it does not exist already
            // Start a simple message pump
            //
            
            var storageAccount = CloudStorageAccount.FromConfigurationSetting("DataConnectionString");
            var queueStorage = storageAccount.CreateCloudQueueClient();
            // FromConfigurationSetting above resolves through the publisher registered in OnStart,
            // so this pump must run after OnStart; the queue name itself is read from the
            // ProcessStringsInboundQueue role setting.
            CloudQueue queue = queueStorage.GetQueueReference(RoleEnvironment.GetConfigurationSettingValue("ProcessStringsInboundQueue"));

            // Creating the queue up front keeps the first GetMessage from failing on a storage
            // account where the queue does not exist yet.
            queue.CreateIfNotExist();
            Trace.TraceInformation(String.Format("Connected to queue {0}", queue.Name));

            while (true) {
                // GetMessage returns null on an empty queue; a returned message stays hidden from
                // other readers only for its visibility timeout.
                CloudQueueMessage msg = queue.GetMessage();
                if (msg != null) {
                    Trace.TraceInformation(String.Format("Received Message Enter: {0} : {1}", System.DateTime.Now.ToString(), msg.AsString));

                    string originalString = msg.AsString;
                    var reverser = new ReverseStringTools();
                    string reversedString = reverser.ReverseString(originalString);

                    StoreResults(originalString, reversedString);     
           
                    // Deleting after reversal and StoreResults means that if either throws, the
                    // message is not removed and reappears once its visibility timeout ends, so a
                    // message can be processed more than once.
                    queue.DeleteMessage(msg);

                    Trace.TraceInformation(String.Format("Received Message Exit: {0} : {1}", System.DateTime.Now.ToString(), msg.AsString));
                }
                else {
                    //
                    // No messages found... lets snooze for a bit before polling again...
                    //
                    Trace.TraceInformation(String.Format("No Message Found. Sleeping at {0} ", System.DateTime.Now.ToString()));
                    // An empty queue is polled again after one second.
                    Thread.Sleep(1000);
                }
            }
        }

        public override bool OnStart() {
            DiagnosticMonitor.Start("DiagnosticsConnectionString");

            // The storage client calls this once per setting name it needs; configSetter applies
            // the current value, and each call also adds a Changed handler for that one name.
            CloudStorageAccount.SetConfigurationSettingPublisher((configName, configSetter) => {
                configSetter(RoleEnvironment.GetConfigurationSettingValue(configName));

                RoleEnvironment.Changed += (sender, arg) => {
                    if (arg.Changes.OfType<RoleEnvironmentConfigurationSettingChange>()
                        .Any(change => (change.ConfigurationSettingName == configName))) {
                        // When a later change to the same setting cannot be applied in place (the
                        // setter returns false), the instance is recycled so it restarts with the
                        // new value.
                        if (!configSetter(RoleEnvironment.GetConfigurationSettingValue(configName))) {
                            RoleEnvironment.RequestRecycle();
                        }
                    }
                };
            });

            return base.OnStart();
        }

        private void RoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e) {
            // If a configuration setting is changing
            if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange)) {
                // Set e.Cancel to true to restart this role instance
                e.Cancel = true;
            }
        }

        void StartStringReversalService() {
            Trace.TraceInformation("Starting string reversal servicehost...");

            serviceHost = new ServiceHost(typeof(ReverseStringTools));

            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
            RoleInstanceEndpoint externalEndPoint = RoleEnvironment.CurrentRoleInstance.InstanceEndpoints["StringReverserService"];

            serviceHost.AddServiceEndpoint(typeof(IReverseString), tcpBinding, String.Format("net.tcp://{0}/StringReverserService", externalEndPoint.IPEndpoint));

            // An existing metadata behavior is reused, because Behaviors holds at most one
            // instance per type and adding a second one throws.
            ServiceMetadataBehavior behavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (behavior == null) {
                behavior = new ServiceMetadataBehavior();
                serviceHost.Description.Behaviors.Add(behavior);
            }

            //
            // Add MEX endpoint on the service's binding, so that both endpoints share one
            // listener on the port
            //
            serviceHost.AddServiceEndpoint(ServiceMetadataBehavior.MexContractName,
                tcpBinding,
                String.Format("net.tcp://{0}/StringReverserService/mex", externalEndPoint.IPEndpoint)
                );

            Trace.TraceInformation(String.Format("Now listening on: net.tcp://{0}/StringReverserService", externalEndPoint.IPEndpoint));

            //
            // Open the Service Host to start listening...
            //
            try {
                serviceHost.Open();

                Trace.TraceInformation("String reversal servicehost started.");
            } catch (Exception ex) {
                // The failure is traced and rethrown, so Run exits and the instance is recycled
                // instead of staying up without a listening service.
                Trace.TraceError("Could not start string reverser servicehost. {0}", ex.Message);
                throw;
            }

            // Run must not return, because the role instance is recycled when Run exits; this loop
            // keeps the host alive once Open has succeeded, and it logs a heartbeat about every 500
            // seconds.
            while (true) {
                Thread.Sleep(500000);
                Trace.TraceInformation("StringReverser service still listening...");
            }
        }

        /// <summary>
        /// Mirrors StartStringReversalService on the StringReverser_Internal endpoint and assigns
        /// the same serviceHost field.
        /// </summary>
        void StartStringReversalService_Internal() {
            Trace.TraceInformation("Starting string reversal internal servicehost...");

            serviceHost = new ServiceHost(typeof(ReverseStringTools));

            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
            RoleInstanceEndpoint internalEndPoint = RoleEnvironment.CurrentRoleInstance.InstanceEndpoints["StringReverser_Internal"];

            // Same address format as the external host, built from the internal endpoint's address
            // and port.
            serviceHost.AddServiceEndpoint(typeof(IReverseString), tcpBinding, String.Format("net.tcp://{0}/StringReverser_Internal", internalEndPoint.IPEndpoint));

            ServiceMetadataBehavior behavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (behavior == null) {
                behavior = new ServiceMetadataBehavior();
                serviceHost.Description.Behaviors.Add(behavior);
            }

            //
            // Add MEX endpoint
            //
            serviceHost.AddServiceEndpoint(ServiceMetadataBehavior.MexContractName,
                tcpBinding,
                String.Format("net.tcp://{0}/StringReverserService/mex", internalEndPoint.IPEndpoint)
                );

            Trace.TraceInformation(String.Format("Now listening on: net.tcp://{0}/StringReverser_Internal", internalEndPoint.IPEndpoint));

            //
            // Open the Service Host to start listening...
            //
            try {
                serviceHost.Open();

                Trace.TraceInformation("String reversal internal servicehost started.");
            } catch (Exception ex) {
                Trace.TraceError("Could not start string reverser internal servicehost. {0}", ex.Message);
                throw;
            }

            // As in StartStringReversalService, this loop keeps Run from returning once the host
            // is open, with a trace roughly every 500 seconds.
            while (true) {
                Thread.Sleep(500000);
                Trace.TraceInformation("StringReverser service internal still listening...");
            }
        }


        /// <summary>
        /// Only writes the original and reversed strings with a timestamp to the trace output;
        /// nothing is stored elsewhere.
        /// </summary>
        void StoreResults(string originalString, string finalString) {
            Trace.TraceInformation(String.Format("StoreResults : {0} : {1}->{2}", System.DateTime.Now.ToString(), originalString, finalString));
        }
    }
}
