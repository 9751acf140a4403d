/*
 * Configures and starts the server with controllers, a PostgreSQL context, a memory cache used by
 * the typed Nominatim client and a fixed-window write limit. It then creates the database and its
 * tables, if missing, before serving requests.
 */
using System.Threading.RateLimiting;
using Microsoft.EntityFrameworkCore;
using PennyMap.Server.Data;
using PennyMap.Server.Services;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

builder.Services.AddControllers();
// The options lambda runs whenever a scope builds its context options, so a connection string
// changed after startup reaches later requests.
builder.Services.AddDbContext<PennyMapDbContext>(o => o.UseNpgsql(config.GetConnectionString("PennyMap")));
builder.Services.AddMemoryCache();
builder.Services.AddHttpClient<NominatimCacheService>(c =>
{
    c.BaseAddress = new Uri(config["Nominatim:BaseUrl"]!);
    // Nominatim refuses requests without a User-Agent.
    c.DefaultRequestHeaders.UserAgent.ParseAdd(config["Nominatim:UserAgent"]);
});
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets its own window, with options read from RateLimiting:Writes when that
    // partition is first made.
    o.AddPolicy("writes", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ctx.Connection.RemoteIpAddress?.ToString() ?? "",
        _ => config.GetSection("RateLimiting:Writes").Get<FixedWindowRateLimiterOptions>()!));
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<PennyMapDbContext>().Database.EnsureCreated();

app.UseRateLimiter();
app.MapControllers();
app.Run();
