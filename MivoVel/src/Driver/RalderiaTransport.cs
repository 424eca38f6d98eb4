/*
 * Carries cable-box key commands to the device over HTTP with Digest authentication instead of a
 * socket. Start calls Login, which PUTs an empty JSON object to the login endpoint and records the
 * outcome in IsLoggedIn. SendMethod maps a command name to a button number, logs in first if
 * needed, and sends that button twice through HMICtrl. Key requests go through SafeDispatch, which
 * holds a critical section so they run one at a time and, on failure, clears the login and raises
 * ConnectionChanged(false). Login fails without an address, username and password, so
 * SetConnectionInfo, SetUsername and SetPassword come first.
 */
using Crestron.SimplSharp;                          
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;

namespace MivoVel.Driver
{
    internal sealed class RalderiaTransport : ATransportDriver
    {
        // --- Fields ---
        private IPAddress _ipAddress;
        private ushort _port;
        private string _username;
        private string _password;

        /// <summary>
        /// Set to 1 when a dispatch starts and back to 0 when one fails.
        /// </summary>
        private volatile int _connectionState;

        /// <summary>
        /// True only after a login reply containing both tokens; cleared by Stop, by a failed login
        /// and by a failed dispatch.
        /// </summary>
        public bool IsLoggedIn { get; private set; }

        /// <summary>
        /// Serializes SafeDispatch calls; Login does not take it.
        /// </summary>
        private readonly CCriticalSection _lock = new CCriticalSection();

        public RalderiaTransport()
        {
            IsEthernetTransport = true; // 告诉框架：我是 TCP/IP transport
        }

        // --- Configuration ---
        public void SetConnectionInfo(IPAddress ipAddress, ushort port)
        {
            _ipAddress = ipAddress;
            _port = port;
        }

        public void SetUsername(string username)
        {
            LogHelper.Info($"Transport/SetUsername: Setting transport username {username}");
            _username = username;
        }

        public void SetPassword(string password)
        {
            LogHelper.Info($"Transport/SetPassword: Setting transport password");
            _password = password;
        }

        // --- Login (Digest Auth) ---
        public bool Login()
        {
            try
            {
                if (_ipAddress == null || string.IsNullOrEmpty(_username) ||
                    string.IsNullOrEmpty(_password))
                {
                    LogHelper.Error("Transport/Login: Missing connection info (IP/username/password)");
                    IsLoggedIn = false;
                    return false;
                }

                // The port is not checked, so it goes into the URL as stored.
                string url = $"http://{_ipAddress}:{_port}/LAPI/V1.0/System/Security/Login";
                
                // 登录请求体必须是 "{}"，不能为空
                byte[] loginBody = Encoding.UTF8.GetBytes("{}");

                LogHelper.Info($"Transport/Login: Logging in to {url} with username {_username}");

                string response = DigestAuthHelper.DigestRequest("PUT", url, loginBody, _username, _password);

                // 简单判断：响应中是否包含 "Succeed"
                bool success = response.Contains("\"ResponseCode\"") &&
                            response.Contains("\"Succeed\"");

                // The JSON is not parsed: the two quoted tokens may appear anywhere in the text,
                // in any order.
                if (success)
                {
                    LogHelper.Info("Transport/Login: Login successful");
                    IsLoggedIn = true;
                }
                else
                {
                    LogHelper.Error($"Transport/Login: Login failed, response: {response}");
                    IsLoggedIn = false;
                }

                return IsLoggedIn;
            }
            catch (Exception ex)
            {
                // Any DigestRequest exception lands here, whether HTTP or network, and only its
                // message is logged.
                LogHelper.Error("Transport/Login: Exception - " + ex.Message);
                IsLoggedIn = false;
                return false;
            }
        }

        // --- Safe HTTP dispatcher ---
        private string SafeDispatch(string method, string url, byte[] body)
        {
            _connectionState = 1; // equivalent to enumSockConnected
            try
            {
                _lock.Enter();

                // Returns null on missing credentials or on any request error. Callers carry on
                // without a response; a request error also ends the login and reports the
                // connection lost.
                if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
                {
                    LogHelper.Error("Transport/SafeDispatch: Missing username or password");
                    return null;
                }

                LogHelper.Info($"Transport/SafeDispatch: Sending {method} request to {url}");

                return DigestAuthHelper.DigestRequest(method, url, body, _username, _password);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Transport/SafeDispatch: Error - {ex.Message}");
                _connectionState = 0; // disconnected
                IsLoggedIn = false;
                // Reports the lost connection to the framework; the next SendMethod sees
                // IsLoggedIn false and logs in again.
                ConnectionChanged?.Invoke(false);
                return null;
            }
            finally
            {
                _lock.Leave();
            }
        }

        // --- Command Sending (maps command strings to HMI buttons) ---
        public override void SendMethod(string command, object[] parameters)
        {
            LogHelper.Info($"Transport/SendMethod: command={command}");

            // 1. 映射命令 → HMI Button 值
            uint button = CommandToHmiButton(command);
            // Zero marks a command name with no button, so nothing is sent.
            if (button == 0)
            {
                LogHelper.Warn($"Transport/SendMethod: Unknown command: {command}, ignoring");
                return;
            }

             // 2. 确保已登录
            if (!IsLoggedIn)
            {
                LogHelper.Warn("Transport/SendMethod: Not logged in, attempting login first");
                // Login runs on demand: after Stop, a failed login or a failed key request.
                if (!Login())
                {
                    LogHelper.Error("Transport/SendMethod: Login failed, cannot send command");
                    return;
                }
            }

            // Status 1 and then status 2 go out 200 ms apart, blocking the calling thread
            // meanwhile. SafeDispatch returns null instead of throwing on request errors, so the
            // second call still runs after the first fails.
            try
            {
                // 3. 发送 HMI 按键
                HMICtrl(button, 1);
                Thread.Sleep(200); // 短暂延迟，确保按下被捕获
                HMICtrl(button, 2);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Transport/SendMethod: HMICtrl failed, cannot send command" + ex.Message);
            }
        }
        private void HMICtrl(uint button, uint status)
        {
            string url = $"http://{_ipAddress}:{_port}/LAPI/V1.0/System/Private/HMI/Ctrl";
            // For example, button 5 with status 1 gives {"Button":5,"Status":1}.
            string jsonBody = $"{{\"Button\":{button},\"Status\":{status}}}";
            byte[] body = Encoding.UTF8.GetBytes(jsonBody);
                
            // Null means missing credentials or a failed request, already logged by SafeDispatch.
            var response = SafeDispatch("PUT", url, body);

            if (response != null)
            {
                LogHelper.Info($"Transport/SendMethod:url=" + url + "，jsonBody=" + jsonBody + ", Response=" + response);
            }
        }

        // --- Transport Lifecycle ---
        public override void Start()
        {
            // The login result doubles as the connection state, so a failed login reports a
            // disconnect.
            bool loggedIn = Login();
            ConnectionChanged?.Invoke(loggedIn); // 通知框架连接状态
        }

        /// <summary>
        /// Only clears the login flag; the next SendMethod logs in again.
        /// </summary>
        public override void Stop()
        {
            IsLoggedIn = false;
            if (ConnectionChanged != null)
            {
                ConnectionChanged(false);
            }
        }

        // --- Command Mapping ---
        private uint CommandToHmiButton(string command)
        {
            // Matching is exact and case-sensitive, so "up" returns 0 and is ignored.
            switch (command)
            {
                case "Up": return 1;
                case "Down": return 2;
                case "Left": return 3;
                case "Right": return 4;
                case "Enter": return 5;
                case "Escape": return 6;
                default: return 0; // 0 = invalid/unknown
            }
        }
    }
}
