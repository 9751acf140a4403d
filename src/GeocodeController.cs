/*
 * Exposes two GET endpoints that check their query parameters and pass geocoding work to
 * NominatimCacheService: a text search whose result is returned unchanged, and a reverse lookup
 * whose country code is wrapped in a JSON object.
 */
using Microsoft.AspNetCore.Mvc;
using PennyMap.Server.Services;

namespace PennyMap.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class GeocodeController : ControllerBase
{
    private readonly NominatimCacheService _nominatim;

    public GeocodeController(NominatimCacheService nominatim) => _nominatim = nominatim;

    [HttpGet("search")]
    public async Task<IActionResult> Search([FromQuery] string q, [FromQuery] string? lang, CancellationToken ct)
    {
        // A null, blank or one-character query is rejected before the service is called.
        if (string.IsNullOrWhiteSpace(q) || q.Length < 2)
            return BadRequest("q is required (min 2 chars).");

        return Ok(await _nominatim.SearchAsync(q, lang, ct));
    }

    [HttpGet("reverse")]
    public async Task<IActionResult> Reverse(
        [FromQuery] double lat,
        [FromQuery] double lng,
        [FromQuery] string? lang,
        CancellationToken ct)
    {
        // The range checks are inclusive, so exactly ±90 and ±180 are accepted.
        if (lat is < -90 or > 90 || lng is < -180 or > 180)
            return BadRequest("Invalid coordinates.");

        var cc = await _nominatim.ReverseCountryCodeAsync(lat, lng, lang, ct);
        return Ok(new { countryCode = cc });
    }
}
