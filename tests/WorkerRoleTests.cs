/*
 * An xUnit class fixture starts one WorkerRole the way the host program does and shares it with
 * every test in the class. It calls OnStart, then runs Run on a background thread, captures Trace
 * output in a StringWriter, and waits for port 8010 to accept connections. The tests check
 * OnStart's result and the storage setting publisher. They call the reversal service over net.tcp,
 * confirm that a second role's Run fails while the port is held, and send a metadata Get to the
 * mex endpoint.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure;
using StringReversalLibrary.Contract;
using Worker_Process_String;
using Xunit;

namespace Tests {
    /// <summary>Starts the role once, as the host program does; Run never returns.</summary>
    public class RunningRole {
        public const string Address = "net.tcp://127.0.0.1:8010/StringReverserService";
        public readonly StringWriter Log = new StringWriter();
        public readonly bool Started;

        public RunningRole() {
            // The listener is added to the process-wide Trace listeners before the role starts, so
            // the startup message checked later lands in Log.
            Trace.Listeners.Add(new TextWriterTraceListener(Log));
            var role = new WorkerRole();
            Started = role.OnStart();
            // Run never returns, so a background thread keeps it from holding the test process
            // open.
            new Thread(role.Run) { IsBackground = true }.Start();
            // Polls at most 100 times with 100 ms sleeps, about ten seconds. If the port never
            // opens, the constructor returns anyway and the tests fail on their own calls.
            for (int i = 0; i < 100; i++) {
                try {
                    new TcpClient("127.0.0.1", 8010).Close();
                    return;
                } catch (SocketException) {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public class WorkerRoleTests : IClassFixture<RunningRole> {
        readonly RunningRole role;

        public WorkerRoleTests(RunningRole role) {
            this.role = role;
        }

        [Fact]
        public void OnStartRegistersTheStorageSettingPublisher() {
            Assert.True(role.Started);
            // A non-null client shows that OnStart installed a publisher that passes a value on.
            // QueueServiceClient only parses the connection string at this point.
            Assert.NotNull(CloudStorageAccount.FromConfigurationSetting("DataConnectionString").CreateCloudQueueClient());
        }

        [Fact]
        public void ServiceReversesStrings() {
            Assert.Contains("String reversal servicehost started.", role.Log.ToString());
            var factory = new ChannelFactory<IReverseString>(new NetTcpBinding(SecurityMode.None), RunningRole.Address);
            IReverseString service = factory.CreateChannel();
            Assert.Equal("olleh", service.ReverseString("hello"));
            // Reversing "a b c" char by char gives "c b a", because the string mirrors around its
            // middle char.
            Assert.Equal("c b a", service.ReverseString("a b c"));
            // An empty string gives a zero-length array, so reversing it does nothing and "" comes
            // back.
            Assert.Equal("", service.ReverseString(""));
            factory.Close();
        }

        [Fact]
        public void RunEndsWhenTheServiceCannotListen() {
            // The fixture's role already holds the endpoint's port, so this Open fails.
            Task run = Task.Run(() => new WorkerRole().Run());
            // Wait rethrows Run's failure wrapped in AggregateException, which ThrowsAny accepts.
            // If Run is still going after 30 seconds, Wait returns false and the assertion fails.
            Assert.ThrowsAny<Exception>(() => run.Wait(30000));
        }

        [Fact]
        public void MexEndpointAnswersGet() {
            var factory = new ChannelFactory<IMetadataExchange>(new NetTcpBinding(SecurityMode.None), RunningRole.Address + "/mex");
            // Sends a WS-Transfer Get action as a SOAP 1.2 and WS-Addressing 1.0 message. A reply
            // that is not a fault shows the mex endpoint served the request.
            Message reply = factory.CreateChannel().Get(Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "http://schemas.xmlsoap.org/ws/2004/09/transfer/Get"));
            Assert.False(reply.IsFault);
            factory.Close();
        }
    }
}
