/*
 * Persists a single Settings object through DataBase by way of SettingsStorage, which serializes
 * its four values by name. The create actions are written as an array of CreateActionStorage and
 * read back into a private field. Retrieve must call PopulateSubObjects to turn that array into
 * the public CreateActions list before copying everything into a plain Settings. Store passes its
 * actions over unchanged; the conversion to storage objects happens inside GetObjectData during
 * serialization.
 */
using Cyrebex.Feydra.Contracts.Configuration.Data;
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

namespace Cyrebex.Feydra.Engine.Data
{
    public class SettingsData : DataBase, IDataRepository<Settings>
    {
        [Serializable]
        internal class SettingsStorage : Settings, ISerializable
        {
            /// <summary>
            /// Holds the array read by the deserialization constructor until PopulateSubObjects
            /// converts it. It stays unset on instances built for storing.
            /// </summary>
            private CreateActionStorage[] _internalCreateActions;
            public SettingsStorage() { }
            public void PopulateSubObjects()
            {
                // A null array becomes an empty list, so CreateActions is never null after this
                // call.
                this.CreateActions = (_internalCreateActions ?? new CreateActionStorage[0]).Select(ca => new CreateAction() { ActionType = ca.ActionType, Location = ca.Location }).ToList();
            }

            protected SettingsStorage(SerializationInfo info, StreamingContext context)
            {
                this.CookieName = info.GetString("CookieName");
                this.RootFolder = info.GetString("RootFolder");
                this.HasAcknowledgedEULA = info.GetBoolean("HasAcknowledgedEULA");
                this._internalCreateActions = (CreateActionStorage[])info.GetValue("CreateActions", typeof(CreateActionStorage[]));
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("CookieName", this.CookieName, typeof(string));
                info.AddValue("RootFolder", this.RootFolder, typeof(string));
                info.AddValue("HasAcknowledgedEULA", this.HasAcknowledgedEULA, typeof(bool));
                // A null CreateActions is written as an empty array. An array is used because the
                // read-side binder admits arrays of this assembly's types but not generic
                // collections.
                info.AddValue("CreateActions", (this.CreateActions ?? Enumerable.Empty<CreateAction>()).Select(ca => new CreateActionStorage() { ActionType = ca.ActionType, Location = ca.Location }).ToArray(), typeof(CreateActionStorage[]));
            }
        }

        [Serializable]
        internal class CreateActionStorage : CreateAction, ISerializable
        {
            public CreateActionStorage() { }
            protected CreateActionStorage(SerializationInfo info, StreamingContext context)
            {
                // ActionType is stored as the enum value itself, which the binder admits through
                // its IsEnum check.
                this.ActionType = (CreateActionType)info.GetValue("ActionType", typeof(CreateActionType));
                this.Location = info.GetString("Location");
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("ActionType", this.ActionType, typeof(CreateActionType));
                info.AddValue("Location", this.Location, typeof(string));
            }
        }

        public SettingsData(IApplicationEnvironment applicationEnv, ILogger logger) : base(applicationEnv, logger) { }

        public Settings Retrieve(string path)
        {
            // A missing file gives null, and that null is returned unchanged.
            SettingsStorage settings = this.DeserializeData<SettingsStorage>(path);
            if (settings == null)
                return null;
            // Must run before CreateActions is read, because the deserialized object holds the
            // actions only in its private array until then.
            settings.PopulateSubObjects();
            // A fresh Settings is returned so callers do not receive the storage subclass.
            return new Settings()
            {
                CookieName = settings.CookieName,
                RootFolder = settings.RootFolder,
                HasAcknowledgedEULA = settings.HasAcknowledgedEULA,
                CreateActions = settings.CreateActions
            };
        }

        public void Store(Settings settings, string path)
        {
            SettingsStorage storageSettings = new SettingsStorage();
            storageSettings.CookieName = settings.CookieName;
            storageSettings.RootFolder = settings.RootFolder;
            storageSettings.HasAcknowledgedEULA = settings.HasAcknowledgedEULA;
            // The list is shared by reference here and is copied into storage objects only when
            // GetObjectData runs.
            storageSettings.CreateActions = settings.CreateActions;
            this.SerializeData(path, storageSettings);
        }
    }
}
