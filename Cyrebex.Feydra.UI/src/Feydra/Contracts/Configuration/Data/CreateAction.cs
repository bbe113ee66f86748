/*
 * Pairs a create action kind, such as CreateFolder or CopyFile, with the location path it acts on.
 */
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Configuration.Data;

namespace Cyrebex.Feydra.Contracts.Configuration.Data
{
    [ComVisible(false)]
    public class CreateAction
    {
        public CreateActionType ActionType { get; set; }
        public string Location { get; set; }
    }
}
