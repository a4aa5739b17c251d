/*
 * Sends a file path to the process hosting the IPC service over a named pipe, using the pipe
 * address and service name that the host registers. Only .fdr paths are sent, and each is made
 * absolute first. Any failure is logged as a warning and is not thrown to the caller.
 */
using Mechanical3.Core;
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace CalvoRa.IPC
{
    public class IpcServiceClient : ClientBase<IIpcService>
    {
        /// <summary>
        /// The constructor is private, so TrySendOpen is the only way in, and the endpoint is built
        /// in code with a default named-pipe binding.
        /// </summary>
        private IpcServiceClient()
            : base
            (
                new ServiceEndpoint
                (
                    ContractDescription.GetContract(typeof(IIpcService)),
                    new NetNamedPipeBinding(),
                    new EndpointAddress(IpcServiceHost.NamedPipeUrl + "/" + IpcServiceHost.ServiceName)
                )
            )
        {
        }

        public static void TrySendOpen(string filePath)
        {
            try
            {
                // Empty paths and other extensions are ignored without a log entry; the comparison
                // ignores case, so .FDR also passes.
                if (string.IsNullOrEmpty(filePath) || !string.Equals(Path.GetExtension(filePath), ".fdr", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // The receiving process may have a different working directory, so a relative path
                // could resolve to another file there.
                filePath = Path.GetFullPath(filePath);
                // Disposing closes the channel after the single call.
                using (IpcServiceClient service = new IpcServiceClient())
                {
                    service.Channel.Open(filePath);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Inter-process communication failed!", e);
            }
        }
    }
}
