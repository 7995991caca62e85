// Stand-in for the maker's native CtxUtils.CLI assembly: the logger delegate interface, the
// error type the library builds and returns, and the legacy settings entry point and storage ids.
namespace CtxUtils.CLI
{
    public interface ICtxUtilsLoggerDelegateCLI : IDisposable
    {
        void LogFatal(string fileName, string functionName, string message, uint lineNumber);
        void LogError(string fileName, string functionName, string message, uint lineNumber);
        void LogWarning(string fileName, string functionName, string message, uint lineNumber);
        void LogInfo(string fileName, string functionName, string message, uint lineNumber);
        void LogVerbose(string fileName, string functionName, string message, uint lineNumber);
        void LogAOL(string fileName, string functionName, string message, uint lineNumber);
    }

    public interface ICtxErrorCLI
    {
        string Domain { get; }
        int Code { get; }
        string Description { get; }
    }

    public class CtxErrorCLI : ICtxErrorCLI
    {
        private readonly Dictionary<string, string> info;

        public CtxErrorCLI(string domain, int code) : this(domain, code, null) { }

        public CtxErrorCLI(string domain, int code, Dictionary<string, string> info)
        {
            Domain = domain;
            Code = code;
            this.info = info ?? new Dictionary<string, string>();
        }

        public static CtxErrorCLI Create(string domain, int code, Dictionary<string, string> info) => new CtxErrorCLI(domain, code, info);

        public string Domain { get; }
        public int Code { get; }

        /// <summary>The "Reason" entry when the error carries one, else a default text.</summary>
        public string Description => info.TryGetValue("Reason", out var reason) ? reason : $"{Domain} error {Code}";

        public override string ToString() => $"{Domain} ({Code}): {Description}";
    }

    /// <summary>Legacy settings entry point (JS) and the user storage id (USER).</summary>
    public enum EntryFrom : uint
    {
        JS = 1,
        USER = 2
    }
}
