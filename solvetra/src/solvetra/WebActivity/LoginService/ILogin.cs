/*
 * Contract for logging in within a WebView2 control, using parsed parameters and an element to
 * await.
 */
using solvetra.ParamsParser;
using telviRio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;

namespace solvetra.WebActivity.LoginService
{
    public interface ILogin
    {
        bool Login(WebView2 webView2, IParser ParamsParser, String ElementToWaitAfterLogin);
    }
}
