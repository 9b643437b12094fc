using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HubStub;
using Xunit;

// Unlimited threads: no test thread waits on a pool that the library's continuations need.
[assembly: CollectionBehavior(MaxParallelThreads = -1)]

namespace vStripsComms.Tests
{
    /// <summary>
    /// Starts the hub stand-in on a free loopback port and points HUB_URL at it.
    /// </summary>
    public class HubFixture : IDisposable
    {
        private readonly HubServer hub;

        public HubFixture()
        {
            var prefix = string.Format("http://127.0.0.1:{0}/", FreePort());
            hub = new HubServer(prefix);
            hub.Start();
            Environment.SetEnvironmentVariable("HUB_URL", prefix);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            hub.Stop();
        }
    }

    [CollectionDefinition("hub", DisableParallelization = true)]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    /// <summary>
    /// Clients made the way a calling program makes them; each is stopped when the test ends.
    /// </summary>
    [Collection("hub")]
    public abstract class HubTest : IDisposable
    {
        private readonly List<vStripsCommsHttp> clients = new List<vStripsCommsHttp>();

        /// <summary>
        /// Starts a client and waits until it is joined or, with no login name, logged in.
        /// </summary>
        protected vStripsCommsHttp Connect(string uniqueId, string loginName = null, Action<vStripsCommsHttp> setup = null)
        {
            var client = new vStripsCommsHttp { UniqueId = uniqueId, ThisVersion = "1.0", LoginName = loginName };
            var ready = new ManualResetEventSlim();
            client.ManagementReadyEvent += value => { if (value && loginName == null) ready.Set(); };
            client.ConnectionColourChanged += (sender, e) => { if (client.ConnectionColour == ConnectionColour.Green) ready.Set(); };
            setup?.Invoke(client);
            clients.Add(client);
            client.Start();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(10)), uniqueId + " did not connect");
            return client;
        }

        protected static ConcurrentQueue<string> Messages(vStripsCommsHttp client)
        {
            var messages = new ConcurrentQueue<string>();
            client.vStripsMessageReceived += (message, e) => messages.Enqueue((string)message);
            return messages;
        }

        private vStripsCommsHttp.DebugDataHandler debugHandler;

        protected ConcurrentQueue<string> Debug()
        {
            var messages = new ConcurrentQueue<string>();
            debugHandler = (level, message, list, caller) => messages.Enqueue(message);
            vStripsCommsHttp.CommsDebug += debugHandler;
            return messages;
        }

        /// <summary>
        /// Polls the given clients until the condition holds, for ten seconds at most.
        /// </summary>
        protected static bool Until(Func<bool> condition, params vStripsCommsHttp[] polled)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    return false;
                foreach (var client in polled)
                    client.DoPoll();
                Thread.Sleep(20);
            }
            return true;
        }

        protected static string Controllers(vStripsCommsHttp client)
        {
            string controllers = null;
            client.ControllersReceivedEvent += value => controllers = value;
            client.RequestControllers();
            Assert.True(Until(() => controllers != null));
            return controllers;
        }

        public void Dispose()
        {
            foreach (var client in clients)
                client.Stop();
            vStripsCommsHttp.CommsDebug -= debugHandler;
        }
    }
}
