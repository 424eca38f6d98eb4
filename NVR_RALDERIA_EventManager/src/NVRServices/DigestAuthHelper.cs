/*
 * Sends an HTTP request with digest authentication and returns the raw response bytes.
 * DigestRequest first sends the request without credentials. Only if the device answers 401 does
 * it read the WWW-Authenticate challenge with ExtractDigestParts, add uri, method, username and
 * password to that dictionary, and build the Authorization header for a second request with
 * BuildDigestAuthorization and GetMD5. Failures of either request are rethrown as Exception
 * carrying the status and any error body. Apart from this flow, static methods encode and decode
 * passwords reversibly, and two instance methods wrap Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace NVR_RALDERIA_EventManager.NVRServices
{

    /// <summary>
    /// HTTP Digest Authentication 辅助类
    /// 用于处理 NVR 设备的 Digest 认证
    /// </summary>
    public class DigestAuthHelper
    {
        /// <summary>
        /// 发送 Digest 认证请求
        /// </summary>
        /// <param name="method">HTTP 方法 (GET, POST, PUT, DELETE)</param>
        /// <param name="url">URL</param>
        /// <param name="postBody">POST 请求体（可为空）</param>
        /// <param name="passwd">密码</param>
        /// <param name="username">用户名（默认 admin）</param>
        /// <param name="timeout">超时时间（毫秒）</param>
        /// <returns>响应字节数组</returns>
        public byte[] DigestRequest(string method, string url, byte[] postBody, string passwd, string username = "admin", int timeout = 30000)
        {
            // 第一次请求（不带认证头）
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // The JSON content type is set whatever the method, including GET.
            request.ContentType = "application/json";
            request.Timeout = timeout;

            // 如果有请求体，写入
            if (postBody != null && postBody.Length > 0)
            {
                // The body has to be written before GetResponse, because the request is sent when
                // the response is requested.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(postBody, 0, postBody.Length);
                }
            }

            // Holds either the success response or the error response taken from the WebException,
            // so both paths share the checks below.
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // For an HTTP error status such as 401, the WebException carries the server's
                // response; that response has the challenge headers.
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    // A null Response means no HTTP answer arrived, for example on a timeout or a
                    // refused connection, so e.Status is the only detail available.
                    throw new Exception($"Network error: {e.Status}");
                }

                // Any error status other than 401 ends the call here; only a 401 goes on to the
                // digest step.
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    // 尝试读取错误响应体
                    try
                    {
                        using (var memoryStream = new System.IO.MemoryStream())
                        {
                            response.GetResponseStream().CopyTo(memoryStream);
                            string errorBody = Encoding.UTF8.GetString(memoryStream.ToArray());
                            response.Close();
                            // A non-empty error body is thrown as "HTTP code: body". The filter on
                            // the catch below lets that exception through unchanged, because its
                            // message starts with "HTTP".
                            if (!string.IsNullOrEmpty(errorBody))
                            {
                                throw new Exception($"HTTP {(int)response.StatusCode}: {errorBody}");
                            }
                        }
                    }
                    catch (Exception ex) when (!ex.Message.StartsWith("HTTP"))
                    {
                        // Reached only when reading the error body itself fails, so only the
                        // status code is reported.
                        response.Close();
                        throw new Exception($"HTTP error: {(int)response.StatusCode}");
                    }
                    // Reached when the error body was empty, for example "HTTP error: 404".
                    throw new Exception($"HTTP error: {(int)response.StatusCode}");
                }
            }

            // 如果第一次请求成功（不需要认证）
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                // The first request succeeded without a challenge, so its body is returned and no
                // second request is made.
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    response.GetResponseStream().CopyTo(memoryStream);
                    response.Close();
                    return memoryStream.ToArray();
                }
            }

            // 第二次请求（带 Digest 认证头）
            var digestInfo = ExtractDigestParts(response);
            // The challenge headers were already copied into digestInfo, so the first response can
            // be released before the second request.
            response.Close();

            // This fails when the header is missing, is not a Digest challenge (for example
            // Basic), or has no quoted nonce or realm.
            if (digestInfo == null || !digestInfo.ContainsKey("nonce") || !digestInfo.ContainsKey("realm"))
            {
                throw new Exception("Cannot extract nonce or realm from WWW-Authenticate header");
            }

            // 构建认证头
            var uri = new Uri(url);
            digestInfo["uri"] = uri.PathAndQuery;
            // The method is uppercased for the hash, while the request line uses method as it was
            // passed.
            digestInfo["method"] = method.ToUpperInvariant();
            digestInfo["username"] = username;
            digestInfo["password"] = passwd;

            // 重新创建请求
            HttpWebRequest authRequest = (HttpWebRequest)WebRequest.Create(url);
            authRequest.Method = method;
            authRequest.ContentType = "application/json";
            authRequest.Timeout = timeout;
            // The request object is new because an HttpWebRequest can be sent only once; for the
            // same reason the body is written again below.
            authRequest.Headers["Authorization"] = BuildDigestAuthorization(digestInfo);

            // 写入请求体
            if (postBody != null && postBody.Length > 0)
            {
                using (var stream = authRequest.GetRequestStream())
                {
                    stream.Write(postBody, 0, postBody.Length);
                }
            }

            try
            {
                // The authenticated response body is returned as raw bytes, with no decoding.
                using (var authResponse = (HttpWebResponse)authRequest.GetResponse())
                {
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        authResponse.GetResponseStream().CopyTo(memoryStream);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (WebException e)
            {
                // A response here means the device rejected the credentials or the request, and
                // its body is included in the message; otherwise only the network status is known.
                var authErrorResponse = e.Response as HttpWebResponse;
                if (authErrorResponse != null)
                {
                    using (authErrorResponse)
                    using (var memoryStream = new System.IO.MemoryStream())
                    {
                        authErrorResponse.GetResponseStream().CopyTo(memoryStream);
                        string errorBody = Encoding.UTF8.GetString(memoryStream.ToArray());
                        throw new Exception($"Auth failed (HTTP {(int)authErrorResponse.StatusCode}): {errorBody}");
                    }
                }
                throw new Exception($"Auth failed: {e.Status}");
            }
        }

        /// <summary>
        /// 解密密码
        /// </summary>
        public static string PasswordDecryption(string pwd)
        {
            if (string.IsNullOrEmpty(pwd))
                return pwd;

            // Input is read as ASCII, two characters per plain byte, as PasswordEncryption
            // produces it.
            byte[] szPasswd = Encoding.ASCII.GetBytes(pwd);
            int nPasswd = szPasswd.Length;
            var result = new System.Collections.Generic.List<byte>();

            // The key starts at 90 (0x5A) and is complemented after each byte, so it alternates
            // between 0x5A and 0xA5.
            byte key = 90;
            int i = 0;

            while (i < nPasswd)
            {
                // This reverses the encoding nibble by nibble: (c - 0x21) / 5 restores each half.
                // For example, "&X" gives (0x26-0x21)/5 = 1 and (0x58-0x21)/5 = 11, so combined is
                // 0x1B, and 0x1B ^ 0x5A = 0x41, which is 'A'.
                byte encodedByte = (byte)(((szPasswd[i] - 0x21) / 5) << 4);
                byte nextByte = (byte)((szPasswd[i + 1] - 0x21) / 5);
                byte combined = (byte)(encodedByte | nextByte);
                i += 2;

                byte decoded = (byte)(combined ^ key);

                // A byte outside printable ASCII means the text was not in this encoding, so the
                // input is returned unchanged and treated as a plain password.
                if (decoded < 0x20 || decoded > 0x7E)
                {
                    return pwd; // 解密失败，返回原始密文
                }

                result.Add(decoded);
                key = (byte)~key;
            }

            return Encoding.ASCII.GetString(result.ToArray());
        }

        /// <summary>
        /// 加密密码（用于 initInfo 接口）
        /// </summary>
        public static string PasswordEncryption(string pwd)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(pwd))
                return pwd;

            byte[] szPasswd = Encoding.ASCII.GetBytes(pwd);
            var result = new System.Collections.Generic.List<byte>();

            byte key = 90;

            foreach (byte b in szPasswd)
            {
                // Each byte is XORed with the alternating key before it is split into two nibbles.
                byte encoded = (byte)(b ^ key);
                key = (byte)~key;

                // Each nibble n (0–15) becomes the character n*5 + 0x21, in the range '!' to 'l',
                // so the output is twice as long as the input. 'A' as the first byte gives 0x41 ^
                // 0x5A = 0x1B, which encodes as "&X".
                result.Add((byte)(((encoded >> 4) & 0x0F) * 5 + 0x21));
                result.Add((byte)((encoded & 0x0F) * 5 + 0x21));
            }

            return Encoding.ASCII.GetString(result.ToArray());
        }

        /// <summary>
        /// 反序列化 JSON 响应
        /// </summary>
        public T Deserialize<T>(string json)
        {
            // These JSON helpers use no instance state; they just forward to JsonConvert with
            // default settings.
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 序列化对象为 JSON
        /// </summary>
        public string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        #region 私有方法

        /// <summary>
        /// 从 WWW-Authenticate 头中提取 Digest 参数
        /// </summary>
        private static Dictionary<string, string> ExtractDigestParts(HttpWebResponse response)
        {
            var result = new Dictionary<string, string>();

            // Without the header the dictionary stays empty, so DigestRequest throws the
            // nonce/realm error.
            if (response.Headers.AllKeys.Contains("WWW-Authenticate"))
            {
                string wwwAuth = response.Headers["WWW-Authenticate"];
                if (string.IsNullOrEmpty(wwwAuth) || !wwwAuth.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
                    return result;

                // 提取 Digest 参数
                string digestPart = wwwAuth.Substring(7).Trim();
                var parts = digestPart.Split(new[] { ',' });

                foreach (string part in parts)
                {
                    string trimmed = part.Trim();
                    // Each comma-separated part is matched by substring and the first matching
                    // branch wins. A quoted value that contains a comma is split at that comma and
                    // loses its tail.
                    if (trimmed.Contains("nonce="))
                    {
                        result["nonce"] = ExtractQuotedValue(trimmed);
                    }
                    else if (trimmed.Contains("realm="))
                    {
                        result["realm"] = ExtractQuotedValue(trimmed);
                    }
                    else if (trimmed.Contains("opaque="))
                    {
                        result["opaque"] = ExtractQuotedValue(trimmed);
                    }
                    else if (trimmed.StartsWith("qop="))
                    {
                        // 仅支持 qop=auth
                        result["qop"] = "auth";
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 提取引号内的值
        /// </summary>
        private static string ExtractQuotedValue(string input)
        {
            // Takes the text between the first and last double quote, so realm="NVR" gives NVR; an
            // unquoted value gives an empty string.
            int startIndex = input.IndexOf('"');
            int lastIndex = input.LastIndexOf('"');
            if (startIndex >= 0 && lastIndex > startIndex)
            {
                return input.Substring(startIndex + 1, lastIndex - startIndex - 1);
            }
            return string.Empty;
        }

        /// <summary>
        /// 计算 MD5 哈希
        /// </summary>
        private static string GetMD5(string input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);
                var sb = new StringBuilder();
                foreach (byte b in hashBytes)
                {
                    // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 becomes 32
                    // characters, the form that digest hashes use.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// 构建 Digest Authorization 头
        /// </summary>
        private static string BuildDigestAuthorization(Dictionary<string, string> d)
        {
            string qop = "auth";
            // HA1 = MD5(username:realm:password) and HA2 = MD5(METHOD:uri), with no spaces around
            // the colons.
            string HA1 = GetMD5(d["username"] + ":" + d["realm"] + ":" + d["password"]);
            string HA2 = GetMD5(d["method"] + ":" + d["uri"]);
            string nonce = d["nonce"];
            // 设备提供 qop 时，响应为 MD5(HA1:nonce:nc:cnonce:qop:HA2)，并携带 qop、nc、cnonce
            string nc = "00000001";
            // Each call makes one authenticated request for a freshly challenged nonce, so the
            // count stays 00000001. The cnonce is a new 32-hex-digit GUID each time.
            string cnonce = Guid.NewGuid().ToString("N");

            // With qop the response is MD5(HA1:nonce:nc:cnonce:auth:HA2); without it, the older
            // MD5(HA1:nonce:HA2).
            string response = d.ContainsKey("qop")
                ? GetMD5(HA1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + HA2)
                : GetMD5(HA1 + ":" + nonce + ":" + HA2);

            // qop, nc and cnonce are sent only when the challenge offered qop, and opaque is
            // echoed back only when it was offered. The device recomputes the response from these
            // same fields.
            return "Digest username=\"" + d["username"] + "\", " +
                   "realm=\"" + d["realm"] + "\", " +
                   "nonce=\"" + nonce + "\", " +
                   "uri=\"" + d["uri"] + "\", " +
                   (d.ContainsKey("qop") ? "qop=" + qop + ", nc=" + nc + ", cnonce=\"" + cnonce + "\", " : "") +
                   (d.ContainsKey("opaque") ? "opaque=\"" + d["opaque"] + "\", " : "") +
                   "response=\"" + response + "\"";
        }

        #endregion
    }
}
