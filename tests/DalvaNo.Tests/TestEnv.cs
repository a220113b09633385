using System;
using System.IO;
using System.Runtime.CompilerServices;
using DalvaNo.Stubs;
using Xunit;

// The tests share one process-wide environment (AppData, the server host), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaNo.Tests
{
    // Points AppData at a temp folder (Linux reads XDG_CONFIG_HOME) and HOST at the server stand-in
    // before any test touches SimClient, so nothing reaches the user profile or the network.
    static class TestEnv
    {
        public static readonly string AppData = Directory.CreateTempSubdirectory("dalvano-appdata-").FullName;
        public static readonly StubServer Server = new StubServer();

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            Environment.SetEnvironmentVariable("DALVANO_HOST", Server.BaseUrl);
        }
    }
}
