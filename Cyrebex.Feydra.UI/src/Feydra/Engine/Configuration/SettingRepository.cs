/*
 * Loads the application settings once, caches them in memory and writes changes back through the
 * injected data repository under one settings file name. The first GetSettings call reads that
 * file, and when nothing is stored it builds defaults and stores them at once. Later calls return
 * the same cached instance until UpdateSettings replaces it, stores it and logs the new values.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Configuration;
using Cyrebex.Feydra.Contracts.Configuration.Data;
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;

namespace Cyrebex.Feydra.Engine.Configuration
{
    [ComVisible(false)]
    public class SettingRepository : ISettingRepository
    {
        private IDataRepository<Settings> _dataRepo;
        /// <summary>
        /// Null until the first GetSettings or UpdateSettings call. After that, callers share this
        /// one object, so edits they make appear in later GetSettings results but are not stored.
        /// </summary>
        private Settings _currentSettings;
        private ILogger _logger;

        public SettingRepository(IDataRepository<Settings> dataRepo, ILogger logger)
        {
            _dataRepo = dataRepo;
            _logger = logger;
        }

        public Settings GetSettings()
        {
            if (_currentSettings == null)
            {
                var settings = _dataRepo.Retrieve(Constants.SETTINGS_FILE);
                // A null result means nothing is stored yet, so the defaults are saved now rather
                // than on the first update.
                if (settings == null)
                {
                    _currentSettings = InitSettings();
                    _dataRepo.Store(_currentSettings, Constants.SETTINGS_FILE);
                }
                else
                {
                    _currentSettings = settings;
                }
            }
            return _currentSettings;
        }

        private Settings InitSettings()
        {
            // The cookie and root folder names are the application name plus User and Root. The
            // three create actions target ~/Views, its web.config and a _ViewStart entry with a
            // wildcard extension.
            var settings = new Settings()
            {
                CookieName = Constants.APP_NAME + "User",
                RootFolder = Constants.APP_NAME + "Root",
                CreateActions = new List<CreateAction>()
                {
                    new CreateAction(){ActionType = CreateActionType.CreateFolder, Location = "~/Views"}, 
                    new CreateAction(){ActionType = CreateActionType.CopyFile, Location = "~/Views/web.config"}, 
                    new CreateAction(){ActionType = CreateActionType.CopyFile, Location = "~/Views/_ViewStart.*"}
                }
            };
            return settings;
        }

        public void UpdateSettings(Settings settings)
        {
            // The cache is replaced before storing. Both settings and its CreateActions must be
            // non-null, because both are dereferenced for the log lines.
            _currentSettings = settings;
            _dataRepo.Store(settings, Constants.SETTINGS_FILE);
            _logger.Log(LogType.Info, "Updated Settings:");
            _logger.Log(LogType.Info, "    CookieName: {0}", settings.CookieName);
            _logger.Log(LogType.Info, "    RootFolder: {0}", settings.RootFolder);
            foreach (var createAction in settings.CreateActions)
            {
                _logger.Log(LogType.Info, "    Create Action: {0}, {1}", createAction.ActionType, createAction.Location);
            }
        }
    }
}
