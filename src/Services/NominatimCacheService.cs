using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;

namespace PennyMap.Server.Services;

/// <summary>
/// Asks Nominatim and keeps each answer in the memory cache under its request, so a repeated
/// question is not sent again.
/// </summary>
public class NominatimCacheService
{
    private readonly HttpClient _http;
    private readonly IMemoryCache _cache;

    public NominatimCacheService(HttpClient http, IMemoryCache cache) => (_http, _cache) = (http, cache);

    public Task<JsonElement> SearchAsync(string q, string? lang, CancellationToken ct) =>
        GetAsync($"search?format=jsonv2&q={Uri.EscapeDataString(q)}", lang, ct);

    /// <summary>The point's country code, upper-case as pins keep it; null where Nominatim finds nothing.</summary>
    public async Task<string?> ReverseCountryCodeAsync(double lat, double lng, string? lang, CancellationToken ct)
    {
        var json = await GetAsync(
            string.Create(CultureInfo.InvariantCulture, $"reverse?format=jsonv2&lat={lat}&lon={lng}"), lang, ct);
        return json.TryGetProperty("address", out var address) && address.TryGetProperty("country_code", out var cc)
            ? cc.GetString()?.ToUpperInvariant()
            : null;
    }

    private async Task<JsonElement> GetAsync(string url, string? lang, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(lang))
            url += "&accept-language=" + Uri.EscapeDataString(lang);

        return await _cache.GetOrCreateAsync(url, _ => _http.GetFromJsonAsync<JsonElement>(url, ct));
    }
}
