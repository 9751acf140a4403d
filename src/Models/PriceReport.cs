/*
 * One price reported for a pin, stamped with the UTC time of construction unless set otherwise.
 */
namespace PennyMap.Server.Models;

public class PriceReport
{
    public long Id { get; set; }
    public long PinId { get; set; }
    public decimal PriceUsd { get; set; }
    public string? DeviceId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
