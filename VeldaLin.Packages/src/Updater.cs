/*
 * Declares three-value and two-value enums and two small data holders whose setters, and the
 * Versions list, only code in this assembly can set.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace VeldaLin.Packages
{
    public enum ConflictChoice { Cancel, Keep, Overwrite }

    public enum PendingKind { Update, Rollback }

    public sealed class PluginOffer
    {
        public CatalogEntry Entry { get; internal set; }
        public bool Compatible { get; internal set; }
        internal List<CatalogEntry> Versions { get; set; }
    }

    public sealed class PluginPictures
    {
        public string Icon { get; internal set; }
        public string Artwork { get; internal set; }
    }
}
