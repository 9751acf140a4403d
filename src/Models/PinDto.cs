/*
 * Pin shape the API returns, with the device ID left out and a HasPrice flag added.
 */
namespace PennyMap.Server.Models;

public record PinDto(
    long Id, string Name, string Category, string CountryCode, decimal? PriceUsd, bool HasPrice,
    int PriceReportCount, string? Tags, string? Notes, double Lat, double Lng, string Source,
    DateTime CreatedAt, DateTime? VerifiedAt);
