/*
 * Drives the add-on over HTTP through started example sites. SiteTests share one site, so users,
 * settings and the agreement left by one test stay for the next, in no fixed order; each test uses
 * its own usernames and accepts the agreement when it needs it. FreshSiteTests and
 * MisconfiguredSiteTests each get a separate site, one never agreed to and one started with the
 * misconfigured web.config.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Cyrebex.Feydra.Engine.Data;
using Xunit;

namespace Cyrebex.Feydra.Tests
{
    /// <summary>
    /// The jobs, through the started example site.
    /// </summary>
    [Collection("site")]
    public class SiteTests
    {
        private SiteFixture _site;

        public SiteTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void StartUpInitializesTheSiteAndLogs()
        {
            // Any request starts the application; the area's web.config, left out of the copy,
            // must have been written by start-up.
            _site.Get("/Content/site.css");
            Assert.Contains("INFO - Application started", _site.WaitForLog("Application started"));
            Assert.Contains("MvcWebRazorHostFactory", File.ReadAllText(_site.Site.MapPath("Areas/Feydra/Views/web.config")));
        }

        [Fact]
        public void StatusShowsCountsAndRecentLogLines()
        {
            _site.AcceptEula();
            // Accepting the agreement logs the settings update; waiting for it lets the batched
            // log reach the file before the status page reads it.
            _site.WaitForLog("Updated Settings:");

            var page = _site.Get("/Feydra");

            Assert.Contains("<h2>Status</h2>", page);
            // No license is ever activated on this site, so the count is 0 whichever tests ran
            // first.
            Assert.Contains("Current licenses: 0", page);
            Assert.Contains("INFO - Updated Settings:", page);
            Assert.Contains("INFO - Application started", page);
        }

        [Fact]
        public void TopNavShowsTheActiveDeveloperAndClearsAnUnknownOne()
        {
            var user = _site.AddUser("nav");

            // The cookie's value is the user id; a known id names the developer and links to that
            // user's activation by username.
            var page = _site.Get("/Feydra/FyUser", "FeydraUser=" + user.UserId);
            Assert.Contains("Active developer: First nav Last", page);
            Assert.Contains("href=\"/Feydra/FyUser/Activate/nav\"", page);
            Assert.Contains("href=\"/Feydra/FyLicense\"", page);

            // An unknown id shows no developer and clears the cookie with an empty value.
            var response = _site.Send("/Feydra/FyUser", "FeydraUser=" + Guid.NewGuid());
            Assert.Contains("No active developer.", response.Content.ReadAsStringAsync().Result);
            Assert.Contains("FeydraUser=; path=/", response.Headers.GetValues("Set-Cookie"));
        }

        [Fact]
        public void UsersAreAddedEditedAndDeletedWithTheirFolders()
        {
            var user = _site.AddUser("ann");
            // The default create actions copied the views' web.config and _ViewStart file into the
            // new user's folder.
            Assert.True(File.Exists(_site.Site.MapPath("FeydraRoot/ann/Views/web.config")));
            Assert.True(File.Exists(_site.Site.MapPath("FeydraRoot/ann/Views/_ViewStart.cshtml")));

            // ANN clashes with ann, so the duplicate check ignores case.
            var duplicate = _site.Send("/Feydra/FyUser/Add", null, "Username=ANN", "FirstName=", "LastName=");
            Assert.Contains("This username already exists", duplicate.Content.ReadAsStringAsync().Result);

            Assert.Contains("value=\"First ann\"", _site.Get("/Feydra/FyUser/Edit/" + user.UserId));
            _site.Send("/Feydra/FyUser/Edit", null, "UserId=" + user.UserId, "Username=ann", "FirstName=Anne", "LastName=Other");
            Assert.Contains("<td>Anne Other</td>", _site.Get("/Feydra/FyUser"));

            // Delete answers with a redirect and removes both the record and the folder.
            Assert.Equal(HttpStatusCode.Redirect, _site.Send("/Feydra/FyUser/Delete/" + user.UserId).StatusCode);
            Assert.Null(_site.FindUser("ann"));
            Assert.False(Directory.Exists(_site.Site.MapPath("FeydraRoot/ann")));
        }

        [Fact]
        public void ActivationIsRefusedWithoutEnoughLicenses()
        {
            var user = _site.AddUser("act");

            // This site has at least one user and no license, so activation is refused and no
            // cookie with the id is set.
            var response = _site.Send("/Feydra/FyUser/Activate/act");

            Assert.Contains("There are not enough licenses for the registered users", response.Content.ReadAsStringAsync().Result);
            Assert.False(response.Headers.Contains("Set-Cookie") && response.Headers.GetValues("Set-Cookie").Any(c => c.Contains(user.UserId.ToString())));
            // The %7B and %7D arrive decoded, and the braces reach the error text as they are.
            Assert.Contains("Invalid user name no{body}", _site.Get("/Feydra/FyUser/Activate/no%7Bbody%7D"));
        }

        [Fact]
        public void ALicenseKeyGetsAProfileAndItsActivationIsRefused()
        {
            _site.AcceptEula();

            // The padded key comes back trimmed and lowercased in a form that posts to
            // ActivateLicense.
            var profile = _site.Send("/Feydra/FyLicense/AddKey", null, "LicenseKey= KEY-1 ").Content.ReadAsStringAsync().Result;
            Assert.Contains("action=\"/Feydra/FyLicense/ActivateLicense\"", profile);
            Assert.Contains("value=\"key-1\"", profile);

            // Every field of an activated license is posted, yet the activation cannot be
            // confirmed, so it is refused and nothing is stored.
            var refused = _site.Send("/Feydra/FyLicense/ActivateLicense", null, "LicenseKey=key-1", "ActivationKey=ACT", "LicenseCount=5", "LicenseType=Full", "ExpireDate=2099-01-01", "ActivationKeyExpireDate=2099-01-01");
            Assert.Contains("The license could not be activated", refused.Content.ReadAsStringAsync().Result);

            Assert.Contains("Total valid licenses: 0", _site.Get("/Feydra/FyLicense"));
            Assert.Empty(new LicenseData(_site.Site, new TestLogger()).Retrieve("Licenses.dat"));
        }

        [Fact]
        public void SavedSettingsKeepTheRowsAndTheAgreement()
        {
            _site.AcceptEula();

            // Row 2 has an empty location while the template row has one; the response shows the
            // template's location at index 2 with the template emptied, and three actions are
            // stored, so the empty row is not kept on its own and the template ends up last.
            var page = _site.Send("/Feydra/FySettings", null, "CookieName=FeydraUser", "RootFolder=FeydraRoot",
                "CreateActions[0].ActionType=CreateFolder", "CreateActions[0].Location=~/Views",
                "CreateActions[1].ActionType=CopyFile", "CreateActions[1].Location=~/Views/web.config",
                "CreateActions[2].ActionType=CopyFile", "CreateActions[2].Location=",
                "CreateActionTemplate.ActionType=CopyFile", "CreateActionTemplate.Location=~/Views/_ViewStart.cshtml").Content.ReadAsStringAsync().Result;

            Assert.Contains("name=\"CreateActions[2].Location\" value=\"~/Views/_ViewStart.cshtml\"", page);
            // The default _ViewStart.* row is gone, so the posted rows replace the defaults.
            Assert.DoesNotContain("_ViewStart.*", page);
            Assert.Contains("name=\"CreateActionTemplate.Location\" />", page);
            var stored = new SettingsData(_site.Site, new TestLogger()).Retrieve("Settings.dat");
            // The form did not post the agreement, yet it stays accepted.
            Assert.True(stored.HasAcknowledgedEULA);
            Assert.Equal(new[] { "~/Views", "~/Views/web.config", "~/Views/_ViewStart.cshtml" }, stored.CreateActions.Select(a => a.Location));
            Assert.Contains("value=\"~/Views/_ViewStart.cshtml\"", _site.Get("/Feydra/FySettings"));
        }

        [Fact]
        public void EmbeddedResourcesAreServed()
        {
            // A path under /Feydra/Resource is served from the add-on's embedded files with a CSS
            // content type.
            var response = _site.Send("/Feydra/Resource/Content/feydra.css");

            Assert.Equal("text/css", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("nav a.current", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void ADevelopersViewIsRefusedWhileUsersOutnumberLicenses()
        {
            var user = _site.AddUser("viewer");
            // The developer has an own status view, so only the refusal explains the shared view,
            // marked by its begin comment, being rendered.
            Directory.CreateDirectory(_site.Site.MapPath("FeydraRoot/viewer/Views/FyStatus"));
            File.WriteAllText(_site.Site.MapPath("FeydraRoot/viewer/Views/FyStatus/Index.cshtml"), "<h2>Developer's status</h2>");

            var response = _site.Send("/Feydra", "FeydraUser=" + user.UserId);
            var page = response.Content.ReadAsStringAsync().Result;

            Assert.Contains("<!-- Feydra View Begin ~/Areas/Feydra/Views/FyStatus/Index.cshtml -->", page);
            Assert.DoesNotContain("Developer's status", page);
            // The refused developer's cookie is cleared as well.
            Assert.Contains("FeydraUser=; path=/", response.Headers.GetValues("Set-Cookie"));
        }

        [Fact]
        public void ADevelopersStaticFileReplacesTheSharedOne()
        {
            var user = _site.AddUser("styler");
            Directory.CreateDirectory(_site.Site.MapPath("FeydraRoot/styler/Content"));
            // With the cookie the developer's copy replaces the shared file, without it the shared
            // one is served, and only the cookied request is counted as serviced.
            File.WriteAllText(_site.Site.MapPath("FeydraRoot/styler/Content/site.css"), "/* styler's copy */");

            Assert.Equal("/* styler's copy */", _site.Get("/Content/site.css", "FeydraUser=" + user.UserId));
            Assert.Contains("The shared stylesheet", _site.Get("/Content/site.css"));
            Assert.Equal(1, _site.FindUser("styler").TotalRequestsServiced);
        }

        [Fact]
        public void SitecoreLayoutResolverGivesTheDevelopersLayout()
        {
            var cookie = AddSitecoreDeveloper("layouts");

            // The handler prints the resolved layout first and the sublayout last; Main.aspx has a
            // developer copy and is redirected there, Other.aspx has none, and no cookie keeps the
            // shared path.
            Assert.StartsWith("Layout: /FeydraRoot/layouts/layouts/Main.aspx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Header.ascx", cookie));
            Assert.StartsWith("Layout: /layouts/Other.aspx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Other.aspx&sublayout=/layouts/Header.ascx", cookie));
            Assert.StartsWith("Layout: /layouts/Main.aspx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Header.ascx"));
        }

        [Fact]
        public void SitecoreSublayoutRenderingTypeGivesTheDevelopersSublayout()
        {
            var cookie = AddSitecoreDeveloper("sublayouts");

            // The same rule for sublayouts: Header.ascx has a developer copy, Footer.ascx has
            // none.
            Assert.EndsWith("Sublayout: /FeydraRoot/sublayouts/layouts/Header.ascx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Header.ascx", cookie));
            Assert.EndsWith("Sublayout: /layouts/Footer.ascx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Footer.ascx", cookie));
            Assert.EndsWith("Sublayout: /layouts/Header.ascx\n", _site.Get("/SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Header.ascx"));
        }

        private string AddSitecoreDeveloper(string username)
        {
            // Only Main.aspx and Header.ascx are created, empty, which is why the other paths fall
            // back to the shared files.
            var user = _site.AddUser(username);
            Directory.CreateDirectory(_site.Site.MapPath("FeydraRoot/" + username + "/layouts"));
            File.WriteAllText(_site.Site.MapPath("FeydraRoot/" + username + "/layouts/Main.aspx"), "");
            File.WriteAllText(_site.Site.MapPath("FeydraRoot/" + username + "/layouts/Header.ascx"), "");
            return "FeydraUser=" + user.UserId;
        }
    }

    /// <summary>
    /// A site of its own, so the agreement has not been accepted when this runs.
    /// </summary>
    public class FreshSiteTests : IClassFixture<SiteFixture>
    {
        private SiteFixture _site;

        public FreshSiteTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void EveryPageSendsYouToTheAgreementUntilItIsAccepted()
        {
            // The first requests arrive together, so the add-on starts in several application
            // instances at once.
            var first = Enumerable.Range(0, 4).Select(i => Task.Run(() => _site.Send("/Feydra/FyUser"))).ToArray();
            // Every one of the concurrent first requests, not just one, must be redirected to the
            // agreement.
            Assert.All(first, t => Assert.Equal("/Feydra/FyEula", t.Result.Headers.Location.OriginalString));
            Assert.Contains("name=\"EulaAcknowledged\"", _site.Get("/Feydra/FyEula"));

            _site.AcceptEula();

            Assert.Contains("<h2>Users</h2>", _site.Get("/Feydra/FyUser"));
            // The acceptance is read back from the settings file.
            Assert.True(new SettingsData(_site.Site, new TestLogger()).Retrieve("Settings.dat").HasAcknowledgedEULA);
        }
    }

    /// <summary>
    /// Gets its own site, started with the misconfigured web.config.
    /// </summary>
    public class MisconfiguredSiteTests : IClassFixture<MisconfiguredSiteFixture>
    {
        private SiteFixture _site;

        public MisconfiguredSiteTests(MisconfiguredSiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void TheEnvironmentCheckRefusesTheSite()
        {
            var page = _site.Send("/Feydra").Content.ReadAsStringAsync().Result;

            // The apostrophe arrives HTML-encoded as &#39;; the second message names the setting
            // to change.
            Assert.Contains("Feydra environment can&#39;t be configured", page);
            Assert.Contains("Please set runAllManagedModulesForAllRequests to true", page);
        }
    }
}
