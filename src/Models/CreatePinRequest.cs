/*
 * Request body for creating a pin, checked by data annotations: latitude within ±90, longitude
 * within ±180, and any price zero or more.
 */
using System.ComponentModel.DataAnnotations;

namespace PennyMap.Server.Models;

public class CreatePinRequest
{
    /// <summary>
    /// Required also refuses empty strings, so the "" default fails validation when the field is
    /// omitted.
    /// </summary>
    [Required] public string Name { get; set; } = "";
    [Required] public string Category { get; set; } = "";
    [Required] public string CountryCode { get; set; } = "";
    public string? Tags { get; set; }
    public string? Notes { get; set; }
    public string? DeviceId { get; set; }
    [Range(-90, 90)] public double Lat { get; set; }
    [Range(-180, 180)] public double Lng { get; set; }
    [Range(0, double.MaxValue)] public decimal? PriceUsd { get; set; }
}
