// Stand-in for the maker's CtxIPC.CLI assembly: what the RPC client tells its delegate about a connection.
namespace CtxIPC.CLI
{
    public sealed class ConnectionInfoCLI
    {
        public ConnectionInfoCLI(string pipeName, string userName)
        {
            PipeName = pipeName;
            UserName = userName;
        }

        public string PipeName { get; }
        public string UserName { get; }
    }
}
