/*
 * Runs a named pipes server with one handler, registered under the pipe name given as the first
 * argument, that raises every message it receives back as event data. Run starts before the
 * handler is added. Pressing Enter cancels the token, and awaiting the run task waits for the
 * server to stop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility.Pipes;
using IXRIRIX.Extensibility.Pipes.NetFramework;

namespace IXRIRIX.Extensibility.Pipes.Example
{
    public static class Program
    {
        // Serves the pipe named by the one argument, echoing each message, until Enter is pressed
        public static async Task Main(string[] args)
        {
            var server = new NetFrameworkNamedPipesServer();
            var cancellation = new CancellationTokenSource();
            var run = server.Run(cancellation.Token);
            await server.AddHandler(args[0], new EchoHandler());
            Console.ReadLine();
            cancellation.Cancel();
            await run;
        }

        private class EchoHandler : IPipesMessageHandler
        {
            public event EventHandler<PipesEventEventArgs> Event;

            public void Reset()
            {
            }

            public Task ProcessBytes(byte[] buffer, int length)
            {
                // Copies only the first length bytes into a new array, so the event data leaves
                // out any bytes of buffer past length.
                Event?.Invoke(this, new PipesEventEventArgs { EventData = buffer.Take(length).ToArray() });
                return Task.CompletedTask;
            }
        }
    }
}
