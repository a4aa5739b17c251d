using System.ServiceModel;

namespace CalvoRa.IPC
{
    /// <summary>
    /// The contract a second launch uses to hand its project path to the running instance.
    /// </summary>
    [ServiceContract]
    public interface IIpcService
    {
        [OperationContract]
        void Open(string filePath);
    }
}
