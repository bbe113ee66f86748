/*
 * Persists user records as an array of UserDetailsStorage through DataBase. Store copies each
 * UserDetails into a storage object and serializes the array. Retrieve deserializes it and copies
 * each element back into a plain UserDetails. The storage class writes six values by name,
 * including the Guid id and a 64-bit request count, and reads them back under the same keys.
 */
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using Cyrebex.Feydra.Contracts.User.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace Cyrebex.Feydra.Engine.Data
{
    public class UserData : DataBase, IDataRepository<IEnumerable<UserDetails>>
    {
        [Serializable]
        internal class UserDetailsStorage : UserDetails, ISerializable
        {
            public UserDetailsStorage() { }
            /// <summary>
            /// Keys must match GetObjectData. UserId is read through GetValue with the Guid type,
            /// which the binder admits.
            /// </summary>
            protected UserDetailsStorage(SerializationInfo info, StreamingContext context)
            {
                this.FirstName = info.GetString("FirstName");
                this.LastName = info.GetString("LastName");
                this.LastUseDate = info.GetDateTime("LastUseDate");
                this.TotalRequestsServiced = info.GetInt64("TotalRequestsServiced");
                this.UserId = (Guid)info.GetValue("UserId", typeof(Guid));
                this.Username = info.GetString("Username");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("FirstName", this.FirstName, typeof(string));
                info.AddValue("LastName", this.LastName, typeof(string));
                info.AddValue("LastUseDate", this.LastUseDate, typeof(DateTime));
                info.AddValue("TotalRequestsServiced", this.TotalRequestsServiced, typeof(long));
                info.AddValue("UserId", this.UserId, typeof(Guid));
                info.AddValue("Username", this.Username, typeof(string));
            }
        }

        public UserData(IApplicationEnvironment applicationEnv, ILogger logger) : base(applicationEnv, logger) { }
        public IEnumerable<UserDetails> Retrieve(string location)
        {
            // The file holds an array, which the as-cast to an IEnumerable of storage objects
            // accepts. Any other stored type makes this null.
            IEnumerable<UserDetailsStorage> users = this.DeserializeData<IEnumerable<UserDetailsStorage>>(location);
            if (users == null)
                return null;
            return users.Select(
                d => new UserDetails
                {
                    FirstName = d.FirstName,
                    LastName = d.LastName,
                    LastUseDate = d.LastUseDate,
                    TotalRequestsServiced = d.TotalRequestsServiced,
                    UserId = d.UserId,
                    Username = d.Username
                }
            ).ToList();
        }

        public void Store(IEnumerable<UserDetails> userDetails, string location)
        {
            // An array is written because the read-side binder only admits this assembly's types,
            // directly or as array elements.
            UserDetailsStorage[] details = userDetails.Select(
                    d => new UserDetailsStorage()
                    {
                        FirstName = d.FirstName,
                        LastName = d.LastName,
                        LastUseDate = d.LastUseDate,
                        TotalRequestsServiced = d.TotalRequestsServiced,
                        UserId = d.UserId,
                        Username = d.Username
                    }).ToArray();
            this.SerializeData(location, details);
        }
    }
}
