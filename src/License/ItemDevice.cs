/*
 * Record for one device entry of a license, holding only its serial string.
 */
namespace Service.License
{
    public record ItemDevice(string Serial);
}
