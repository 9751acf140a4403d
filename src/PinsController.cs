/*
 * Serves pin data over HTTP: a viewport query filtered by bounding box, category and price, a
 * single-pin lookup, and create and partial-update endpoints throttled by the "writes" rate
 * limiter. A pin's price is never set directly. Each submitted price is stored as a report keyed
 * by pin and device, and the pin's price becomes the median of all its reports, with the report
 * count and verification time updated alongside.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using PennyMap.Server.Data;
using PennyMap.Server.Models;

namespace PennyMap.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PinsController : ControllerBase
{
    private readonly PennyMapDbContext _db;

    public PinsController(PennyMapDbContext db) => _db = db;

    /// <summary>Pins inside a bounding box (viewport query).</summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<PinDto>>> Get(
        [FromQuery] double minLng,
        [FromQuery] double minLat,
        [FromQuery] double maxLng,
        [FromQuery] double maxLat,
        [FromQuery] string? category = null,
        [FromQuery] decimal? maxPriceUsd = null,
        [FromQuery] bool verifiedOnly = false,
        [FromQuery] int limit = 1000,
        CancellationToken ct = default)
    {
        if (minLat >= maxLat || minLng >= maxLng)
            return BadRequest("Invalid bounding box.");

        // A limit of zero or less becomes 1, and anything above 4000 becomes 4000.
        limit = Math.Clamp(limit, 1, 4000);

        IQueryable<Pin> q = _db.Pins.AsNoTracking()
            .Where(p => p.Lat >= minLat && p.Lat <= maxLat && p.Lng >= minLng && p.Lng <= maxLng);

        if (!string.IsNullOrWhiteSpace(category))
            q = q.Where(p => p.Category == category);

        // Here verifiedOnly only means "has a price". A price ceiling also drops unpriced pins
        // explicitly.
        if (verifiedOnly || maxPriceUsd.HasValue)
            q = q.Where(p => p.PriceUsd != null);

        if (maxPriceUsd.HasValue)
            q = q.Where(p => p.PriceUsd <= maxPriceUsd.Value);

        // Priced pins sort ahead of unpriced ones, newest first within each group, so the limit
        // cuts older and unpriced pins first.
        var pins = await q.OrderByDescending(p => p.PriceUsd != null).ThenByDescending(p => p.CreatedAt)
            .Take(limit)
            .ToListAsync(ct);

        return Ok(pins.Select(ToDto));
    }

    [HttpGet("{id:long}")]
    public async Task<ActionResult<PinDto>> GetOne(long id, CancellationToken ct)
    {
        var p = await _db.Pins.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p == null) return NotFound();
        return ToDto(p);
    }

    [HttpPost]
    [EnableRateLimiting("writes")]
    public async Task<ActionResult<PinDto>> Create([FromBody] CreatePinRequest req, CancellationToken ct)
    {
        if (!ModelState.IsValid) return BadRequest(ModelState);

        var pin = new Pin
        {
            Name = req.Name.Trim(),
            Category = req.Category.Trim().ToLowerInvariant(),
            CountryCode = req.CountryCode.Trim().ToUpperInvariant(),
            Tags = req.Tags,
            Notes = req.Notes,
            DeviceId = req.DeviceId,
            Source = "user",
            Lat = req.Lat,
            Lng = req.Lng,
            CreatedAt = DateTime.UtcNow,
        };

        _db.Pins.Add(pin);
        // Saved before the price is recorded because the report needs the pin's generated Id.
        await _db.SaveChangesAsync(ct);

        // RecordPriceAsync updates this same pin instance, so the returned DTO already carries the
        // median price.
        if (req.PriceUsd.HasValue)
            await RecordPriceAsync(pin, req.PriceUsd.Value, req.DeviceId, ct);

        return CreatedAtAction(nameof(GetOne), new { id = pin.Id }, ToDto(pin));
    }

    [HttpPatch("{id:long}")]
    [EnableRateLimiting("writes")]
    public async Task<ActionResult<PinDto>> Update(long id, [FromBody] UpdatePinRequest req, CancellationToken ct)
    {
        if (!ModelState.IsValid) return BadRequest(ModelState);

        var pin = await _db.Pins.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (pin == null) return NotFound();

        if (req.Tags != null)
            pin.Tags = req.Tags;
        if (req.Notes != null)
            pin.Notes = req.Notes;
        if (!string.IsNullOrWhiteSpace(req.DeviceId))
            pin.DeviceId = req.DeviceId;

        // Skips the write when no editable field was supplied. A price-only patch is saved inside
        // RecordPriceAsync.
        if (req.Tags != null || req.Notes != null || !string.IsNullOrWhiteSpace(req.DeviceId))
            await _db.SaveChangesAsync(ct);

        if (req.PriceUsd.HasValue)
            await RecordPriceAsync(pin, req.PriceUsd.Value, req.DeviceId, ct);

        return ToDto(pin);
    }

    private static PinDto ToDto(Pin p) =>
        new(p.Id, p.Name, p.Category, p.CountryCode, p.PriceUsd, p.PriceUsd.HasValue, p.PriceReportCount, p.Tags, p.Notes,
            p.Lat, p.Lng, p.Source, p.CreatedAt, p.VerifiedAt);

    /// <summary>
    /// Keeps one report per device for a pin by overwriting that device's earlier report. A report
    /// without a device id is always added as a new one. It then recomputes the pin's median price,
    /// report count and verification time from every report.
    /// </summary>
    private async Task RecordPriceAsync(Pin pin, decimal price, string? deviceId, CancellationToken ct)
    {
        PriceReport? existing = null;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            existing = await _db.PriceReports.FirstOrDefaultAsync(r => r.PinId == pin.Id && r.DeviceId == deviceId, ct);
        }

        if (existing == null)
        {
            _db.PriceReports.Add(new PriceReport
            {
                PinId = pin.Id,
                PriceUsd = price,
                DeviceId = deviceId,
            });
        }
        else
        {
            existing.PriceUsd = price;
            existing.CreatedAt = DateTime.UtcNow;
        }

        // Must be saved first so the following query reads the new or changed report.
        await _db.SaveChangesAsync(ct);

        var allPrices = await _db.PriceReports
            .Where(r => r.PinId == pin.Id)
            .Select(r => r.PriceUsd)
            .ToListAsync(ct);

        // Median needs ascending order. For example, reports 1, 3, 10 give 3, and reports 1, 3,
        // 10, 20 give (3 + 10) / 2 = 6.5.
        allPrices.Sort();
        pin.PriceUsd = Median(allPrices);
        pin.PriceReportCount = allPrices.Count;
        pin.VerifiedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Expects at least one value. RecordPriceAsync always passes at least the report it has just
    /// saved.
    /// </summary>
    private static decimal Median(IReadOnlyList<decimal> sorted)
    {
        int n = sorted.Count;
        int mid = n / 2;
        return n % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2m;
    }
}
