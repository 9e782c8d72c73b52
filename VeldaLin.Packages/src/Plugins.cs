/*
 * Data holders for plugin listings: picture strings, and a catalog entry with a compatibility flag
 * and its versions, set only inside this assembly.
 */
using System; using System.Collections.Generic; using System.Linq;
namespace VeldaLin.Packages {
public sealed class PluginPictures { public string Icon { get; internal set; } public string Artwork { get; internal set; } }

public sealed class PluginOffer
{
  public CatalogEntry Entry { get; internal set; }
  public bool Compatible { get; internal set; }
  internal List<CatalogEntry> Versions { get; set; }
}
}
