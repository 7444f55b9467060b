/*
 * Process entry point: enforces a single running instance, starts indexing all NTFS volumes in the
 * background, and serves the index over the named pipe until the process exits. Indexing and the
 * pipe server start side by side, so clients can connect before the index is ready.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;

namespace MftService;

internal static class Program
{
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        // Enforce single instance
        bool isNew;
        try
        {
            // Created already owned by this thread. If another process holds the name, `isNew` is
            // false.
            _singleInstanceMutex = new Mutex(true, @"Global\CydaRio_MftService_SingleInstance", out isNew);
        }
        catch
        {
            // If the mutex cannot be created, the process is treated as a second instance and
            // exits.
            isNew = false;
        }

        if (!isNew)
        {
            // Returns before the `try`, so the `finally` never releases a mutex this process does
            // not own.
            return;
        }

        try
        {
            // Create Index Engine
            var engine = new MftIndexEngine();

            // Initialize Engine Asynchronously with memory cleanup after load
            var exitEvent = new ManualResetEvent(false);
            // Indexing runs off the main thread so the pipe server can start without waiting for
            // it. Errors are only logged.
            Task.Run(() =>
            {
                try
                {
                    engine.InitializeAllNtfsVolumes();
                    // Release memory left over from startup allocations
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    using (var currentProcess = Process.GetCurrentProcess())
                    {
                        NativeMethods.EmptyWorkingSet(currentProcess.Handle);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[InitEngine] Error: {ex.Message}");
                }
            });

            // Start Named Pipe Server
            var pipeServer = new NamedPipeServer(engine);
            pipeServer.Start();

            // Wait for shutdown or process exit
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                exitEvent.Set();
            };

            // Blocks the main thread until process exit sets the event, which keeps the service
            // alive.
            exitEvent.WaitOne();
            pipeServer.Stop();
        }
        finally
        {
            // Runs on the main thread that took ownership, which `ReleaseMutex` requires.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
    }
}
