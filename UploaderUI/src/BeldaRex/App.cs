/*
 * Keeps a single copy of the uploader running and lets later launches bring its window forward.
 * OnStartup takes a named mutex: the first copy owns it and starts a named pipe server, while any
 * later copy connects to that pipe as a client and shuts itself down. Each connection wakes the
 * owner's callback on a pool thread, which moves to the UI thread to show the window and then
 * opens a new server for the next launch. OnExit releases the mutex only in the copy that created
 * it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using PelviNix.UploaderCore;

namespace BeldaRex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex mutex;
        public static MainWindow MainWindowInstance { get; set; }
        private static NamedPipeServerStream pipeServer;

        protected override void OnStartup(StartupEventArgs e)
        {
            PelviNixEventLog.Log("attempting to create mutex to prevent multiple running instances");

            // Create/open a mutex to ensure single instance
            bool createdNew;
            // Passing true asks to own the mutex at once; createdNew is false when another process
            // already holds this name.
            mutex = new Mutex(true, "PelviNixUploader", out createdNew);

            if (!createdNew)
            {
                PelviNixEventLog.Log("mutex already exists, quitting");
                // The running copy is notified before shutdown. The mutex is then closed and set
                // to null so OnExit skips ReleaseMutex, which would throw because this copy never
                // owned it.
                NotifyExistingInstance();

                mutex.Close();
                mutex = null;
                Current.Shutdown();
                return;
            }
            else { 
                StartNamedPipeServer();
            }
            // This is registered only in the copy that stays running, so only its unhandled errors
            // reach the event log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);
        }

        private void StartNamedPipeServer()
        {
            try
            {
                PelviNixEventLog.Log("starting named pipe server");

                // The server allows one instance at a time and reads only, matching the client's
                // write-only pipe.
                pipeServer = new NamedPipeServerStream(
                    Constants.PIPE_NAME,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Message,
                    PipeOptions.Asynchronous);

                pipeServer.BeginWaitForConnection(PipeConnectionCallback, pipeServer);
            }
            catch (Exception ex)
            {
                // Possible that another instance is already running and this one is quitting.  No need to listen for pipe messages.
                PelviNixEventLog.Error("Error starting named pipe server (perhaps another instance exists)", ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread. Any connection counts as the request, because no data is read
        /// from the pipe.
        /// </summary>
        private void PipeConnectionCallback(IAsyncResult ar)
        {
            try
            {
                pipeServer.EndWaitForConnection(ar);
                // The server is closed before the finally block starts a new one, since only one
                // server instance may exist at a time.
                pipeServer.Close();
                pipeServer.Dispose();
                pipeServer = null;

                // Invoke the show action on the main thread
                this.Dispatcher.Invoke(() =>
                {
                    PelviNixEventLog.Log("received message from another instance, showing UI");
                    MainWindowInstance.ShowUI();
                });
            }
            catch (Exception e)
            {
                PelviNixEventLog.Error("Error in PipeConnectionCallback", e);
                pipeServer?.Dispose();
            }
            finally
            {
                // Restart the server to wait for more connections
                StartNamedPipeServer();
            }
        }

        // Notify the existing instance to show its window
        private void NotifyExistingInstance()
        {
            PelviNixEventLog.Log("notifying existing instance to show its window");

            try
            {
                using (var clientPipe = new NamedPipeClientStream(".", Constants.PIPE_NAME, PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    // If no server answers within 200 ms, Connect throws a TimeoutException, which
                    // the general catch logs.
                    clientPipe.Connect(200); // Try to connect for 200ms
                    if (clientPipe.IsConnected)
                    {
                        // Disposing the writer flushes the line and closes the pipe, which ends
                        // the connection the server is waiting on.
                        using (var writer = new StreamWriter(clientPipe))
                        {
                            writer.WriteLine("NewInstanceTryingToStart");
                        }
                    }
                }
            }
            catch (IOException)
            {
                PelviNixEventLog.Log("Pipe closed due to termination of other instance");
            }
            catch (Exception ex)
            {
                PelviNixEventLog.Error("Error notifying existing instance", ex);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PelviNixEventLog.Error("Error initializing UI", (Exception)e.ExceptionObject);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (mutex != null)
            {
                PelviNixEventLog.Log("releasing mutex");
                mutex.ReleaseMutex();
                mutex.Close();
                mutex = null;
            }

            base.OnExit(e);
        }
    }
}
