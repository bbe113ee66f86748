/*
 * Model for the user list built by FyUserController.GetUserIndexModel; LicenseWarning is set when
 * ActiveUserCount exceeds CurrentLicenseCount.
 */
using System.Collections.Generic;
using Cyrebex.Feydra.Contracts.User;
using Cyrebex.Feydra.Contracts.User.Data;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyUser
{
    public class UserIndex
    {
        public int ActiveUserCount { get; set; }
        public int CurrentLicenseCount { get; set; }
        public bool LicenseWarning { get; set; }
        public IEnumerable<UserDetails> UserList { get; set; }
    }
}
