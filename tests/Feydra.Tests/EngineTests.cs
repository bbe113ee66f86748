/*
 * Runs the engine's user, license, settings, resource and logging classes against real files in a
 * temporary folder, deleted again on Dispose. The constructor wires every data class to one
 * environment and one collecting logger, and hands the same LicenseManager to the UserRepository
 * so activation counts the licenses the tests store. Assertions on the logger's lines check what
 * the engine reported as well as what it returned.
 */
using System;
using System.IO;
using System.Linq;
using Cyrebex.Feydra.Contracts.Configuration.Data;
using Cyrebex.Feydra.Contracts.License.Data;
using Cyrebex.Feydra.Contracts.User.Data;
using Cyrebex.Feydra.Engine.Configuration;
using Cyrebex.Feydra.Engine.Data;
using Cyrebex.Feydra.Engine.Diagnostics;
using Cyrebex.Feydra.Engine.License;
using Cyrebex.Feydra.Engine.Resource;
using Cyrebex.Feydra.Engine.Users;
using Xunit;

namespace Cyrebex.Feydra.Tests
{
    /// <summary>
    /// The engine's rules over the real data files, in a temporary folder.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with an empty data
        /// folder.
        /// </summary>
        private TestEnvironment _env = new TestEnvironment();
        private TestLogger _logger = new TestLogger();
        private LicenseManager _licenseManager;
        private UserRepository _users;
        private SettingRepository _settings;

        public EngineTests()
        {
            _licenseManager = new LicenseManager(new LicenseData(_env, _logger), _logger, new LicenseValidator());
            _users = new UserRepository(new UserData(_env, _logger), _licenseManager, _logger);
            _settings = new SettingRepository(new SettingsData(_env, _logger), _logger);
        }

        public void Dispose()
        {
            _env.Dispose();
        }

        [Fact]
        public void UsersAreAddedReadUpdatedAndRemoved()
        {
            // Nothing is stored yet, so the missing users file reads as an empty list.
            Assert.Empty(_users.GetUsers());
            var id = _users.AddUser(new UserDetails { Username = "alice", FirstName = "Alice" });
            _users.AddUser(new UserDetails { Username = "bob" });
            _users.ServicedUserRequest(id);

            // The update carries no request count, so the count of 1 read below shows that
            // UpdateUser kept the stored value.
            _users.UpdateUser(new UserDetails { UserId = id, Username = "alice", FirstName = "Alicia", LastName = "Smith" });

            // A second repository reads the file anew, and the uppercase name checks the
            // case-insensitive lookup.
            var alice = new UserRepository(new UserData(_env, _logger), _licenseManager, _logger).GetUser("ALICE");
            Assert.Equal(id, alice.UserId);
            Assert.Equal("Alicia Smith", alice.FirstName + " " + alice.LastName);
            Assert.Equal(1, alice.TotalRequestsServiced);
            Assert.True(alice.LastUseDate > DateTime.Now.AddMinutes(-1));

            _users.RemoveUser(id);
            Assert.Equal(new[] { "bob" }, _users.GetUsers().Select(u => u.Username));
        }

        [Fact]
        public void AnUnknownUserThrowsInvalidOperation()
        {
            _users.AddUser(new UserDetails { Username = "alice" });
            var unknown = Guid.NewGuid();

            // A user is stored first, so each lookup fails for lack of a match; the by-id calls
            // share FindUser, the by-name call has its own throw.
            Assert.Throws<InvalidOperationException>(() => _users.GetUser(unknown));
            Assert.Throws<InvalidOperationException>(() => _users.GetUser("nobody"));
            Assert.Throws<InvalidOperationException>(() => _users.ActivateUser(unknown));
            Assert.Throws<InvalidOperationException>(() => _users.ServicedUserRequest(unknown));
        }

        [Fact]
        public void ActivationIsRefusedWhileUsersOutnumberLicenses()
        {
            // No license has been added, so one registered user already outnumbers the zero
            // licenses.
            var id = _users.AddUser(new UserDetails { Username = "alice" });

            Assert.False(_users.ActivateUser(id));
            // The collecting logger writes the level name before the message.
            Assert.Contains(_logger.Lines, l => l.StartsWith("Warn User alice was not activated"));
        }

        [Fact]
        public void ALicenseTheAuthorityCannotConfirmIsNotAdded()
        {
            // The padded upper-case key shows up as key-1 in the logged refusal, so the key is
            // trimmed and lowercased before the check.
            var license = new LicenseDetails { LicenseKey = " KEY-1 ", ActivationKey = "ACT", LicenseCount = 5, ExpireDate = DateTime.Now.AddYears(1), ActivationKeyExpireDate = DateTime.Now.AddYears(1) };

            // The verification refuses every activation, so the full license is not added; the
            // key-only license fails with a different logged error.
            Assert.False(_licenseManager.AddLicense(license));
            Assert.False(_licenseManager.AddLicense(new LicenseDetails { LicenseKey = "key-2" }));

            // A fresh LicenseData reads the stored file, showing that neither license reached it.
            Assert.Empty(new LicenseData(_env, _logger).Retrieve("Licenses.dat"));
            Assert.Equal(0, _licenseManager.TotalLicenses);
            Assert.Contains(_logger.Lines, l => l.Contains("No licence authority can confirm the activation of license key key-1"));
            Assert.Contains("Error The license server rejected the license key-2.", _logger.Lines);
        }

        [Fact]
        public void SettingsStartWithDefaultsAndKeepWhatIsStored()
        {
            // With no settings file, the repository returns the defaults and writes them, as the
            // file check below confirms.
            var defaults = _settings.GetSettings();
            Assert.Equal("FeydraUser", defaults.CookieName);
            Assert.Equal("FeydraRoot", defaults.RootFolder);
            Assert.False(defaults.HasAcknowledgedEULA);
            Assert.Equal(new[] { "~/Views", "~/Views/web.config", "~/Views/_ViewStart.*" }, defaults.CreateActions.Select(a => a.Location));
            Assert.True(File.Exists(Path.Combine(_env.DataFolder, "Settings.dat")));

            _settings.UpdateSettings(new Settings { CookieName = "Dev", RootFolder = "Devs", HasAcknowledgedEULA = true, CreateActions = new[] { new CreateAction { ActionType = CreateActionType.CopyFolder, Location = "~/Content" } } });

            // A new repository over the same folder shows the update was written to the file.
            var stored = new SettingRepository(new SettingsData(_env, _logger), _logger).GetSettings();
            Assert.Equal("Dev", stored.CookieName);
            Assert.Equal("Devs", stored.RootFolder);
            Assert.True(stored.HasAcknowledgedEULA);
            Assert.Equal(CreateActionType.CopyFolder, stored.CreateActions.Single().ActionType);
        }

        [Fact]
        public void EveryCreateActionPlacesItsResultInsideTheUserFolder()
        {
            // The site files the create actions will copy, made under the temporary site root.
            Directory.CreateDirectory(_env.MapPath("~/Views/Shared"));
            File.WriteAllText(_env.MapPath("~/Views/web.config"), "<configuration />");
            File.WriteAllText(_env.MapPath("~/Views/_ViewStart.cshtml"), "");
            File.WriteAllText(_env.MapPath("~/Views/Shared/_Layout.cshtml"), "");
            // One action of each kind plus a wildcard copy: _ViewStart.* must match
            // _ViewStart.cshtml, and the folder copy must bring Shared/_Layout.cshtml along.
            _settings.UpdateSettings(new Settings
            {
                CookieName = "FeydraUser",
                RootFolder = "FeydraRoot",
                CreateActions = new[]
                {
                    new CreateAction { ActionType = CreateActionType.CreateFolder, Location = "~/Scripts" },
                    new CreateAction { ActionType = CreateActionType.CopyFile, Location = "~/Views/web.config" },
                    new CreateAction { ActionType = CreateActionType.CopyFile, Location = "~/Views/_ViewStart.*" },
                    new CreateAction { ActionType = CreateActionType.CopyFolder, Location = "~/Views/Shared" }
                }
            });
            var resources = new ResourceManager(_env, _settings, _users, _logger);
            var id = _users.AddUser(new UserDetails { Username = "alice" });

            // The user's folder is the RootFolder setting joined with the username, and each
            // action keeps its path below the site root inside it.
            resources.CreateUserResourceLocation(id);

            var userFolder = _env.MapPath("FeydraRoot/alice");
            Assert.True(Directory.Exists(Path.Combine(userFolder, "Scripts")));
            Assert.True(File.Exists(Path.Combine(userFolder, "Views", "web.config")));
            Assert.True(File.Exists(Path.Combine(userFolder, "Views", "_ViewStart.cshtml")));
            Assert.True(File.Exists(Path.Combine(userFolder, "Views", "Shared", "_Layout.cshtml")));
            // Resource paths keep their prefix: ~/Content/site.css becomes ~/FeydraRoot/ plus the
            // username plus /Content/site.css, and a leading slash stays a leading slash.
            Assert.Equal("~/FeydraRoot/alice/Content/site.css", resources.GetUserResourcePath("~/Content/site.css", id));
            Assert.Equal("/FeydraRoot/alice/Content/site.css", resources.GetUserResourcePath("/Content/site.css", id));

            // Deleting removes the whole user folder, files included.
            resources.DeleteUserResourceLocation(id);
            Assert.False(Directory.Exists(userFolder));
        }

        [Fact]
        public void RecentLogLinesAreReadWhileTheWriterHoldsTheFile()
        {
            // A real BackgroundBatchLogger over the temporary folder, apart from the test's
            // collecting logger.
            var logger = new BackgroundBatchLogger(_env);
            try
            {
                // The logger's file for the current day, named from the date as yyyyMMdd.
                var logFile = Path.Combine(_env.DataFolder, "Log", string.Format("Feydra{0:yyyyMMdd}.log", DateTime.Now));
                Directory.CreateDirectory(Path.GetDirectoryName(logFile));
                // Two lines, each ended by CRLF; the expected result has no empty third entry.
                File.WriteAllText(logFile, "first\r\nsecond\r\n");

                // Opened as File.AppendAllText opens it.
                using (new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.Read))
                    Assert.Equal(new[] { "first", "second" }, logger.GetRecentLogLines());
            }
            finally
            {
                // Shut down in finally so the logger's background work stops even when an
                // assertion fails.
                logger.ShutdownLogger();
            }
        }
    }
}
