using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Environment
{
    [ComVisible(false)]
    public interface IApplicationEnvironment
    {
        string DataFolder { get; }
        /// <summary>
        /// One message for each problem found; empty when the site can host the add-on.
        /// </summary>
        IEnumerable<string> CheckEnvironment();
        void DoInitialization();
        string MapPath(string path);
    }
}
