/*
 * Every call reads the users file anew through the data repository and the class keeps no copy, so
 * a second instance over the same data sees each change at once. Changes load the list into a
 * List, edit it, store it whole and log only after the lock is released. Lookups by id pass
 * through FindUser, which throws InvalidOperationException for an unknown id; activation weighs
 * the user count against the license manager's total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.User;
using Cyrebex.Feydra.Contracts.User.Data;

namespace Cyrebex.Feydra.Engine.Users
{
    /// <summary>
    /// Keeps the developers in the users file; every change reads, changes and stores the whole
    /// list under one lock.
    /// </summary>
    [ComVisible(false)]
    public class UserRepository : IUserRepository
    {
        private IDataRepository<IEnumerable<UserDetails>> _dataRepo;
        private ILicenseManager _licenseManager;
        private ILogger _logger;
        /// <summary>
        /// Per-instance lock: it orders the read-change-store of changes made through this object.
        /// </summary>
        private readonly object _usersLock = new object();

        public UserRepository(IDataRepository<IEnumerable<UserDetails>> dataRepo, ILicenseManager licenseManager, ILogger logger)
        {
            _dataRepo = dataRepo;
            _licenseManager = licenseManager;
            _logger = logger;
        }

        #region IUserRepository Members

        public IEnumerable<UserDetails> GetUsers()
        {
            // A missing file means no users.
            return _dataRepo.Retrieve(Constants.USERS_FILE) ?? new List<UserDetails>();
        }

        public UserDetails GetUser(Guid userId)
        {
            return FindUser(GetUsers(), userId);
        }

        public UserDetails GetUser(string username)
        {
            // Name lookup ignores case, so a lowercase stored name is found by its uppercase form.
            var user = GetUsers().FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                throw new InvalidOperationException(string.Format("Invalid user name {0}", username));
            return user;
        }

        public Guid AddUser(UserDetails user)
        {
            lock (_usersLock)
            {
                var users = GetUsers().ToList();
                // Any id the caller set is overwritten; the caller's object carries the new id,
                // which is also returned.
                user.UserId = Guid.NewGuid();
                users.Add(user);
                _dataRepo.Store(users, Constants.USERS_FILE);
            }
            _logger.Log(LogType.Info, "Added user {0}", user.Username);
            return user.UserId;
        }

        public void UpdateUser(UserDetails user)
        {
            lock (_usersLock)
            {
                var users = GetUsers().ToList();
                // Only the three name fields are copied onto the stored record, so the request
                // count and last use date survive an update; an unknown id throws before anything
                // is stored.
                var storedUser = FindUser(users, user.UserId);
                storedUser.Username = user.Username;
                storedUser.FirstName = user.FirstName;
                storedUser.LastName = user.LastName;
                _dataRepo.Store(users, Constants.USERS_FILE);
            }
            _logger.Log(LogType.Info, "Updated user {0}", user.Username);
        }

        public void RemoveUser(Guid userId)
        {
            lock (_usersLock)
            {
                // An unknown id filters nothing out: the list is stored unchanged and the removal
                // is still logged, with no exception.
                _dataRepo.Store(GetUsers().Where(u => u.UserId != userId).ToList(), Constants.USERS_FILE);
            }
            _logger.Log(LogType.Info, "Removed user {0}", userId);
        }

        /// <summary>
        /// The license rule: a developer can be activated only while the registered users do not
        /// outnumber the valid licenses.
        /// </summary>
        public bool ActivateUser(Guid userId)
        {
            var users = GetUsers();
            // FindUser runs first so an unknown id throws before counting. The count is of all
            // registered users: one user and no licenses gives 1 > 0 and a refusal; five of each
            // gives 5 > 5, false, so activation succeeds. Nothing is stored either way.
            var user = FindUser(users, userId);
            int totalUsers = users.Count();
            int totalLicenses = _licenseManager.TotalLicenses;
            if (totalUsers > totalLicenses)
            {
                _logger.Log(LogType.Warn, "User {0} was not activated: {1} registered users and {2} licenses.", user.Username, totalUsers, totalLicenses);
                return false;
            }
            _logger.Log(LogType.Info, "Activated user {0}", user.Username);
            return true;
        }

        public void ServicedUserRequest(Guid userId)
        {
            lock (_usersLock)
            {
                var users = GetUsers().ToList();
                // The record is found in the same list that is stored next, so the new count and
                // the local-time stamp are part of what is written; an unknown id throws and
                // nothing is stored.
                var user = FindUser(users, userId);
                user.TotalRequestsServiced++;
                user.LastUseDate = DateTime.Now;
                _dataRepo.Store(users, Constants.USERS_FILE);
            }
        }

        #endregion

        /// <summary>
        /// Takes the first match from whatever sequence it is given and throws rather than
        /// returning null.
        /// </summary>
        private static UserDetails FindUser(IEnumerable<UserDetails> users, Guid userId)
        {
            var user = users.FirstOrDefault(u => u.UserId == userId);
            if (user == null)
                throw new InvalidOperationException("Invalid User id");
            return user;
        }
    }
}
