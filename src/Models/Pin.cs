/*
 * Stored pin row, read through the context's Pins set; price and verification time are nullable,
 * so a pin can exist with neither, and PriceReportCount is kept beside it.
 */
namespace PennyMap.Server.Models;

public class Pin
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public decimal? PriceUsd { get; set; }
    public int PriceReportCount { get; set; }
    public string? Tags { get; set; }
    public string? Notes { get; set; }
    public string? DeviceId { get; set; }
    public string Source { get; set; } = "";
    public double Lat { get; set; }
    public double Lng { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? VerifiedAt { get; set; }
}
