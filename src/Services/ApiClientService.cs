/*
 * Keeps the API key in device preferences and copies it onto the shared HttpClient as an X-Api-Key
 * header before it builds API clients.
 */
using System.Net.Http.Headers;

namespace WalkingPadRemote.Services;
public class ApiClientService
{
    private readonly HttpClient _http;

    public ApiClientService(HttpClient http)
    {
        _http = http;
    }

    public ApiInterface.Client GetClient()
    {
        // Refreshed on every call so that a key saved since the last call is sent.
        UpdateHttpClientWithKey();
        // The server address comes from the RootDomain preference, which DevService can change.
        return new ApiInterface.Client(Preferences.Get("RootDomain", "https://treadmill.example"), _http);
    }

    public void SetKey(string apiKey)
    {
        Preferences.Set("APIKey", apiKey);
        UpdateHttpClientWithKey();
    }

    public void ClearKey()
    {
        Preferences.Remove("APIKey");
        _http.DefaultRequestHeaders.Remove("X-Api-Key");
    }

    public bool IsAuthenticated()
    {
        if (GetKey() is not null)
            return true;

        return false;
    }

    public void UpdateHttpClientWithKey()
    {
        var key = GetKey();
        if (key is not null)
        {
            // Removing first keeps a single header value; Add alone would append another value.
            _http.DefaultRequestHeaders.Remove("X-Api-Key");
            _http.DefaultRequestHeaders.Add("X-Api-Key", key);
        }
    }

    public string? GetKey()
    {
        var key = Preferences.Get("APIKey", string.Empty);
        if (string.IsNullOrEmpty(key))
            return null;

        return key;
    }
}
