/*
 * Serves a price heatmap by reading priced pins inside a latitude/longitude box and bucketing them
 * into square grid cells of side precision degrees. Each cell returns its center, its average
 * price rounded to two places, and its pin count. Filtering and the row cap run in the database
 * query, while grouping runs in memory after ToListAsync.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PennyMap.Server.Data;
using PennyMap.Server.Models;

namespace PennyMap.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class StatsController : ControllerBase
{
    private readonly PennyMapDbContext _db;

    public StatsController(PennyMapDbContext db) => _db = db;

    [HttpGet("heatmap")]
    public async Task<ActionResult<IEnumerable<HeatCell>>> Heatmap(
        [FromQuery] double minLng,
        [FromQuery] double minLat,
        [FromQuery] double maxLng,
        [FromQuery] double maxLat,
        [FromQuery] double precision = 0.1,
        [FromQuery] int limit = 20000,
        CancellationToken ct = default)
    {
        // Zero-area or inverted boxes are rejected, including any box whose minLng is above its
        // maxLng.
        if (minLat >= maxLat || minLng >= maxLng)
            return BadRequest("Invalid bounding box.");

        precision = Math.Clamp(precision, 0.01, 5.0);
        // Only up to limit rows are fetched before grouping, so cell counts and averages cover
        // just those rows.
        limit = Math.Clamp(limit, 1, 50000);

        var points = await _db.Pins.AsNoTracking()
            .Where(p => p.PriceUsd != null &&
                        p.Lat >= minLat && p.Lat <= maxLat &&
                        p.Lng >= minLng && p.Lng <= maxLng)
            .Select(p => new { p.Lat, p.Lng, Price = p.PriceUsd!.Value })
            .Take(limit)
            .ToListAsync(ct);

        // Floor keeps negative coordinates in consistent cells: with precision 0.1, lat 40.73 maps
        // to row 407 and center 40.75, and lat -0.05 maps to row -1 and center -0.05.
        var cells = points
            .GroupBy(p => (
                Row: (long)Math.Floor(p.Lat / precision),
                Col: (long)Math.Floor(p.Lng / precision)
            ))
            .Select(g => new HeatCell(
                CellLat: (g.Key.Row + 0.5) * precision,
                CellLng: (g.Key.Col + 0.5) * precision,
                AvgPriceUsd: Math.Round(g.Average(x => x.Price), 2),
                Count: g.Count()
            ));

        return Ok(cells);
    }
}
