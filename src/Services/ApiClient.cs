/*
 * Wraps the backend HTTP API for login, account, node slots, packages and app version,
 * deserializing the server's code/msg/data envelope from JSON. One shared HttpClient carries the
 * bearer token in its default headers: the token lives in memory and in SecureStorage, and
 * SetAuthHeader copies it onto the client before each authorized call. A 401 on an authorized call
 * clears the token everywhere and only then raises OnUnauthorized, so subscribers see an already
 * logged-out client. Public calls such as login, registration, password reset, packages and
 * version skip SetAuthHeader and treat 401 like any other response.
 */
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;
using VPNxMAUI01x02.Models;

namespace VPNxMAUI01x02.Services
{
    public class ApiClient
    {
        /// <summary>
        /// One client for the object's lifetime, so its default Authorization header is shared by
        /// every request this instance makes.
        /// </summary>
        private readonly HttpClient _http;
        private string? _token;
        /// <summary>
        /// Used only when the VPN_API_URL environment variable is not set.
        /// </summary>
        private const string BaseUrl = "https://api.service.example";

        public ApiClient()
        {
            _http = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("VPN_API_URL") ?? BaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        public event Action? OnUnauthorized;
        public string? Token => _token;

        /// <summary>
        /// Storage is read only while no token is in memory; a missing stored token returns null,
        /// and the next call tries storage again.
        /// </summary>
        public async Task<string?> GetTokenAsync()
        {
            if (_token != null) return _token;
            _token = await SecureStorage.GetAsync("auth_token");
            return _token;
        }

        /// <summary>
        /// The header is not set here; the next authorized call picks up the new token through
        /// SetAuthHeader.
        /// </summary>
        public async Task SaveTokenAsync(string token)
        {
            _token = token;
            await SecureStorage.SetAsync("auth_token", token);
        }

        /// <summary>
        /// Clears all three places the token lives (field, client header and secure store), so
        /// later requests carry no token until a new one is saved.
        /// </summary>
        public void ClearToken()
        {
            _token = null;
            _http.DefaultRequestHeaders.Authorization = null;
            SecureStorage.Remove("auth_token");
        }

        /// <summary>
        /// With no token the existing header is left as it is; only ClearToken removes it.
        /// Authorized calls therefore need GetTokenAsync or SaveTokenAsync to have loaded the token
        /// first.
        /// </summary>
        private void SetAuthHeader()
        {
            if (_token != null)
                _http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
        }

        /// <summary>
        /// Generic form of the 401 handling the authorized methods spell out: clear the token,
        /// notify, return null; any other status, error codes included, is read as an envelope.
        /// </summary>
        private async Task<ApiResponse<T>?> HandleResponse<T>(HttpResponseMessage resp)
        {
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<T>>();
        }

        // 鉴权
        public async Task<ApiResponse<string>?> LoginAsync(string username, string password)
        {
            var resp = await _http.PostAsync("/api/auth/login",
                JsonContent.Create(new LoginRequest { Username = username, Password = password }));
            // No status check: an error response is read as JSON too, and a body that is not JSON
            // makes ReadFromJsonAsync throw.
            return await resp.Content.ReadFromJsonAsync<ApiResponse<string>>();
        }

        public async Task<ApiResponse<string>?> RegisterAsync(string username, string password)
        {
            var resp = await _http.PostAsync("/api/auth/register",
                JsonContent.Create(new RegisterRequest { Username = username, Password = password }));
            return await resp.Content.ReadFromJsonAsync<ApiResponse<string>>();
        }

        public async Task<ApiResponse?> ForgotPasswordAsync(string email)
        {
            var resp = await _http.PostAsync("/api/auth/forgot-password",
                JsonContent.Create(new ForgotPasswordRequest { Email = email }));
            // The untyped envelope, so only Code and Msg come back.
            return await resp.Content.ReadFromJsonAsync<ApiResponse>();
        }

        public async Task<ApiResponse?> ResetPasswordAsync(string email, string code, string newPassword)
        {
            var resp = await _http.PostAsync("/api/auth/reset-password",
                JsonContent.Create(new ResetPasswordRequest { Email = email, Code = code, NewPassword = newPassword }));
            return await resp.Content.ReadFromJsonAsync<ApiResponse>();
        }

        // 用户
        public async Task<ApiResponse<AccountDto>?> GetProfileAsync()
        {
            SetAuthHeader();
            var resp = await _http.GetAsync("/api/user/profile");
            // Handled before reading the body, so a 401 response never reaches the JSON reader.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<AccountDto>>();
        }

        public async Task<ApiResponse<SubscriptionResponse>?> GetSubscriptionAsync()
        {
            SetAuthHeader();
            var resp = await _http.GetAsync("/api/user/subscription");
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<SubscriptionResponse>>();
        }

        // 节点
        public async Task<ApiResponse<List<VpnNodeDto>>?> GetNodesAsync(string? vpsServerId = null)
        {
            SetAuthHeader();
            // The id goes into the query string as it is, so it must already be URL-safe; null
            // requests plain "/api/nodes".
            var url = vpsServerId != null ? $"/api/nodes?vpsServerId={vpsServerId}" : "/api/nodes";
            var resp = await _http.GetAsync(url);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<List<VpnNodeDto>>>();
        }

        public async Task<ApiResponse<List<VpsNodeInfo>>?> GetAvailableNodesAsync()
        {
            SetAuthHeader();
            var resp = await _http.GetAsync("/api/nodes/available");
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<List<VpsNodeInfo>>>();
        }

        /// <summary>
        /// True only for a 2xx status; a 401 also logs the client out, other failures just return
        /// false, and network errors or the timeout throw.
        /// </summary>
        public async Task<bool> HeartbeatAsync(string slotId)
        {
            SetAuthHeader();
            var resp = await _http.PostAsync("/api/nodes/heartbeat",
                JsonContent.Create(new HeartbeatRequest { SlotId = slotId }));
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return false;
            }
            return resp.IsSuccessStatusCode;
        }

        public async Task<bool> ReleaseSlotAsync(string slotId)
        {
            SetAuthHeader();
            var resp = await _http.PostAsync("/api/nodes/release",
                JsonContent.Create(new ReleaseSlotRequest { SlotId = slotId }));
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return false;
            }
            // Same outcome rules as HeartbeatAsync: only the status code matters and the body is
            // never read.
            return resp.IsSuccessStatusCode;
        }

        // 套餐 & 支付
        public async Task<ApiResponse<List<PackageDto>>?> GetPackagesAsync()
        {
            // No SetAuthHeader call, though a header already left on the client by an earlier call
            // is still sent.
            var resp = await _http.GetAsync("/api/packages");
            return await resp.Content.ReadFromJsonAsync<ApiResponse<List<PackageDto>>>();
        }

        public async Task<ApiResponse<string>?> CreateOrderAsync(string packageId)
        {
            SetAuthHeader();
            // Sends the package id as a form field, unlike the JSON bodies of the other POSTs.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("packageId", packageId)
            });
            var resp = await _http.PostAsync("/api/pay/create", content);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearToken();
                OnUnauthorized?.Invoke();
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<ApiResponse<string>>();
        }

        // 版本更新（公开接口）
        public async Task<ApiResponse<AppVersionResponse>?> GetAppVersionAsync()
        {
            var resp = await _http.GetAsync("/api/app/version");
            return await resp.Content.ReadFromJsonAsync<ApiResponse<AppVersionResponse>>();
        }
    }
}
