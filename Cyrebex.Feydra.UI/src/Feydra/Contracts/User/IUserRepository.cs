/*
 * Declares storage of UserDetails keyed by Guid: lookup by id or by username, adding (which
 * returns a Guid), updating, removing, listing, activating with a boolean result, and recording a
 * serviced request for a user.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.User.Data;

namespace Cyrebex.Feydra.Contracts.User
{
    [ComVisible(false)]
    public interface IUserRepository
    {
        UserDetails GetUser(Guid userId);
        Guid AddUser(UserDetails user);
        void RemoveUser(Guid userId);
        void UpdateUser(UserDetails user);
        IEnumerable<UserDetails> GetUsers();
        bool ActivateUser(Guid userId);
        void ServicedUserRequest(Guid userId);
        UserDetails GetUser(string username);
    }
}
