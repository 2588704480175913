/*
 * HTTP helpers shared by the bootstrapper: one reads a whole response as text, the other streams a
 * response to disk in 80 KB chunks with optional progress reports and a SHA-256 check. Both build
 * requests through Request, so they share its user agent, redirect and timeout settings, and the
 * static constructor enables TLS 1.2 before the first request.
 */
using System;
using System.IO;
using System.Net;

namespace Meltalio.Shared
{
    public static class Net
    {
        public const string UserAgent = "SolriVo/1";

        static Net()
        {
            // |= adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public static string GetString(string url)
        {
            using (WebResponse response = Request(url).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        public static void Download(string url, string dest, string expectedSha256, Action<long, long> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The body goes to a .part file that becomes dest only after the hash passes, so an
            // interrupted or rejected download leaves dest as it was.
            string temp = dest + ".part";

            using (WebResponse response = Request(url).GetResponse())
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(temp))
            {
                // ContentLength is -1 when the server sends no length; total is then 0, which
                // progress callbacks must treat as unknown.
                long total = response.ContentLength > 0 ? response.ContentLength : 0;
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    if (progress != null) progress(done, total);
                }
            }

            // A null or empty expected hash skips verification; case is ignored, so uppercase hex
            // from a manifest still matches.
            if (!string.IsNullOrEmpty(expectedSha256))
            {
                string actual = Trust.Sha256(temp);
                if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    throw new InvalidDataException("The download failed its safety check. Try again.");
                }
            }

            if (File.Exists(dest)) File.Delete(dest);
            File.Move(temp, dest);
        }

        private static HttpWebRequest Request(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = UserAgent;
            request.AllowAutoRedirect = true;
            // Timeout (60 s) bounds getting the response; ReadWriteTimeout (120 s) bounds each
            // individual stream read or write.
            request.Timeout = 60000;
            request.ReadWriteTimeout = 120000;
            return request;
        }
    }
}
