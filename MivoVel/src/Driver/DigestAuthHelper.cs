/*
 * Sends one HTTP request with HTTP Digest authentication and returns the reply body as UTF-8 text.
 * DigestRequest first sends the request with no credentials. A reply other than 401 is returned or
 * thrown as an exception. A 401 has its WWW-Authenticate challenge parsed by ExtractDigestParts
 * into a dictionary, which also gets the method, URI path and credentials.
 * BuildDigestAuthorization turns that dictionary into an Authorization header using GetMD5 hashes,
 * and the same request and body go out a second time with it. Failures surface as plain Exceptions
 * whose message carries the network status, or the HTTP code and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace MivoVel.Driver
{
    internal static class DigestAuthHelper
    {
        /// <summary>
        /// Sends the request at most twice: once bare and, only after a 401, once with a Digest
        /// Authorization header. The body goes with both requests, and timeout (milliseconds)
        /// applies to each request separately.
        /// </summary>
        public static string DigestRequest(string method, string url, byte[] body, string username, string password, int timeout = 5000)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/json";
            request.Timeout = timeout;

            // 提前写请求体
            if (body != null && body.Length > 0)
            {
                // A null or empty body sends no content; otherwise the stream is written and
                // closed before GetResponse is called.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            HttpWebResponse initialResponse;
            try
            {
                initialResponse = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webEx)
            {
                // HttpWebRequest throws for error statuses such as 401, so the response carried on
                // the exception is used instead.
                initialResponse = webEx.Response as HttpWebResponse;
                if (initialResponse == null)
                {
                    // No HTTP response at all, for example a timeout or a refused connection, ends
                    // here with only the WebExceptionStatus.
                    throw new Exception("Network error: " + webEx.Status);
                }

                if (initialResponse.StatusCode != HttpStatusCode.Unauthorized)
                {
                    try
                    {
                        using (var ms = new MemoryStream())
                        {
                            initialResponse.GetResponseStream().CopyTo(ms);
                            string errBody = Encoding.UTF8.GetString(ms.ToArray());
                            initialResponse.Close();
                            // This message starts with "HTTP", so the filter below lets it through
                            // unchanged. Only a failure while reading the error body falls to the
                            // shorter "HTTP error" message.
                            throw new Exception($"HTTP {(int)initialResponse.StatusCode}: {errBody}");
                        }
                    }
                    catch (Exception ex) when (!ex.Message.StartsWith("HTTP"))
                    {
                        initialResponse.Close();
                        throw new Exception($"HTTP error: {(int)initialResponse.StatusCode}");
                    }
                }
                // 401 → 继续 Digest 认证
            }

            // Reached after a successful first reply or after a 401; every other status has
            // already thrown. A device that answers without asking for credentials has its body
            // returned here with no second request.
            if (initialResponse.StatusCode != HttpStatusCode.Unauthorized)
            {
                using (var ms = new MemoryStream())
                {
                    initialResponse.GetResponseStream().CopyTo(ms);
                    initialResponse.Close();
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }

            // An absent or non-Digest header gives an empty dictionary, which the check that
            // follows rejects.
            var challenge = ExtractDigestParts(initialResponse);
            initialResponse.Close();

            // A challenge missing either value fails here, rather than with a missing key later in
            // BuildDigestAuthorization.
            if (!challenge.ContainsKey("nonce") || !challenge.ContainsKey("realm"))
            {
                throw new Exception("Cannot extract nonce or realm from WWW-Authenticate header");
            }

            var uri = new Uri(url);
            challenge["uri"] = uri.PathAndQuery;
            // Upper-cased for HA2 only; the request itself keeps the method as passed.
            challenge["method"] = method.ToUpperInvariant();
            challenge["username"] = username;
            challenge["password"] = password;

            // A fresh request is built because an HttpWebRequest cannot be sent again after
            // GetResponse.
            var authReq = (HttpWebRequest)WebRequest.Create(url);
            authReq.Method = method;
            authReq.ContentType = "application/json";
            authReq.Timeout = timeout;
            authReq.Headers["Authorization"] = BuildDigestAuthorization(challenge);

            if (body != null && body.Length > 0)
            {
                using (var stream = authReq.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                using (var response = (HttpWebResponse)authReq.GetResponse())
                using (var ms = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(ms);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (WebException webEx)
            {
                var response = webEx.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    using (var ms = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(ms);
                        string errBody = Encoding.UTF8.GetString(ms.ToArray());
                        // A failure after authentication, such as a second 401 for wrong
                        // credentials, becomes an exception with the status code and body.
                        throw new Exception($"Auth failed (HTTP {(int)response.StatusCode}): {errBody}");
                    }
                }
                throw new Exception("Auth failed: " + webEx.Status);
            }
        }

        private static Dictionary<string, string> ExtractDigestParts(HttpWebResponse response)
        {
            var dict = new Dictionary<string, string>();
            string header = response.Headers["WWW-Authenticate"];
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                return dict;

            // Skips the six characters of "Digest". Nonce, realm and opaque are kept; an offered qop
            // is answered with qop=auth, the only one supported.
            string paramsPart = header.Substring(6).Trim();
            // Items are split at every comma and matched by substring. Each item lands in the
            // first matching branch in the order nonce, realm, opaque, qop. For example,
            // realm="dev", nonce="abc" yields realm dev and nonce abc.
            var items = paramsPart.Split(new[] { ',' });

            foreach (var item in items)
            {
                string trimmed = item.Trim();
                if (trimmed.Contains("nonce="))
                {
                    dict["nonce"] = ExtractQuotedValue(trimmed);
                }
                else if (trimmed.Contains("realm="))
                {
                    dict["realm"] = ExtractQuotedValue(trimmed);
                }
                else if (trimmed.Contains("opaque="))
                {
                    dict["opaque"] = ExtractQuotedValue(trimmed);
                }
                else if (trimmed.StartsWith("qop="))
                {
                    dict["qop"] = "auth";
                }
            }

            return dict;
        }

        private static string ExtractQuotedValue(string input)
        {
            // Takes the text between the first and last double quote. For example, realm="abc" has
            // quotes at 6 and 10, giving Substring(7, 3) = abc. An unquoted value gives an empty
            // string.
            int firstQuote = input.IndexOf('"');
            int lastQuote = input.LastIndexOf('"');
            if (firstQuote >= 0 && lastQuote > firstQuote)
            {
                return input.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
            }
            return string.Empty;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each of the 16 hash bytes as two lowercase hex digits,
        /// giving the 32-character form that Digest authentication compares.
        /// </summary>
        private static string GetMD5(string input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);
                byte[] hash = md5.ComputeHash(bytes);
                var sb = new StringBuilder();
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string BuildDigestAuthorization(Dictionary<string, string> d)
        {
            // The response is MD5(HA1:nonce:HA2), or MD5(HA1:nonce:nc:cnonce:qop:HA2) with qop,
            // nc and cnonce sent when the challenge offered qop. An offered opaque is sent back.
            string HA1 = GetMD5(d["username"] + ":" + d["realm"] + ":" + d["password"]);
            string HA2 = GetMD5(d["method"] + ":" + d["uri"]); // no extra space!
            string nonce = d["nonce"];
            // nc stays 00000001 for every header, while cnonce is a new Guid written as 32 hex
            // digits without hyphens.
            string nc = "00000001";
            string cnonce = Guid.NewGuid().ToString("N");
            string response = d.ContainsKey("qop")
                ? GetMD5(HA1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + HA2)
                : GetMD5(HA1 + ":" + nonce + ":" + HA2);

            // d must hold username, realm, nonce, uri, method and password, all of which
            // DigestRequest fills in. Parameters are comma-separated, and response comes last.
            return $"Digest " +
                   $"username=\"{d["username"]}\", " +
                   $"realm=\"{d["realm"]}\", " +
                   $"nonce=\"{nonce}\", " +
                   $"uri=\"{d["uri"]}\", " +
                   (d.ContainsKey("qop") ? $"qop=auth, nc={nc}, cnonce=\"{cnonce}\", " : "") +
                   (d.ContainsKey("opaque") ? $"opaque=\"{d["opaque"]}\", " : "") +
                   $"response=\"{response}\"";
        }
    }
}
