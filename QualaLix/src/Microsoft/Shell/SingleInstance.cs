namespace Microsoft.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    /// <summary>
    /// Lets only one copy of the application run. The first copy owns a named mutex and listens on
    /// a named pipe; a later copy writes its command line into that pipe and ends. The first copy
    /// then hands the arguments to <see cref="ISingleInstanceApp.SignalExternalCommandLineArgs"/>
    /// on its UI thread.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        #region Private Members

        /// <summary>
        /// How long a later copy waits for the first copy's pipe before giving up.
        /// </summary>
        private const int ConnectTimeout_ms = 5000;

        private static Mutex singleInstanceMutex;
        private static CancellationTokenSource listenCancel;

        #endregion

        #region Public Functions

        /// <summary>
        /// Returns true for the first copy, which goes on to run the application. A later copy
        /// passes its command line to the first one and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // A pipe name cannot hold a backslash, as in the "Global\" prefix of the mutex name.
            string pipeName = uniqueName.Replace('\\', '.');
            bool firstInstance;
            singleInstanceMutex = new Mutex(true, uniqueName, out firstInstance);

            if (firstInstance)
            {
                listenCancel = new CancellationTokenSource();
                CancellationToken token = listenCancel.Token;
                Task.Run(() => ListenAsync(pipeName, token));
            }
            else
            {
                SignalFirstInstance(pipeName, Environment.GetCommandLineArgs());
            }

            return firstInstance;
        }

        /// <summary>
        /// Stops listening for later copies and releases the mutex. Call it on the thread that
        /// called InitializeAsFirstInstance.
        /// </summary>
        public static void Cleanup()
        {
            if (listenCancel != null)
            {
                listenCancel.Cancel();
                listenCancel = null;
                singleInstanceMutex.ReleaseMutex();
            }
            if (singleInstanceMutex != null)
            {
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Writes the arguments, one a line, to the first copy. If the first copy does not answer
        /// in time the arguments are dropped.
        /// </summary>
        private static void SignalFirstInstance(string pipeName, IList<string> args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeout_ms);
                    using (var writer = new StreamWriter(client))
                    {
                        foreach (string arg in args)
                        {
                            writer.WriteLine(arg);
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
            }
        }

        /// <summary>
        /// Serves one later copy at a time until Cleanup cancels the token.
        /// </summary>
        private static async Task ListenAsync(string pipeName, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var args = new List<string>();
                using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    try
                    {
                        await server.WaitForConnectionAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    using (var reader = new StreamReader(server))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            args.Add(line);
                        }
                    }
                }

                // A copy started before the application object exists has no window to bring
                // forward.
                Application application = Application.Current;
                if (application != null)
                {
                    _ = application.Dispatcher.BeginInvoke(new Action(() => ((TApplication)application).SignalExternalCommandLineArgs(args)));
                }
            }
        }

        #endregion
    }
}
