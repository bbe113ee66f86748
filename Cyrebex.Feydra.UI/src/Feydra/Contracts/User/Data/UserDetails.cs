/*
 * Holds one user's record: the Guid identifier, login name, first and last names, time of last use
 * and a total of serviced requests.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.User.Data
{
    [ComVisible(false)]
    public class UserDetails
    {
        public Guid UserId { get; set; }

        public string Username { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public DateTime LastUseDate { get; set; }

        public long TotalRequestsServiced { get; set; }
    }
}
