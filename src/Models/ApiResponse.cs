/*
 * The JSON envelope the API returns: code and msg on every response, plus typed data for calls
 * that carry a payload.
 */
using System.Text.Json.Serialization;

namespace VPNxMAUI01x02.Models
{
    public class ApiResponse
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }
        [JsonPropertyName("msg")]
        public string Msg { get; set; } = "";
    }

    public class ApiResponse<T> : ApiResponse
    {
        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }
}
