/*
 * Gives tests a site folder on disk and an in-memory logger: the environment picks or creates its
 * root, makes the data folder at once and deletes the whole root on Dispose, while the logger
 * appends one formatted line per call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;

namespace Cyrebex.Feydra.Tests
{
    /// <summary>
    /// A site folder on disk: a temporary one for the engine tests, or a started site's copy.
    /// </summary>
    public class TestEnvironment : IApplicationEnvironment, IDisposable
    {
        public TestEnvironment(string root = null)
        {
            // With no root given, a GUID in N format gives each instance its own fresh folder
            // name.
            Root = root ?? Path.Combine(Path.GetTempPath(), "feydra-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
        }

        public string Root { get; private set; }

        public string DataFolder
        {
            get { return Path.Combine(Root, "App_Data", "Feydra"); }
        }

        public IEnumerable<string> CheckEnvironment()
        {
            return new string[0];
        }

        public void DoInitialization()
        {
        }

        public string MapPath(string path)
        {
            // Stripping leading tildes and slashes keeps Path.Combine from dropping Root for a
            // rooted path like "/x", so "~/a/b" maps under Root.
            return Path.Combine(Root, path.TrimStart('~', '/'));
        }

        public void Dispose()
        {
            // Deletes recursively, so a passed-in root is removed too.
            Directory.Delete(Root, true);
        }
    }

    public class TestLogger : ILogger
    {
        public List<string> Lines = new List<string>();

        public void Log(string message, Exception ex)
        {
            Lines.Add(message + ": " + ex.Message);
        }

        public void Log(LogType logType, string message, params object[] parameters)
        {
            Lines.Add(logType + " " + string.Format(message, parameters));
        }

        public IEnumerable<string> GetRecentLogLines()
        {
            // Returns the live list, so later log calls show up in it.
            return Lines;
        }
    }
}
