// Stand-in for the Azure diagnostics agent: the role's traces go to the console.
using System.Diagnostics;

namespace Microsoft.WindowsAzure.Diagnostics {
    public static class DiagnosticMonitor {
        public static void Start(string diagnosticsStorageAccountConfigurationSettingName) {
            Trace.Listeners.Add(new ConsoleTraceListener());
        }
    }
}
