using System;
using ExchangeStub;
using Xunit;

namespace Kupec.Tests
{
    /// <summary>Starts the exchange and licence stand-ins once, on a free port, and points the library at them.</summary>
    public class StandIns : IDisposable
    {
        public readonly Server Stub = new Server(0, Server.DefaultMarketFile);

        public StandIns()
        {
            Stub.Start();
            Environment.SetEnvironmentVariable("BINANCE_API_URL", "http://127.0.0.1:" + Stub.Port);
            Environment.SetEnvironmentVariable("AUTH_SERVER_URL", "http://127.0.0.1:" + Stub.Port + "/auth.php");
        }

        public void Dispose()
        {
            Stub.Stop();
        }
    }

    // One collection, so the tests share the stand-ins and run one after another.
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
