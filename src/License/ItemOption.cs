/*
 * Name and value pair from a license's Options list, found by name through
 * LicenseObject.GetOption.
 */
namespace Service.License
{
    public record ItemOption(string Name, string Value);
}
