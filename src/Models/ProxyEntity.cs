/*
 * One proxy row: the address and optional credentials from the import, plus the Status and Speed
 * strings the test fills.
 */
namespace FendeZo.Proxy.Tester.Models;

public class ProxyEntity
{
    public string? IP { get; set; }
    public string? Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Status { get; set; }
    public string? Speed { get; set; }
}
