/*
 * Integration tests for NetFrameworkNamedPipesServer that talk to it through real named pipe
 * clients. Each test gets a fresh server and a pipe name made unique by a GUID, since xUnit builds
 * a new class instance per test. Messages go out as UTF-8, and each test expects the same text
 * back: the bytes the EchoHandler raises in its Event. Every wait that could hang goes through
 * Bounded, so a stuck server fails the test after five seconds. Only the last test calls Run; the
 * others expect handlers to be served without it.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility.Pipes;
using IXRIRIX.Extensibility.Pipes.NetFramework;
using Xunit;

namespace IXRIRIX.Extensibility.Pipes.NetFramework.Tests
{
    public class NetFrameworkNamedPipesServerTests
    {
        private readonly NetFrameworkNamedPipesServer _server = new NetFrameworkNamedPipesServer();
        private readonly string _name = "ixririx-test-" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task AddHandler_ServesClientsInTurnAndIgnoresHandlerErrors()
        {
            var handler = new EchoHandler();
            await _server.AddHandler(_name, handler);
            // Two clients connect one after another. In the second set, "fail" makes the handler
            // throw after raising its event, and the server is still expected to echo "fail" and
            // then handle "four".
            foreach (var messages in new[] { new[] { "one", "two" }, new[] { "fail", "four" } })
            {
                using (var client = Connect(_name))
                {
                    foreach (var message in messages)
                    {
                        Assert.Equal(message, await Exchange(client, message));
                    }
                }
            }
            // One Reset is expected per client connection: two clients give 2.
            Assert.Equal(2, handler.Resets);
            Assert.Equal(new[] { "one", "two", "fail", "four" }, handler.Received);
            await Bounded(_server.RemoveHandler(_name));
        }

        [Fact]
        public async Task AddHandler_UnderSameNameReplacesHandler()
        {
            var first = new EchoHandler();
            var second = new EchoHandler();
            await _server.AddHandler(_name, first);
            await ExchangeOnce(_name, "before");
            await Bounded(_server.AddHandler(_name, second));
            await ExchangeOnce(_name, "after");
            // Each handler is expected to see only the messages sent while it was registered.
            Assert.Equal(new[] { "before" }, first.Received);
            Assert.Equal(new[] { "after" }, second.Received);
            await Bounded(_server.RemoveHandler(_name));
        }

        [Fact]
        public async Task RemoveHandler_StopsOnlyThatPipe()
        {
            await _server.AddHandler(_name, new EchoHandler());
            await _server.AddHandler(_name + "-other", new EchoHandler());
            await Task.Delay(500);
            await Bounded(_server.RemoveHandler(_name));
            // Removing a name that was never added is expected to complete without error.
            await Bounded(_server.RemoveHandler("unknown"));
            // Connect(int) throws TimeoutException when nothing is listening under the name within
            // 500 ms.
            Assert.Throws<TimeoutException>(() => Connect(_name, 500));
            await ExchangeOnce(_name + "-other", "still");
            await Bounded(_server.RemoveHandler(_name + "-other"));
        }

        [Fact]
        public async Task Run_StopsEveryServerWhenCanceled()
        {
            var cancellation = new CancellationTokenSource();
            var run = _server.Run(cancellation.Token);
            await _server.AddHandler(_name, new EchoHandler());
            await _server.AddHandler(_name + "-other", new EchoHandler());
            await Task.Delay(500);
            cancellation.Cancel();
            // The run task must end within five seconds of cancellation, and afterwards neither
            // pipe may accept a client.
            await Bounded(run);
            Assert.Throws<TimeoutException>(() => Connect(_name, 500));
            Assert.Throws<TimeoutException>(() => Connect(_name + "-other", 500));
        }

        private static NamedPipeClientStream Connect(string name, int timeout = 5000)
        {
            // "." selects a pipe on the local machine.
            var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            client.Connect(timeout);
            return client;
        }

        private static async Task ExchangeOnce(string name, string message)
        {
            using (var client = Connect(name))
            {
                Assert.Equal(message, await Exchange(client, message));
            }
        }

        private static async Task<string> Exchange(NamedPipeClientStream client, string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            await client.WriteAsync(bytes, 0, bytes.Length);
            // A single read of up to 4096 bytes is expected to hold the whole reply.
            var buffer = new byte[4096];
            var read = client.ReadAsync(buffer, 0, buffer.Length);
            await Bounded(read);
            // Reading Result cannot block here, because Bounded has already awaited the read.
            return Encoding.UTF8.GetString(buffer, 0, read.Result);
        }

        private static async Task Bounded(Task task)
        {
            // WhenAny returns whichever task finishes first. If the 5000 ms delay wins,
            // Assert.Same fails. Otherwise the await that follows rethrows any exception the task
            // ended with.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
            await task;
        }

        /// <summary>
        /// Records each received message and counts resets. It raises Event with the message bytes
        /// before throwing on "fail", so a reply is expected even for the message that fails.
        /// </summary>
        private class EchoHandler : IPipesMessageHandler
        {
            public readonly List<string> Received = new List<string>();
            public int Resets;

            public event EventHandler<PipesEventEventArgs> Event;

            public void Reset()
            {
                Resets++;
            }

            public Task ProcessBytes(byte[] buffer, int length)
            {
                var message = Encoding.UTF8.GetString(buffer, 0, length);
                Received.Add(message);
                Event?.Invoke(this, new PipesEventEventArgs { EventData = Encoding.UTF8.GetBytes(message) });
                if (message == "fail")
                {
                    throw new InvalidOperationException(message);
                }
                return Task.CompletedTask;
            }
        }
    }
}
