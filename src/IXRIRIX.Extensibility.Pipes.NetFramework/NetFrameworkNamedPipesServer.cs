/*
 * Runs one named-pipe server per registered name, each as a background loop that serves one client
 * at a time. A client session pipes the handler's Event data out through a queue and a writer
 * task, and feeds incoming bytes to the handler through a reader task. When either task ends, the
 * other is cancelled and the pipe is disconnected before the loop waits for the next client. Run
 * waits for its token and then cancels every server through Die.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using IXRIRIX.Common.Extensibility;
using IXRIRIX.Common.Extensibility.Pipes;
using IXRIRIX.Common.Extensions;
using IXRIRIX.Common.Logging;
using IXRIRIX.Common.Misc;
using IXRIRIX.Common.Utils;

namespace IXRIRIX.Extensibility.Pipes.NetFramework
{
    public class NetFrameworkNamedPipesServer : INamedPipesExtensibility
    {
        /// <summary>
        /// Servers keyed by pipe name; AddHandler, RemoveHandler and Die may touch it from
        /// different threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, NamedServer> _handlers = new ConcurrentDictionary<string, NamedServer>();


        /// <summary>
        /// Servers run on their own once added; this method only waits for cancellation and then
        /// shuts them all down.
        /// </summary>
        public async Task Run(CancellationToken token)
        {
            await token.WhenCanceled();

            await Die();
        }
        
        public async Task AddHandler(string name, IPipesMessageHandler handler)
        {
            // Cancels and awaits any server already under this name before starting the new one,
            // so the old pipe is closed first.
            await RemoveHandler(name);
            _handlers[name] = NamedServer.CreateAndRun(name, handler);
        }

        public async Task RemoveHandler(string name)
        {
            // Takes the entry out before awaiting its cancellation; an unknown name does nothing.
            if (_handlers.TryRemove(name, out var server))
            {
                await server.Cancel();
            }
        }

        private class NamedServer
        {
            private readonly RunningTask _task;

            public NamedServer(RunningTask task)
            {
                _task = task;
            }
            
            public static NamedServer CreateAndRun(string name, IPipesMessageHandler handler)
            {
                return new NamedServer(RunningTask.Start(async (token) =>
                {
                    NamedPipeServerStream pipeServer = null;
                    // One queue serves every session of this server; it is cleared at the start of
                    // each session.
                    var messageQueue = new BlockingCollection<byte[]>();
                    try
                    {

                        Logger.Info($"Starting pipes server as {name}");

                        PipeSecurity pipeSecurity = new PipeSecurity();
                        // Adds one access rule to the pipe: read and write for the built-in Users
                        // group.
                        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                                                
                        // One instance, byte mode and asynchronous I/O, so the awaits below do not
                        // block a thread.
                        pipeServer = NamedPipeServerStreamConstructors.New(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity);

                        while (!token.IsCancellationRequested)
                        {

                            // The linked token stops only this session when localCt is cancelled,
                            // and stops everything when the server token is cancelled.
                            var localCt = new CancellationTokenSource();
                            var ct = CancellationTokenSource.CreateLinkedTokenSource(token, localCt.Token);

                            Logger.Info("Waiting for a named pipes client");
                            // WhenAny returns whichever task finished first, and the second await
                            // rethrows a connection failure; if cancellation won, the next line
                            // throws and the outer catch logs the stop.
                            await await Task.WhenAny(pipeServer.WaitForConnectionAsync(token), token.WhenCanceled());
                            token.ThrowIfCancellationRequested();
                            Logger.Info("New named pipes client accepted!");

                            // A named local function gives the same delegate for subscribing here
                            // and unsubscribing in finally.
                            void SendMessages(object sender, PipesEventEventArgs args)
                            {
                                messageQueue.Add(args.EventData);
                            }

                            handler.Event += SendMessages;
                            try
                            {
                                handler.Reset();
                                // Clearing after Reset drops anything queued by an earlier session
                                // or raised during Reset, so the new client sees only later
                                // events.
                                messageQueue.Clear();
                                
                                var writer = Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Blocks until a message arrives; cancelling the linked
                                        // token throws here and ends the writer.
                                        foreach (var message in messageQueue.GetConsumingEnumerable(ct.Token))
                                        {
                                            await pipeServer.WriteAsync(message, 0, message.Length, ct.Token);
                                        }
                                    }
                                    finally
                                    {
                                        Logger.Info($"Pipes writer is down (graceful: {ct.IsCancellationRequested})");
                                    }
                                });
                                var reader = Task.Run(async () =>
                                {
                                    try
                                    {
                                        var buffer = new byte[4096];
                                        while (pipeServer.IsConnected)
                                        {
                                            // The buffer is reused, which works because
                                            // ProcessBytes is awaited before the next read
                                            // overwrites it.
                                            var readBytes = await pipeServer.ReadAsync(buffer, 0, buffer.Length, ct.Token);
                                            if (readBytes > 0)
                                            {
                                                try
                                                {
                                                    // Exceptions from the handler are swallowed so that
                                                    // one bad message does not end the session.
                                                    await handler.ProcessBytes(buffer, readBytes);
                                                }
                                                catch
                                                {
                                                    // ignored
                                                }
                                            }
                                            else
                                            {
                                                // A zero-byte read means the client closed its end.
                                                break;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        Logger.Info($"Pipes reader is down (graceful: {ct.IsCancellationRequested})");
                                    }
                                });

                                // The session ends when either task finishes, usually the reader
                                // after a client disconnects. Cancelling localCt then stops the
                                // other task, and its exception is swallowed while it is awaited.
                                await Task.WhenAny(writer, reader);
                                localCt.Cancel();
                                try
                                {
                                    await writer;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    await reader;
                                }
                                catch
                                {
                                    
                                }
                                
                            }
                            catch (Exception)
                            {
                                // ignored
                            }
                            finally
                            {
                                // Unsubscribing stops events from being queued between sessions;
                                // Disconnect frees the single pipe instance for the next
                                // WaitForConnectionAsync.
                                handler.Event -= SendMessages;
                                pipeServer.Disconnect();                                
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached when the server token is cancelled while waiting for a client.
                        Logger.Info($"The pipes server has been stopped");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Something wrong with the pipes server: {ex.Message}");
                    }
                    finally
                    {
                        // Runs on every exit path. It marks the queue as done and releases the
                        // pipe handle.
                        messageQueue.CompleteAdding();
                        pipeServer?.Dispose();
                    }
                }, "NamedPipesThread"));
            }

            public Task Cancel()
            {
                Logger.Info($"Requesting to cancel the pipes server");
                // Returns the task from RunningTask, so callers await its shutdown instead of only
                // signalling it.
                return _task.CancelAndWait();
            }
        }

        private async Task Die()
        {
            // All servers are cancelled at the same time through TaskUtils.WaitSilent, and the map
            // is emptied only after every one has finished.
            await Task.WhenAll(_handlers.Values.Select(s =>
            {
                return TaskUtils.WaitSilent(() => s.Cancel());
            }));
            _handlers.Clear();
        }
    }
}
