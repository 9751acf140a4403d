// Stand-in for the Nominatim geocoding server: answers /search and /reverse in Nominatim's jsonv2
// shape, computed from the towns in places.csv.
using System.Globalization;

var app = WebApplication.Create(args);
var inv = CultureInfo.InvariantCulture;

var places = File.ReadLines(Path.Combine(app.Environment.ContentRootPath, "places.csv"))
    .Where(line => !line.StartsWith('#')).Skip(1)
    .Select(line => line.Split(','))
    .Select((f, i) => new Place(i + 1, f[0], f[1], double.Parse(f[2], inv), double.Parse(f[3], inv)))
    .ToList();

object Json(Place p) => new
{
    place_id = p.Id,
    lat = p.Lat.ToString(inv),
    lon = p.Lon.ToString(inv),
    display_name = $"{p.Name}, {p.CountryCode.ToUpperInvariant()}",
    address = new { country_code = p.CountryCode },
};

// Great-circle distance in km.
double Km(double lat1, double lon1, double lat2, double lon2)
{
    double Radians(double degrees) => degrees * Math.PI / 180;
    var a = Math.Pow(Math.Sin(Radians(lat2 - lat1) / 2), 2) +
            Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Pow(Math.Sin(Radians(lon2 - lon1) / 2), 2);
    return 2 * 6371 * Math.Asin(Math.Sqrt(a));
}

app.MapGet("/search", (string q, int? limit) =>
    places.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(limit ?? 10).Select(Json));

// Nominatim answers this error, not a 404, where no place lies near the point (open sea).
app.MapGet("/reverse", (double lat, double lon) =>
{
    var nearest = places.MinBy(p => Km(lat, lon, p.Lat, p.Lon));
    return Km(lat, lon, nearest.Lat, nearest.Lon) <= 100 ? Json(nearest) : new { error = "Unable to geocode" };
});

app.Run();

record Place(int Id, string Name, string CountryCode, double Lat, double Lon);
