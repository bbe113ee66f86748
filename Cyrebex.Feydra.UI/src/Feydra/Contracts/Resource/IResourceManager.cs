/*
 * Declares per-user resource handling: resolving a path against a user's own location or the base
 * location, and creating or deleting that user's location.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Resource
{
    [ComVisible(false)]
    public interface IResourceManager
    {
        string GetUserResourcePath(string path, Guid userId);
        string GetBaseResourcePath(string path, Guid userId);
        void CreateUserResourceLocation(Guid userId);
        void DeleteUserResourceLocation(Guid userId);
    }
}
