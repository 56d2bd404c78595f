/*
 * Wraps a remote plagiarism-check service in blocking JSON calls. AntiplagiatKit appends an
 * endpoint name to url.NormUrl() and hands the request to WebKit, whose four verb helpers all go
 * through Send on one shared HttpClient. Send waits for the reply and deserializes its body into
 * T. On a failed status or an exception it logs instead of throwing, so callers get null back and
 * must check for it.
 */
using System;
using System.Net.Http;
using System.Text;

namespace EvvoRix
{
    /// <summary>
    /// JSON calls over HTTP. A failure is logged through tt.Logout and gives default(T).
    /// </summary>
    public static class WebKit
    {
        /// <summary>
        /// One instance is shared by every call, so connections are reused rather than opened per
        /// request.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        public static T JGet<T>(string url) { return Send<T>(HttpMethod.Get, url, null, false); }

        public static T JDelete<T>(string url) { return Send<T>(HttpMethod.Delete, url, null, false); }

        /// <summary>
        /// With bJson the data goes as a JSON body.
        /// </summary>
        public static T JPost<T>(string url, object data, bool bJson) { return Send<T>(HttpMethod.Post, url, data, bJson); }

        public static T JPut<T>(string url, object data, bool bJson) { return Send<T>(HttpMethod.Put, url, data, bJson); }

        static T Send<T>(HttpMethod method, string url, object data, bool bJson)
        {
            try
            {
                var request = new HttpRequestMessage(method, url);
                // When bJson is false no content is attached and data is not sent; JGet and
                // JDelete always pass false.
                if (bJson)
                    request.Content = new StringContent(tt.JsonSerialize(data), Encoding.UTF8, "application/json");
                // Result blocks the calling thread until the response arrives, and the using block
                // disposes the response after its body is read.
                using (var response = client.SendAsync(request).Result)
                {
                    // The body is read before the status check so that a failed reply's text can
                    // go into the log.
                    string body = response.Content.ReadAsStringAsync().Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        tt.Logout((int)response.StatusCode + " " + response.ReasonPhrase, "WebKit." + method, body, url);
                        return default(T);
                    }
                    return tt.JsonDeSerialize<T>(body);
                }
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException thrown by Result, so the logged
                // message is the inner cause.
                tt.Logout(ex.GetBaseException().Message, "WebKit." + method, "", url);
                return default(T);
            }
        }
    }

    public static class AntiplagiatKit
    {
        public static apResult UploadFile(string url, apFileData fileData)
        {
            return WebKit.JPost<apResult>(url.NormUrl() + "UploadFile", fileData, true);
        }

        public static apResult GetCheckStatus(string url, string fileId)
        {
            // Same endpoint as RefreshCheckData, but POST here and PUT there, each with the id
            // sent as the JSON body.
            return WebKit.JPost<apResult>(url.NormUrl() + "CheckDocument", fileId, true);
        }
        
        public static apResult RefreshCheckData(string url, string fileId)
        {
            return WebKit.JPut<apResult>(url.NormUrl() + "CheckDocument", fileId, true);
        }

        public static apResult AddToIndex(string url, string fileId)
        {
            // The id becomes the last path segment, as in Indexing/42; RemoveFromIndex uses the
            // same path with DELETE.
            return WebKit.JGet<apResult>(url.NormUrl() + "Indexing/" + fileId);
        }

        public static apResult AddToIndex(string url, apAddToIndexParams apparams)
        {
            return WebKit.JPost<apResult>(url.NormUrl() + "Indexing", apparams, true);
        }

        public static apResult RemoveFromIndex(string url, string fileId)
        {
            return WebKit.JDelete<apResult>(url.NormUrl() + "Indexing/" + fileId);
        }

        public static apResult GetProvider(string url)
        {
            return WebKit.JGet<apResult>(url);
        }
    }
}
