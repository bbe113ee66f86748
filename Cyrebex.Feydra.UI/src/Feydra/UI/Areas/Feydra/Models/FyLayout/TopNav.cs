/*
 * View model for the top navigation, filled by FyLayoutController.TopNav; CurrentUserName is null
 * when no user resolves, and CurrentUsers can be set only within the assembly.
 */
using System.Collections.Generic;
using Cyrebex.Feydra.Contracts.User;
using Cyrebex.Feydra.Contracts.User.Data;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLayout
{
    public class TopNav
    {
        public string CurrentController { get; set; }

        public IEnumerable<UserDetails> CurrentUsers { get; internal set; }

        public string CurrentUserName { get; set; }

        public bool CanViewLicensePage { get; set; }
    }
}
