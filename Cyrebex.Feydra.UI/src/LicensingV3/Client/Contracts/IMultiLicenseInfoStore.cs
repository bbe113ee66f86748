/*
 * Extends ILicenseInfoStore with a LicenseCount property for stores holding several licenses.
 */
using System.Runtime.InteropServices;

namespace Cyrebex.LicensingV3.Client.Contracts
{
    [ComVisible(false)]
    public interface IMultiLicenseInfoStore : ILicenseInfoStore
    {
        int LicenseCount { get; }
    }
}
