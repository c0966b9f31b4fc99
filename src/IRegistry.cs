/*
 * WCF contract for registry access by composite path: the hive name, then the key path, then the
 * value name as the last part for value calls, as the tests use it. The known type lets object
 * values and defaults carry string arrays, which is the form MultiString values take.
 */
using System.ServiceModel;
using Microsoft.Win32;

namespace Torritix.Obviria.Storage
{
    /// <summary>
    /// Service contract of the registry requisition channel
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(string[]))]
    public interface IRegistry
    {
        /// <summary>
        /// The tests call this before writing. The client's module name decides its admin rights.
        /// Reads work without it.
        /// </summary>
        [OperationContract]
        void InitSecurity(string mainModuleName, long initialSequence);

        [OperationContract]
        object GetValue(string compositePath, object defaultValue);

        [OperationContract]
        object[] GetValues(string[] compositePaths, object defaultValue);

        [OperationContract]
        void SetValue(string compositePath, object value, RegistryValueKind valueType);

        [OperationContract]
        void SetValues(string[] compositePaths, object[] values, RegistryValueKind[] valueTypes);

        [OperationContract]
        void DeleteValue(string compositePath);

        [OperationContract]
        void DeleteValues(string[] compositePaths);

        [OperationContract]
        void CreateKey(string compositePath);

        [OperationContract]
        void DeleteKey(string compositePath);

        [OperationContract]
        bool KeyExists(string compositePath);
    }
}
