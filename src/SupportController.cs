/*
 * Returns donation details from the Support configuration section: a PayPal URL and BTC, ETH and
 * SOL entries. Any key missing from configuration comes back as null.
 */
using Microsoft.AspNetCore.Mvc;

namespace PennyMap.Server.Controllers;

[ApiController]
[Route("api/[controller]")]
public class SupportController : ControllerBase
{
    private readonly IConfiguration _config;

    public SupportController(IConfiguration config) => _config = config;

    [HttpGet]
    public IActionResult Get() => Ok(new
    {
        paypalUrl = _config["Support:PayPalUrl"],
        crypto = new
        {
            btc = _config["Support:Crypto:BTC"],
            eth = _config["Support:Crypto:ETH"],
            sol = _config["Support:Crypto:SOL"],
        }
    });
}
