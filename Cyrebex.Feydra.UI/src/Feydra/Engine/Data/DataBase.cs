/*
 * Base for the repositories that write objects to files in the application's data folder with
 * BinaryFormatter and read them back. Writes hold a per-file-name lock taken from a static map, so
 * every DataBase instance in the process shares it. Reads do not take that lock; they retry when
 * the file cannot be opened. Deserialization goes through a binder that limits which types can be
 * created, and both paths log a failure before rethrowing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Cyrebex.Feydra.Contracts.Environment;
using Cyrebex.Feydra.Contracts.Diagnostics;

namespace Cyrebex.Feydra.Engine.Data
{
    public abstract class DataBase
    {
        private ILogger _logger;
        private IApplicationEnvironment _applicationEnv;

        public DataBase(IApplicationEnvironment applicationEnv, ILogger logger)
        {
            this._logger = logger;
            this._applicationEnv = applicationEnv;
        }

        protected void SerializeData(string filename, object data)
        {
            try
            {
                // The same filename yields the same lock object across all subclasses and
                // instances, so two writes of one file run one after the other.
                lock (this.GetLockObject(filename))
                {
                    string filepath = Path.Combine(this._applicationEnv.DataFolder, filename);
                    IFormatter formatter = new BinaryFormatter();
                    // FileMode.Create truncates an existing file, so the new object graph replaces
                    // the old contents entirely.
                    using (Stream stream = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                    {
                        formatter.Serialize(stream, data);
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Log("Serialize Data failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Double-checked creation: the outer check skips _lockerLock once a name exists, and the
        /// inner check stops two threads that both missed from adding two objects for one name.
        /// </summary>
        private object GetLockObject(string filename)
        {
            if (!_fileLockObjects.ContainsKey(filename))
            {
                lock (_lockerLock)
                {
                    if (!_fileLockObjects.ContainsKey(filename))
                    {
                        _fileLockObjects.TryAdd(filename, new object());
                    }
                }
            }
            // This read is outside _lockerLock; the concurrent map lets it run while another thread
            // is adding a different name.
            return _fileLockObjects[filename];
        }

        private static ConcurrentDictionary<string, object> _fileLockObjects = new ConcurrentDictionary<string, object>();
        private static object _lockerLock = new object();

        /// <summary>
        /// Strips array ranks before checking, so LicenseDetailsStorage[] and string[] pass, while
        /// a List of any element type is judged by its own assembly and fails. A type that cannot
        /// be resolved yields null and is rejected too.
        /// </summary>
        private sealed class DataTypeBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                Type elementType = type;
                while (elementType != null && elementType.IsArray)
                    elementType = elementType.GetElementType();
                if (elementType == null || !(elementType.Assembly == typeof(DataBase).Assembly || elementType.IsPrimitive || elementType.IsEnum
                    || elementType == typeof(string) || elementType == typeof(DateTime) || elementType == typeof(Guid)))
                    throw new SerializationException("Type not allowed: " + typeName);
                return type;
            }
        }

        protected T DeserializeData<T>(string filename) where T : class
        {
            try
            {
                string filepath = Path.Combine(this._applicationEnv.DataFolder, filename);
                if (!File.Exists(filepath))
                {
                    return null;
                }
                IOException exception = null;
                // Only IOException is retried, up to 10 attempts 10 ms apart. A
                // SerializationException from the binder goes straight to the outer catch.
                for (int cnt = 0; cnt != 10; cnt++)
                {
                    try
                    {
                        IFormatter formatter = new BinaryFormatter() { Binder = new DataTypeBinder() };
                        using (Stream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The as-cast yields null, not an exception, when the stored object is
                            // not a T.
                            return formatter.Deserialize(stream) as T;
                        }
                    }
                    catch (IOException ex)
                    {
                        exception = ex;
                        Thread.Sleep(10);
                    }
                }
                // After ten failed opens the last IOException is wrapped, then logged and rethrown
                // by the outer catch.
                if (exception != null)
                    throw new Exception("Could not open file", exception);

                return null;
            }
            catch (Exception ex)
            {
                this._logger.Log("Deserialize data failed", ex);
                throw;
            }
        }
    }
}
