/*
 * Hosts the named-pipe service that takes file paths from other processes and hands them to the
 * main window's view model. TryStart must succeed before any client call can be served. Each
 * incoming Open call is queued onto the UI thread, where the view model's open command runs if the
 * window and view model exist and the command accepts the path. Failures are caught and not thrown
 * back to the caller.
 */
using CalvoRa.ViewModels;
using Mechanical3.Core;
using System;
using System.ServiceModel;
using System.Windows;

namespace CalvoRa.IPC
{
    public class IpcServiceHost : IIpcService
    {
        /// <summary>
        /// The client reaches the endpoint by appending ServiceName to this address.
        /// </summary>
        internal const string NamedPipeUrl = "net.pipe://localhost/Zennorio_RalriVio";
        internal const string ServiceName = "ipc_service";
        private static ServiceHost serviceHost;

        public static void TryStart()
        {
            try
            {
                // The host is given the service type, so WCF creates IpcServiceHost instances
                // itself to handle calls.
                serviceHost = new ServiceHost(typeof(IpcServiceHost), new Uri(IpcServiceHost.NamedPipeUrl));
                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                serviceHost.AddServiceEndpoint(typeof(IIpcService), binding, ServiceName);
                serviceHost.Open();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to start IPC service!", e);
            }
        }

        /// <summary>
        /// This function is invoked from another process via IPC when the user open a file from windows explorer.
        /// </summary>
        public void Open(string filePath)
        {
            try
            {
                // The call arrives off the UI thread, and BeginInvoke returns at once, so the
                // remote caller does not wait for the file to open.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var window = Application.Current?.MainWindow;
                        // Does nothing if there is no main window yet or its DataContext is not a
                        // MainViewModel.
                        if (!(window?.DataContext is MainViewModel viewModel))
                        {
                            return;
                        }
                        if (viewModel.OpenCommand.CanExecute(filePath))
                        {
                            viewModel.OpenCommand.Execute(filePath);
                        }
                    }
                    catch (Exception e)
                    {
                        // Attaches the path to the exception so the log shows which file failed.
                        e.Store("filePath", filePath);
                        Log.Error($"Failed to open file!", e);
                    }
                }));
            }
            catch
            {
            }
        }
    }
}
