/*
 * Wraps the service's JSON HTTP API behind a few static calls, each routed through one private
 * helper. The helper adds an Accept header, adds an optional bearer token and serializes an
 * optional body. It reads the reply as a JSON object. A network failure or a non-success status
 * becomes an ApiError, so callers handle a single exception type.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evtarix;

public class ApiError : Exception
{
    /// <summary>
    /// Status holds the HTTP status code, or 0 when no response arrived at all.
    /// </summary>
    public ApiError(string message, int status) : base(message) { Status = status; }
    public int Status { get; }
}

public static class Api
{
    /// <summary>
    /// Read once when the class is first used, so changing EVTARIX_API afterwards has no effect on
    /// this process.
    /// </summary>
    public static readonly string Base = Environment.GetEnvironmentVariable("EVTARIX_API") ?? "https://vpn-service.example";
    /// <summary>
    /// One client is shared by all calls, and the relative paths below resolve against Base.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(Base), Timeout = TimeSpan.FromSeconds(20) };

    // Every API call: return the JSON, or throw ApiError.
    private static async Task<JsonObject> Call(HttpMethod method, string path, string? token, object? body = null)
    {
        using var req = new HttpRequestMessage(method, path);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (token != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body);

        HttpResponseMessage res;
        // Any exception from sending, including the 20-second timeout, is reported as ApiError
        // with status 0.
        try { res = await Http.SendAsync(req); }
        catch { throw new ApiError("Can't reach Evtarix. Check your internet connection.", 0); }

        var text = await res.Content.ReadAsStringAsync();
        JsonObject json;
        // An empty, non-object or unparseable body becomes an empty object, so a success returns
        // {} and an error falls back to the generic message.
        try { json = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { json = new JsonObject(); }

        if (!res.IsSuccessStatusCode)
        {
            // For example, a 401 reply with {"error":"Wrong password"} throws ApiError("Wrong
            // password", 401), while a blank or absent error gives the generic text.
            var msg = json["error"]?.GetValue<string>() ?? "";
            throw new ApiError(string.IsNullOrWhiteSpace(msg) ? "Something went wrong. Please try again." : msg, (int)res.StatusCode);
        }
        return json;
    }

    public static Task<JsonObject> Login(string email, string password) =>
        Call(HttpMethod.Post, "/api/login", null, new { email, password });
    public static Task<JsonObject> ForgotPassword(string email) =>
        Call(HttpMethod.Post, "/api/password/forgot", null, new { email });
    public static Task<JsonObject> Me(string token) => Call(HttpMethod.Get, "/api/me", token);
    public static Task<JsonObject> AddDevice(string token, string name, string publicKey) =>
        Call(HttpMethod.Post, "/api/devices", token, new { name, publicKey });
    /// <summary>
    /// The id is escaped so characters such as '/' stay inside one path segment.
    /// </summary>
    public static Task<JsonObject> RemoveDevice(string token, string id) =>
        Call(HttpMethod.Delete, "/api/devices/" + Uri.EscapeDataString(id), token);
}
