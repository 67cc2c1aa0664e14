/*
 * Sends JSON requests with Basic credentials to paths resolved against one base URI, using
 * HttpWebRequest. Get hands the open response to the caller. Post, Patch and Delete dispose their
 * response and return true only for the one status each expects.
 */
using System;
using System.IO;
using System.Net;

namespace Integration.Odata
{
    public class HttpClient : IHttpClient
    {
        private readonly Uri _baseUri;
        private readonly ICredentials _credentials;

        public HttpClient(Uri baseUri, NetworkCredential credentials)
        {
            _baseUri = baseUri;
            // The cache is keyed by the base URI with the Basic scheme, so the credentials apply
            // to requests under that URI.
            var credsCache = new CredentialCache();
            credsCache.Add(baseUri, "Basic", credentials);
            _credentials = credsCache;
        }

        public HttpWebResponse Get(string path)
        {
            var uri = new Uri(_baseUri, path);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.Accept = "application/json";
            request.PreAuthenticate = true;
            request.Credentials = _credentials;
            // 10 * 60 * 1000 = 600000 ms, ten minutes. The ServicePoint limits are shared by all
            // requests to the same host.
            request.Timeout = 10 * 60 * 1000;
            request.ServicePoint.ConnectionLeaseTimeout = 10 * 60 * 1000;
            request.ServicePoint.MaxIdleTime = 10 * 60 * 1000;

            // The caller owns the response and must dispose it.
            var response = (HttpWebResponse)request.GetResponse();
            return response;
        }

        public bool Post(string path, string body)
        {
            var uri = new Uri(_baseUri, path);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "POST";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Credentials = _credentials;

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(body);
                streamWriter.Flush();
            }

            // GetResponse throws WebException for error statuses, so false means some other
            // success code, such as 200 here or 204 for Patch.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.Created)
                    return true;
            }

            return false;
        }

        public bool Patch(string path, string body)
        {
            var uri = new Uri(_baseUri, path);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "PATCH";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Credentials = _credentials;

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(body);
                streamWriter.Flush();
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                    return true;
            }

            return false;
        }

        public bool Delete(string path)
        {
            var uri = new Uri(_baseUri, path);
            var request = (HttpWebRequest)WebRequest.Create(uri);

            request.Method = "DELETE";
            request.ContentType = "application/json";
            request.PreAuthenticate = true;
            request.Credentials = _credentials;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                    return true;
            }

            return false;
        }
    }
}
