// Stand-in for the Cassia library (Windows Terminal Services sessions), which the NuGet registry
// here does not serve. It holds only the members that AddIn.Service calls and reports a single
// Active session for the user that the process runs as.
using System;
using System.Collections.Generic;

namespace Cassia
{
    public enum ConnectionState
    {
        Active
    }

    public interface ITerminalServicesSession
    {
        string UserName { get; }
        ConnectionState ConnectionState { get; }
    }

    public class TerminalServicesManager
    {
        public IList<ITerminalServicesSession> GetSessions()
        {
            return new List<ITerminalServicesSession> { new LocalSession() };
        }

        class LocalSession : ITerminalServicesSession
        {
            public string UserName { get { return Environment.UserName; } }
            public ConnectionState ConnectionState { get { return ConnectionState.Active; } }
        }
    }
}
