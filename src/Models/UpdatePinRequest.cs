/*
 * Patch body for a pin: all four fields are optional, and a given price must not be negative.
 */
using System.ComponentModel.DataAnnotations;

namespace PennyMap.Server.Models;

public class UpdatePinRequest
{
    public string? Tags { get; set; }
    public string? Notes { get; set; }
    public string? DeviceId { get; set; }
    [Range(0, double.MaxValue)] public decimal? PriceUsd { get; set; }
}
