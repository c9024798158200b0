/*
 * Sends JSON requests to the service's v2 API and returns the reply as a JsonObject. Failures
 * become ApiFailure exceptions with Russian messages. A timeout or a lost connection is reported
 * as status 503.
 */
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valdevel.Print;

public sealed class ApiFailure : Exception
{
    /// <summary>
    /// Status holds the HTTP code, or 503 for transport failures.
    /// </summary>
    public ApiFailure(int status, string message) : base(message) { Status = status; }
    public int Status { get; }
}

/// <summary>API v2 client: client id/secret headers when a login is given, Bearer token otherwise.</summary>
public sealed class Api : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// Used only on calls made without a login.
    /// </summary>
    public string Token = "";

    public Api(HttpMessageHandler? handler = null)
    {
        client = handler is null ? new HttpClient() : new HttpClient(handler);
        client.BaseAddress = new Uri(Environment.GetEnvironmentVariable("VALDEVEL_API_URL") ?? "https://api.example/api/v2/");
        // A timeout surfaces as TaskCanceledException, which is caught below.
        client.Timeout = TimeSpan.FromSeconds(65);
    }

    public async Task<JsonObject> Call(string path, object? body = null, string method = "GET",
        string? login = null, string? password = null)
    {
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (login is not null)
            {
                request.Headers.Add("X-Client-ID", login);
                request.Headers.Add("X-Client-Secret", password);
            }
            else
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            }
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            JsonObject? parsed = null;
            // A body that is not valid JSON leaves parsed null instead of throwing.
            try { parsed = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
            {
                var code = response.StatusCode;
                // A 401 always gets the credentials hint. Other errors use the server's "detail"
                // field, or a generic message.
                string detail = code == System.Net.HttpStatusCode.Unauthorized
                    ? "Проверьте логин и пароль клиента"
                    : parsed?["detail"]?.ToString() ?? "Сервер недоступен. Повторите позже.";
                throw new ApiFailure((int)code, detail);
            }
            // A successful reply that is not a JSON object throws a plain Exception, not
            // ApiFailure.
            return parsed ?? throw new Exception("Некорректный ответ сервера");
        }
        catch (TaskCanceledException) { throw new ApiFailure(503, "Сервер VALDEVEL не ответил. Повторим обмен автоматически."); }
        catch (HttpRequestException) { throw new ApiFailure(503, "Нет связи с сервером VALDEVEL. Проверьте подключение к интернету."); }
    }

    public void Dispose() => client.Dispose();
}
