// Stand-in for the Azure role host: starts the worker role as the fabric does.
using Worker_Process_String;

namespace RoleHost {
    static class Program {
        static void Main() {
            var role = new WorkerRole();
            if (role.OnStart()) {
                role.Run();
            }
        }
    }
}
