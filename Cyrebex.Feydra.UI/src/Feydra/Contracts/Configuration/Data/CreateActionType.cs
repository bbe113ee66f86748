using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Configuration.Data
{
    /// <summary>
    /// What a CreateAction does with its Location when a developer's workspace is set up.
    /// </summary>
    [ComVisible(false)]
    public enum CreateActionType
    {
        CreateFolder,
        CopyFile,
        CopyFolder
    }
}
