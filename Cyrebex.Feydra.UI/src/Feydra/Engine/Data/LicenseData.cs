/*
 * Persists a collection of license records as an array of LicenseDetailsStorage through DataBase.
 * Store copies each incoming LicenseDetails into a storage object and serializes the array.
 * Retrieve deserializes that array and copies each element again, so callers never hold the
 * deserialized instances. The storage class writes six named values itself; the keys in its
 * constructor and in GetObjectData must stay identical, or files written earlier can no longer be
 * read.
 */
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using Cyrebex.Feydra.Contracts.License.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace Cyrebex.Feydra.Engine.Data
{
    public class LicenseData : DataBase, IDataRepository<IEnumerable<LicenseDetails>>
    {
        [Serializable]
        public class LicenseDetailsStorage : LicenseDetails, ISerializable
        {
            public LicenseDetailsStorage() { }
            /// <summary>
            /// Deserialization constructor. It reads by the same keys GetObjectData writes, and a
            /// key absent from the stream throws SerializationException.
            /// </summary>
            protected LicenseDetailsStorage(SerializationInfo info, StreamingContext context)
            {
                this.LicenseCount = info.GetInt32("LicenseCount");
                this.LicenseKey = info.GetString("LicenseKey");
                this.ActivationKey = info.GetString("ActivationKey");
                this.ExpireDate = info.GetDateTime("ExpireDate");
                this.ActivationKeyExpireDate = info.GetDateTime("ActivationKeyExpireDate");
                this.LicenseType = info.GetString("LicenseType");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("LicenseCount", this.LicenseCount, typeof(int));
                info.AddValue("LicenseKey", this.LicenseKey, typeof(string));
                info.AddValue("ActivationKey", this.ActivationKey, typeof(string));
                info.AddValue("ExpireDate", this.ExpireDate, typeof(DateTime));
                info.AddValue("ActivationKeyExpireDate", this.ActivationKeyExpireDate, typeof(DateTime));
                info.AddValue("LicenseType", this.LicenseType, typeof(string));
            }
        }

        public LicenseData(IApplicationEnvironment applicationEnv, ILogger logger) : base(applicationEnv, logger) { }

        public IEnumerable<LicenseDetails> Retrieve(string location)
        {
            // location is a file name that the base class combines with the data folder.
            LicenseDetailsStorage[] details = this.DeserializeData<LicenseDetailsStorage[]>(location);
            if (details == null)
            {
                // A missing file yields an empty sequence here, not null.
                return Enumerable.Empty<LicenseDetails>();
            }
            // ToList materializes the copies, so enumerating the result twice does not rerun the
            // projection.
            return details.Select(
                    d => new LicenseDetailsStorage()
                   {
                       LicenseCount = d.LicenseCount,
                       LicenseKey = d.LicenseKey,
                       ActivationKey = d.ActivationKey,
                       ActivationKeyExpireDate = d.ActivationKeyExpireDate,
                       ExpireDate = d.ExpireDate,
                       LicenseType = d.LicenseType
                   }).ToList();
        }

        public void Store(IEnumerable<LicenseDetails> obj, string location)
        {
            // An array is written because the read-side binder admits this assembly's types
            // directly or as array elements, but not generic collections.
            LicenseDetailsStorage[] details = obj.Select(
                    d => new LicenseDetailsStorage()
                    {
                        LicenseCount = d.LicenseCount,
                        LicenseKey = d.LicenseKey,
                        ActivationKey = d.ActivationKey,
                        ActivationKeyExpireDate = d.ActivationKeyExpireDate,
                        ExpireDate = d.ExpireDate,
                        LicenseType = d.LicenseType
                    }).ToArray();
            this.SerializeData(location, details);
        }
    }
}
