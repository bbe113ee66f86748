/*
 * Loads and stores one object of type T under a location string.
 */
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Data
{
    [ComVisible(false)]
    public interface IDataRepository<T>
    {
        T Retrieve(string location);
        void Store(T obj, string location);
    }
}
