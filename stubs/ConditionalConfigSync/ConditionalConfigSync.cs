// Stand-in for ConditionalConfigSync, the outside library that shares config entries from the server
// to its clients. There is no network here: this side is always the source of truth, and the
// stand-in only keeps the entries it was given.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public class ConfigSync
    {
        protected readonly List<ConfigEntryBase> entries = new();
        public ConfigSync(string name) => Name = name;
        public string Name { get; }
        public bool IsSourceOfTruth => true;
        public IReadOnlyList<ConfigEntryBase> Entries => entries;
    }

    public class ConditionalConfigSync : ConfigSync
    {
        public ConditionalConfigSync(string name) : base(name) { }
        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            entries.Add(entry);
            return entry;
        }
    }
}
