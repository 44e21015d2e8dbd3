/*
 * Contract for looking up license modules and options by name.
 */
namespace Service.License
{
	public interface ILicense
	{
		bool HasModule(string name);
		ItemModule GetModule(string name);
		IList<ItemModule> GetModules();
		ItemOption GetOption(string name);
		IList<ItemOption> GetOptions();
	}
}
