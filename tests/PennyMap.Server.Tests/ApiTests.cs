/*
 * Integration tests drive the whole server over HTTP against a fresh PostgreSQL database. The
 * class fixture shares one app and database across all tests here, so each test places its pins at
 * its own coordinates. Tests that change settings after startup, or need a tight rate limit, start
 * a separate app through WithWebHostBuilder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PennyMap.Server.Models;
using Xunit;

namespace PennyMap.Server.Tests;

/// <summary>The real Program on a fresh PostgreSQL database, asking the Nominatim stand-in.</summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Every factory, derived ones included, gets a new GUID database name that Program then
    /// creates; the permit limit of 100 keeps the shared app's many writes from being refused.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
        .UseSetting("ConnectionStrings:PennyMap",
            $"Host=localhost;Database=pennymap_test_{Guid.NewGuid():N};Username=postgres;Password=postgres")
        .UseSetting("RateLimiting:Writes:PermitLimit", "100")
        .UseSetting("Support:PayPalUrl", "https://paypal.example/penny")
        .UseSetting("Support:Crypto:BTC", "bc1qpenny");
}

/// <summary>
/// xUnit builds a new ApiTests, with a new client, for each test, but the fixture and its server
/// persist.
/// </summary>
public class ApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    private readonly HttpClient _http;

    public ApiTests(ApiFactory factory) => (_factory, _http) = (factory, factory.CreateClient());

    /// <summary>
    /// Pads the name with spaces and sends a lower-case country and a mixed-case category, so
    /// callers can check normalisation; any status but 201 fails the test.
    /// </summary>
    private async Task<PinDto> CreateAsync(string name, double lat, double lng, decimal? priceUsd = null, string category = "Cafe")
    {
        var response = await _http.PostAsJsonAsync("/api/pins",
            new { name = $" {name} ", category, countryCode = "de", lat, lng, priceUsd, deviceId = "d1" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<PinDto>())!;
    }

    private async Task<HttpStatusCode> StatusAsync(string url) => (await _http.GetAsync(url)).StatusCode;

    /// <summary>A second app on its own database, whose settings a test may change once it runs.</summary>
    private (HttpClient, IConfiguration) StartSecondApp()
    {
        // The derived factory reruns ApiFactory's settings, so this app gets its own database, and
        // its configuration can be edited while it runs.
        var app = _factory.WithWebHostBuilder(_ => { });
        return (app.CreateClient(), app.Services.GetRequiredService<IConfiguration>());
    }

    [Fact]
    public async Task Health_CountsPinsAndIsDegradedWithoutDatabase()
    {
        var before = await _http.GetFromJsonAsync<JsonElement>("/api/health");
        await CreateAsync("Counted", 10, 10);
        var after = await _http.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("ok", after.GetProperty("status").GetString());
        Assert.Equal(before.GetProperty("pinCount").GetInt64() + 1, after.GetProperty("pinCount").GetInt64());

        var (http, config) = StartSecondApp();
        // Nothing listens on port 1, so this relies on the connection string being reread for each
        // request's context.
        config["ConnectionStrings:PennyMap"] = "Host=localhost;Port=1;Username=postgres";
        var down = await http.GetFromJsonAsync<JsonElement>("/api/health");
        Assert.Equal("degraded", down.GetProperty("status").GetString());
        Assert.False(down.GetProperty("database").GetBoolean());
    }

    [Fact]
    public async Task Create_NormalisesPinAndRecordsFirstPrice()
    {
        // The padded input must come back trimmed, with category lower-cased and country
        // upper-cased; a price given on creation counts as the first report and sets VerifiedAt.
        var pin = await CreateAsync("Penny Press", 20, 20, 0.51m);
        Assert.Equal(("Penny Press", "cafe", "DE", "user"), (pin.Name, pin.Category, pin.CountryCode, pin.Source));
        Assert.Equal((0.51m, 1), (pin.PriceUsd, pin.PriceReportCount));
        Assert.NotNull(pin.VerifiedAt);
    }

    /// <summary>
    /// Each row breaks one rule: a null name, latitude 91 beyond ±90, or price -1.
    /// </summary>
    [Theory]
    [InlineData(null, 1, 1)]
    [InlineData("x", 91, 1)]
    [InlineData("x", 1, -1)]
    public async Task Create_RejectsMissingNameBadLatOrNegativePrice(string? name, double lat, decimal priceUsd)
    {
        var response = await _http.PostAsJsonAsync("/api/pins",
            new { name, category = "cafe", countryCode = "DE", lat, lng = 1, priceUsd });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Create_RejectsWritesBeyondTheWindow()
    {
        // With one permit per window, the first post takes it even with an empty body, so the next
        // gets 429.
        var http = _factory.WithWebHostBuilder(b => b.UseSetting("RateLimiting:Writes:PermitLimit", "1")).CreateClient();
        await http.PostAsJsonAsync("/api/pins", new { });
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.PostAsJsonAsync("/api/pins", new { })).StatusCode);
    }

    [Fact]
    public async Task GetOne_ReturnsPinOr404()
    {
        var id = (await CreateAsync("Single", 35, 35)).Id;
        Assert.Equal("Single", (await _http.GetFromJsonAsync<PinDto>($"/api/pins/{id}"))!.Name);
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync($"/api/pins/{id + 1000}"));
    }

    [Fact]
    public async Task List_FiltersPinsInBoxPricedFirstThenNewest()
    {
        // Three pins share a point inside the 40–41 box and one lies at 42 outside it; Dear is
        // created after Cheap.
        await CreateAsync("Unpriced", 40.5, 40.5);
        await CreateAsync("Cheap", 40.5, 40.5, 1m);
        await CreateAsync("Dear", 40.5, 40.5, 3m, "Bar");
        await CreateAsync("Outside", 42, 42, 1m);

        async Task<string> Names(string query) => string.Join(",",
            (await _http.GetFromJsonAsync<PinDto[]>("/api/pins?minLng=40&minLat=40&maxLng=41&maxLat=41" + query))!
            .Select(p => p.Name));

        // Category matches "Bar" in lower case, maxPriceUsd=2 drops Dear and the unpriced pin, and
        // verifiedOnly keeps the two pins created with a price.
        Assert.Equal("Dear,Cheap,Unpriced", await Names(""));
        Assert.Equal("Dear", await Names("&category=bar"));
        Assert.Equal("Cheap", await Names("&maxPriceUsd=2"));
        Assert.Equal("Dear,Cheap", await Names("&verifiedOnly=true"));
        Assert.Equal("Dear", await Names("&limit=1"));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync("/api/pins?minLng=40&minLat=41&maxLng=41&maxLat=41"));
    }

    [Fact]
    public async Task Update_SetsPriceToMedianOfOneReportPerDevice()
    {
        var id = (await CreateAsync("Median", 50, 50, 1m)).Id;
        async Task<PinDto> Patch(object body) =>
            (await (await _http.PatchAsJsonAsync($"/api/pins/{id}", body)).Content.ReadFromJsonAsync<PinDto>())!;

        // Reports are now 1 from d1 and 3 from d2, and the median of an even count, (1 + 3) / 2,
        // gives 2.
        var even = await Patch(new { tags = "atm", notes = "by the door", priceUsd = 3m, deviceId = "d2" });
        Assert.Equal(("atm", "by the door", 2m), (even.Tags, even.Notes, even.PriceUsd));

        await Patch(new { priceUsd = 10m, deviceId = "d3" });
        // d3 reports twice yet the count is 3, so each device counts once; 1, 3 and either d3
        // price give a median of 3.
        var odd = await Patch(new { priceUsd = 5m, deviceId = "d3" });
        Assert.Equal((3m, 3), (odd.PriceUsd, odd.PriceReportCount));
    }

    [Fact]
    public async Task Heatmap_AveragesPricedPinsPerCellAcrossZero()
    {
        await CreateAsync("SW1", -0.05, -0.05, 1m);
        await CreateAsync("SW2", -0.02, -0.08, 2m);
        await CreateAsync("NE", 0.05, 0.05, 4m);
        await CreateAsync("Unpriced", -0.03, -0.03);

        var cells = await _http.GetFromJsonAsync<HeatCell[]>(
            "/api/stats/heatmap?minLng=-0.1&minLat=-0.1&maxLng=0.1&maxLat=0.1&precision=0.1");
        // At precision 0.1, -0.02 / 0.1 = -0.2 goes to cell -1 with the other SW pin rather than
        // to cell 0, giving centre -0.05 and average (1 + 2) / 2 = 1.5; the unpriced pin is left
        // out.
        Assert.Equal(new[] { new HeatCell(-0.05, -0.05, 1.5m, 2), new HeatCell(0.05, 0.05, 4m, 1) },
            cells!.OrderBy(c => c.CellLat));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync("/api/stats/heatmap?minLng=1&minLat=0&maxLng=1&maxLat=1"));
    }

    [Fact]
    public async Task Support_ReturnsConfiguredLinksAndNullForMissingKeys()
    {
        var support = await _http.GetStringAsync("/api/support");
        // ApiFactory sets only the payment URL and the BTC address, so ETH and SOL are expected as
        // null and the JSON is compared verbatim.
        Assert.Equal("""{"paypalUrl":"https://paypal.example/penny","crypto":{"btc":"bc1qpenny","eth":null,"sol":null}}""", support);
    }

    [Fact]
    public async Task GeocodeSearch_FindsPlacesAndAnswersRepeatsFromCache()
    {
        var (http, config) = StartSecondApp();
        var url = "/api/geocode/search?q=ber&lang=en";
        Assert.Contains("Berlin", await http.GetStringAsync(url));

        // Nothing listens on port 1, so the identical URL can only succeed from the memory cache,
        // whose key holds query and language.
        config["Nominatim:BaseUrl"] = "http://127.0.0.1:1/";
        Assert.Contains("Berlin", await http.GetStringAsync(url));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync("/api/geocode/search?q=b"));
    }

    [Fact]
    public async Task GeocodeReverse_GivesUpperCaseCountryOrNull()
    {
        // The country code comes back upper-cased, a point at sea gives null, and latitude 100 is
        // expected to be refused.
        Assert.Equal("""{"countryCode":"FR"}""", await _http.GetStringAsync("/api/geocode/reverse?lat=48.8&lng=2.3"));
        Assert.Equal("""{"countryCode":null}""", await _http.GetStringAsync("/api/geocode/reverse?lat=0&lng=-30"));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync("/api/geocode/reverse?lat=100&lng=2.3"));
    }
}
