using System.Collections.Generic;

namespace PelleZa.Services
{
    // Represents a child entry embedded inside "offline import" data
    public class OfflineChildImportData
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Branch defaults to "Retail" when an import gives none, and Mods starts empty rather than
        /// null.
        /// </summary>
        public string Branch { get; set; } = "Retail";
        public string ExtraArgs { get; set; } = string.Empty;
        // Each tuple: Item1 = modId (long), Item2 = isCollectionFlag (bool)
        public List<(long Id, bool IsCollection)> Mods { get; set; } = new();
    }
}
