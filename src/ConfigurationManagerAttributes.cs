using System;
using BepInEx.Configuration;

namespace HudWorld
{
    // Read by a mods menu from a setting's description tags: where and how the entry is listed.
    internal sealed class ConfigurationManagerAttributes
    {
        public string Category;
        public string DispName;
        public string Description;
        public int? Order;
        public bool? ReadOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
