/*
 * Reports service health by counting pins through the database context. Any exception from that
 * count marks the response as degraded instead of failing the request, so the endpoint answers 200
 * either way.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PennyMap.Server.Data;

namespace PennyMap.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class HealthController : ControllerBase
{
    private readonly PennyMapDbContext _db;

    public HealthController(PennyMapDbContext db) => _db = db;

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // Starts at zero so a degraded response reports zero pins when the count throws.
        long pinCount = 0;
        bool dbOk;
        try
        {
            pinCount = await _db.Pins.CountAsync(ct);
            dbOk = true;
        }
        catch
        {
            dbOk = false;
        }

        return Ok(new
        {
            status = dbOk ? "ok" : "degraded",
            database = dbOk,
            pinCount,
            version = typeof(HealthController).Assembly.GetName().Version?.ToString(),
            utc = DateTime.UtcNow,
        });
    }
}
