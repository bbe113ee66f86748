/*
 * Stores the current user's id as GUID text in a cookie whose name comes from the settings
 * repository. GetCurrentUserId reads it from the request, and SetCurrentUser writes it on the
 * response. Settings are fetched on every call, so a changed cookie name applies at once, and
 * cookies under the old name are no longer read.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using Cyrebex.Feydra.Contracts.Configuration;
using Cyrebex.Feydra.Contracts.Request;

namespace Cyrebex.Feydra.Engine.Request
{
    [ComVisible(false)]
    public class RequestManager : IRequestManager
    {
        private ISettingRepository _settingRepo;

        public RequestManager(ISettingRepository settingRepo)
        {
            _settingRepo = settingRepo;
        }

        public Guid? GetCurrentUserId(HttpRequestBase request)
        {
            var settings = _settingRepo.GetSettings();

            // A missing cookie, a null value or text that is not a GUID all yield null rather than
            // an exception.
            if (request.Cookies[settings.CookieName] == null)
                return null;

            var cookieValue = request.Cookies[settings.CookieName].Value;
            if (cookieValue == null)
                return null;

            Guid userid;
            // TryParse also accepts forms such as braced or unhyphenated GUID text.
            if (!Guid.TryParse(cookieValue, out userid))
                return null;

            return userid;
        }
        public void SetCurrentUser(HttpResponseBase response, Guid? userId)
        {
            var settings = _settingRepo.GetSettings();
            // Reuses a cookie already on the response so a second call in the same response
            // updates it instead of adding another.
            var cookie = response.Cookies[settings.CookieName];
            if (cookie == null)
            {
                // No Expires is set on a new cookie, so it lasts only for the browser session.
                cookie = new HttpCookie(settings.CookieName);
                response.Cookies.Add(cookie);
            }

            if (userId != null)
            {
                cookie.Value = userId.ToString();
            }
            else
            {
                // Clearing writes an empty value rather than expiring the cookie. GetCurrentUserId
                // then returns null because the empty text fails to parse.
                cookie.Value = "";
            }
        }
    }
}
