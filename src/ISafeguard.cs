using System.ServiceModel;

namespace Torritix.Obviria.Storage
{
    /// <summary>
    /// Service contract of the protection key requisition channel
    /// </summary>
    [ServiceContract]
    public interface ISafeguard
    {
        [OperationContract]
        byte[] Protect(byte[] unprotectedData, byte[] entropy = null);

        [OperationContract]
        byte[] Unprotect(byte[] protectedData, byte[] entropy = null);
    }
}
