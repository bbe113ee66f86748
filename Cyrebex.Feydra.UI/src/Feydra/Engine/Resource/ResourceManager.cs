/*
 * Manages a folder per user at /<RootFolder>/<Username>, with RootFolder taken from the settings.
 * It can create that folder and fill it by running the configured CreateActions, delete it with
 * its whole tree, and rewrite paths into or out of it. Every public method first resolves the user
 * through BuildUserRootFolderPath, which throws for an unknown id. Physical locations come from
 * IApplicationEnvironment.MapPath. Creation throws if the folder already exists, so
 * CreateUserResourceLocation succeeds only once per user until the folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Configuration;
using Cyrebex.Feydra.Contracts.Configuration.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using Cyrebex.Feydra.Contracts.Resource;
using Cyrebex.Feydra.Contracts.User;

namespace Cyrebex.Feydra.Engine.Resource
{
    [ComVisible(false)]
    public class ResourceManager : IResourceManager
    {
        #region Private Fields

        private ISettingRepository _settingRepo;
        private IUserRepository _userRepo;
        private IApplicationEnvironment _appEnvironment;
        private ILogger _logger;

        #endregion Private Fields

        public ResourceManager(IApplicationEnvironment appEnvironment, ISettingRepository settingRepo, IUserRepository userRepo, ILogger logger)
        {
            _settingRepo = settingRepo;
            _userRepo = userRepo;
            _appEnvironment = appEnvironment;
            _logger = logger;
        }

        #region IResourceManager Members

        public void CreateUserResourceLocation(Guid userId)
        {
            string userFolder = BuildUserRootFolderPath(userId);

            // The root must exist before population, because the create actions write beneath it.
            CreateUserRootFolder(userFolder);
            PopulateUserRootFolder(userFolder);
        }

        public void DeleteUserResourceLocation(Guid userId)
        {
            string userFolder = BuildUserRootFolderPath(userId);

            // The virtual user path is mapped to a physical one before the length guard and
            // deletion.
            string userFolderPath = _appEnvironment.MapPath(userFolder);

            if (Directory.Exists(userFolderPath))
            {
                // Safety check - make sure we haven't got a path to walk the file system from the root
                if (userFolderPath.Length < 10)
                    throw new InvalidOperationException("User root folder is too short");

                // Uses the custom recursive delete so read-only files do not block removal.
                DeleteDirectoryTree(userFolderPath);
            }
        }

        public string GetBaseResourcePath(string path, Guid userId)
        {
            string userRoot = BuildUserRootFolderPath(userId);
            // Strips the user root, ignoring case. For example, with root "/data/alice",
            // "/data/alice/img/a.png" becomes "/img/a.png".
            if (path.StartsWith(userRoot, StringComparison.InvariantCultureIgnoreCase))
            {
                // We have an absolute path in the user folder, so return it relative to user folder
                return path.Substring(userRoot.Length);
            }
            else if (path.StartsWith(userRoot, StringComparison.InvariantCultureIgnoreCase) || path.StartsWith("~" + userRoot, StringComparison.InvariantCultureIgnoreCase))
            {
                // We have a relative or server relative path in the user folder, so return it relative to user folder
                return "~" + path.Substring(userRoot.Length + 1);
            }

            // If we don't know how to deal with the path, return it unchanged.
            return path;
        }

        public string GetUserResourcePath(string path, Guid userId)
        {
            string userRoot = BuildUserRootFolderPath(userId);

            // If we are given an absolute file system path, that belongs to Feydra, don't modify it
            if (path.Contains(_appEnvironment.DataFolder))
                return path;

            // Otherwise set the path to use the user folder

            if (path.StartsWith("~"))
            {
                // We have a server relative url
                path = path.TrimStart('~', '/');
                // For example, "~/img/a.png" is trimmed to "img/a.png" and becomes
                // "~/data/alice/img/a.png".
                path = "~" + userRoot + "/" + path;
            }
            else
            {
                // We have a file system path or a relative url
                path = path.TrimStart('/');
                // For example, both "img/a.png" and "/img/a.png" become "/data/alice/img/a.png".
                path = userRoot + "/" + path;
            }

            return path; // This path may be a file system path, a web relative path or a server relative path
        }

        #endregion IResourceManager Members

        #region Private Methods

        private string BuildUserRootFolderPath(Guid userId)
        {
            var user = _userRepo.GetUser(userId);
            if (user == null)
                throw new InvalidOperationException("Invalid User id");

            var settings = _settingRepo.GetSettings();

            // RootFolder and Username are inserted as they are. For example, RootFolder "data" and
            // user "alice" give "/data/alice".
            return string.Format("/{0}/{1}", settings.RootFolder, user.Username);
        }

        private void CreateUserRootFolder(string userPath)
        {
            string userFolderPath = _appEnvironment.MapPath(userPath);

            // Prevents populating over an existing user's files. Callers must delete the folder
            // before creating it again.
            if (Directory.Exists(userFolderPath))
                throw new InvalidOperationException("User folder already exists");

            Directory.CreateDirectory(userFolderPath);
        }

        private void PopulateUserRootFolder(string userPath)
        {
            string userFolderPath = _appEnvironment.MapPath(userPath);

            var settings = _settingRepo.GetSettings();

            // With no actions configured, the folder is left empty. Otherwise the actions run in
            // list order, and unlisted action types are ignored.
            if (settings.CreateActions == null) return;

            foreach (CreateAction action in settings.CreateActions)
            {
                switch(action.ActionType)
                {
                    case CreateActionType.CopyFile:
                        PerformCopyFileAction(action, userFolderPath);
                        break;
                    case CreateActionType.CopyFolder:
                        PerformCopyFolderAction(action, userFolderPath);
                        break;
                    case CreateActionType.CreateFolder:
                        PerformCreateFolderAction(action, userFolderPath);
                        break;
                }
            }
        }

        private void CopyDirectory(string sourceLocation, string targetLocation)
        {
            // create the target directory if it doesn't exist
            if (!Directory.Exists(targetLocation))
                Directory.CreateDirectory(targetLocation);

            // File.Copy without overwrite throws if a target file already exists, which stops the
            // copy part-way.
            foreach (string fileFound in Directory.EnumerateFiles(sourceLocation))
                File.Copy(fileFound, Path.Combine(targetLocation, Path.GetFileName(fileFound)));

            // walk the directory tree and make copies
            foreach (string directoryFound in Directory.EnumerateDirectories(sourceLocation))
                CopyDirectory(directoryFound, Path.Combine(targetLocation, Path.GetFileName(directoryFound)));
        }

        private void DeleteDirectoryTree(string fileSystemPath)
        {
            foreach (string fileFound in Directory.EnumerateFiles(fileSystemPath))
            { 
                // Resetting to Normal clears read-only, which would otherwise make File.Delete
                // throw.
                File.SetAttributes(fileFound, FileAttributes.Normal);                      
                File.Delete(fileFound);
            }

            // walk the directory tree and make deletions
            foreach (string directoryFound in Directory.EnumerateDirectories(fileSystemPath))
                DeleteDirectoryTree(directoryFound);

            // The tree is already emptied by this point. The recursive flag also removes anything
            // left behind.
            Directory.Delete(fileSystemPath, true);
        }

        private void PerformCopyFileAction(CreateAction action, string fileSystemPath)
        {
            string sourceFile;
            if (action.Location.Contains("*"))
            {
                sourceFile = Path.Combine(_appEnvironment.MapPath(Path.GetDirectoryName(action.Location)), Path.GetFileName(action.Location));
            }
            else
            {
                sourceFile = _appEnvironment.MapPath(action.Location);
                if (!File.Exists(sourceFile))
                {
                    _logger.Log(LogType.Warn, "The source file {0} doesn't exist.", sourceFile);
                    return;
                }
            }

            // The destination mirrors the source's virtual path under the user folder. For
            // example, "~/templates/site.css" goes to "<user folder>\templates\site.css".
            string destinationFile = Path.Combine(fileSystemPath, action.Location.Replace("~/", "").Replace("/", "\\"));
            string destinationPath = Path.GetDirectoryName(destinationFile);
            if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);

            // The file name acts as a search pattern: a plain name matches just that file, and a
            // wildcard matches every file it covers. Existing targets make File.Copy throw.
            foreach(string sourceOneFile in Directory.GetFiles(Path.GetDirectoryName(sourceFile), Path.GetFileName(sourceFile)))
                File.Copy(sourceOneFile, Path.Combine(Path.GetDirectoryName(destinationFile),Path.GetFileName(sourceOneFile)));
        }

        private void PerformCopyFolderAction(CreateAction action, string fileSystemPath)
        {
            string sourceFolder = _appEnvironment.MapPath(action.Location);
            // Mirrors the virtual path the same way as file copies. A missing source folder makes
            // CopyDirectory throw when it enumerates files.
            string destinationFolder = Path.Combine(fileSystemPath, action.Location.Replace("~/", "").Replace("/", "\\"));

            CopyDirectory(sourceFolder, destinationFolder);
        }

        private void PerformCreateFolderAction(CreateAction action, string fileSystemPath)
        {
            // Creates the mirrored folder, including missing parents. An existing folder is left
            // as it is.
            string destinationFolder = Path.Combine(fileSystemPath, action.Location.Replace("~/", "").Replace("/", "\\"));

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);
        }

        #endregion Private Methods
    }
}
