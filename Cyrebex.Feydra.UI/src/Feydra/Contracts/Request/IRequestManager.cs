/*
 * Declares reading the current user id from an HTTP request and writing a nullable user id to the
 * response.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;

namespace Cyrebex.Feydra.Contracts.Request
{
    [ComVisible(false)]
    public interface IRequestManager
    {
        Guid? GetCurrentUserId(HttpRequestBase request);
        void SetCurrentUser(HttpResponseBase response, Guid? userId);
    }
}
