/*
 * License content read from JSON: lists of devices, modules and options, with lookups by name over
 * modules and options. Lookups compare names exactly, including case, and return the first match,
 * so a later entry with the same name is ignored. A list that deserialization leaves null makes
 * its lookups throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Service.License
{
    public class LicenseObject : ILicense
    {
        [JsonPropertyName("Devices")]
        public IList<ItemDevice> Devices { get; set; }

        [JsonPropertyName("Modules")]
        public IList<ItemModule> Modules { get; set; }

        [JsonPropertyName("Options")]
        public IList<ItemOption> Options { get; set; }

        public ItemModule? GetModule(string name)
        {
            return Modules.Where((x) => x.Name == name).FirstOrDefault();
        }

        public IList<ItemModule> GetModules()
        {
            return Modules;
        }

        public ItemOption? GetOption(string name)
        {
            return Options.Where((x) => x.Name == name).FirstOrDefault();
        }

        public IList<ItemOption> GetOptions()
        {
            return Options;
        }

        public bool HasModule(string name)
        {
            return Modules.Any((x) => x.Name == name);
        }
    }
}
