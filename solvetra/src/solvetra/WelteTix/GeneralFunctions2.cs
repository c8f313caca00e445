/*
 * HTTP helpers: a multipart POST with caller headers, a request carrying the WebView2 cookies of
 * its URL, a GET wrapper around it, and a single-file upload. readRequest and HttpUploadFile turn
 * every failure into null or false, while sendFormData lets exceptions through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using solvetra.classes.Models;

namespace solvetra.WelteTix
{
    public class GeneralFunctions2
    {
        public async Task<ResponseData> sendFormData(string url, HttpClientHandler handler, List<KeyValuePair<string, string>> headers, MultipartFormDataContent formData)
        {
            // Disposing the client also disposes the given handler, so that handler cannot be
            // reused after this call.
            using (var client = new HttpClient(handler))
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = formData
                };
                foreach (var header in headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                var response = await client.SendAsync(request);
                // A non-success status is returned in the result, not thrown.
                return new ResponseData()
                {
                    isSuccess = response.IsSuccessStatusCode,
                    requestUri = response.RequestMessage.RequestUri.AbsoluteUri,
                    stringContent = await response.Content.ReadAsStringAsync(),
                    status = (int)response.StatusCode
                };
            }
        }

        public async Task<string> readRequest(string url, string accept, string method, string data, WebView2 webView2, string[] headers = null)
        {
            try
            {
                var handler = new HttpClientHandler();
                // Only the cookies the browser holds for this URL are copied, each bound to that
                // URL.
                foreach (var cookie in await webView2.CoreWebView2.CookieManager.GetCookiesAsync(url))
                {
                    handler.CookieContainer.Add(new Uri(url), new Cookie(cookie.Name, cookie.Value));
                }
                using (var client = new HttpClient(handler))
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (accept != null)
                    {
                        request.Headers.TryAddWithoutValidation("Accept", accept);
                    }
                    foreach (var header in headers ?? new string[0])
                    {
                        // Headers are "Name: value" strings split at the first colon, so "X-Id:
                        // a:b" gives name X-Id and value a:b; a string without a colon throws here
                        // and the method returns null.
                        var nameAndValue = header.Split(new[] { ':' }, 2);
                        request.Headers.TryAddWithoutValidation(nameAndValue[0].Trim(), nameAndValue[1].Trim());
                    }
                    if (method == "POST")
                    {
                        // Only POST gets a body, sent as UTF-8 JSON; other methods ignore data.
                        request.Content = new StringContent(data, Encoding.UTF8, "application/json");
                    }
                    var response = await client.SendAsync(request);
                    // Non-success statuses throw here and end up as null.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task<string> webRequest(string url, WebView2 webView2, string[] headers)
        {
            return readRequest(url, null, "GET", null, webView2, headers);
        }

        public async Task<bool> HttpUploadFile(string url, string file, string paramName, string contentType)
        {
            try
            {
                using (var client = new HttpClient())
                using (var formData = new MultipartFormDataContent())
                {
                    // The whole file is read into memory and sent as one form part named paramName
                    // with its file name; an unreadable file or an unparsable contentType returns
                    // false.
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(file));
                    fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                    formData.Add(fileContent, paramName, Path.GetFileName(file));
                    var response = await client.PostAsync(url, formData);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
