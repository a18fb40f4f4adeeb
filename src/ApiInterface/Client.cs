/*
 * Posts and fetches JSON against three sync-server endpoints over a shared HttpClient. Every
 * request passes through Send, which turns any non-success status into an HttpRequestException
 * that carries the status code, so callers handle failures as exceptions.
 */
using System.Net.Http.Json;

namespace WalkingPadRemote.ApiInterface;

// The sync server's client: every call goes to baseUrl, with the X-Api-Key header that
// ApiClientService keeps on the HttpClient.
public class Client
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;

    public Client(string baseUrl, HttpClient http)
    {
        // Trimming trailing slashes lets a base ending in a slash join "/api/sync" without
        // producing a double slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http;
    }

    public async Task<ApiKeyResult> MagicLoginNoEmailSentAsync(EmailPost body)
    {
        var response = await Send(_http.PostAsJsonAsync(_baseUrl + "/api/magicloginnoemailsent", body));
        return (await response.Content.ReadFromJsonAsync<ApiKeyResult>())!;
    }

    public async Task TestauthorizedgetAsync()
    {
        await Send(_http.GetAsync(_baseUrl + "/api/testauthorized"));
    }

    public async Task<SyncPostContainer> SyncAsync(SyncPostContainer body)
    {
        var response = await Send(_http.PostAsJsonAsync(_baseUrl + "/api/sync", body));
        return (await response.Content.ReadFromJsonAsync<SyncPostContainer>())!;
    }

    /// <summary>
    /// Takes the request task itself, so each endpoint awaits, checks the status and throws in one
    /// place.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(Task<HttpResponseMessage> request)
    {
        var response = await request;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        return response;
    }
}
