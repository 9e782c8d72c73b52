/*
 * Keeps a folder-based repository whose signed catalog indexes every published version. Publish
 * verifies the catalog, collects and hashes the sources, diffs them against the newest manifest,
 * stores new content by hash, writes the manifest and only then re-signs the catalog, so the
 * catalog never names files that are not yet written. SetBaseline, Block and Remove edit only the
 * catalog, while Verify walks back through manifests, artwork and blobs. Every change goes through
 * Save, which signs with the repository's private key.
 */
using System; using System.Collections.Generic; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography;
namespace VeldaLin.Packages {
public sealed class PackageRepository {
 readonly string _folder; readonly SigningKey _key;
 /// <summary>
 /// The key must hold its private part. Save signs with it, while LoadCatalog verifies with the
 /// public part only.
 /// </summary>
 public PackageRepository(string folder,SigningKey key){_folder=Path.GetFullPath(folder);_key=key;}
 /// <summary>
 /// A missing file gives an empty catalog, so a first publish works. An existing file that fails
 /// verification throws instead.
 /// </summary>
 public Catalog LoadCatalog(){string path=Path.Combine(_folder,SignedCatalog.FileName);return File.Exists(path)?SignedCatalog.Verify(File.ReadAllBytes(path),_key.PublicPart()):new Catalog();}
 public PackResult Publish(PackDefinition definition,string sourceRoot,string version,string channel="stable",bool replaceExisting=false,string artworkRoot=null,PackageChangelog changelog=null)
 {
  // Normalised before any comparison, so "1.2" is stored and compared as "1.2.0".
  var parsed=SemanticVersion.Parse(version);version=parsed.ToString();PackagePaths.CheckId(definition.Id);var catalog=LoadCatalog();
  // Sorted by semantic order, newest first, so history[0] is the newest version: 1.10.0 comes
  // before 1.9.0.
  var history=catalog.Packages.Where(p=>p.Id==definition.Id).OrderByDescending(p=>SemanticVersion.Parse(p.Version)).ToList();
  bool replace=replaceExisting&&history.Any(p=>p.Version==version);
  if(history.Any(p=>p.Type!=definition.Type))throw new InvalidDataException("A package cannot change its type.");
  // The version must exceed the newest published one, or equal it when replacing. With 2.0.0
  // published, 1.9.0 fails even when it already exists, and 2.0.0 passes only with
  // replaceExisting.
  if(history.Count>0&&(parsed.CompareTo(SemanticVersion.Parse(history[0].Version))<0||(parsed.CompareTo(SemanticVersion.Parse(history[0].Version))==0&&!replace)))throw new InvalidDataException($"Version {version} is not newer than published {history[0].Version}.");
  var sources=Collect(definition,sourceRoot,version);
  // Size and hash are of the raw source. StoreBlob fills in the packed fields later.
  var manifest=new PackageManifest{Id=definition.Id,Type=definition.Type,Version=version,Channel=channel,
   Title=definition.Title,Description=definition.Description,Author=definition.Author,Requires=definition.Requires,Artwork=StoreArtwork(definition.Artwork,artworkRoot??sourceRoot),Permissions=definition.Permissions,Changelog=changelog,
   Files=sources.Select(s=>{using(var stream=File.OpenRead(s.Value))return new PackageFile{Path=s.Key,Size=stream.Length,Sha256=Hashing.Sha256(stream)};}).ToList()};
  manifest.Validate();
  var result=new PackResult{Manifest=manifest};
  if(history.Count>0){
   var previous=ReadManifest(history[0]);result.PreviousVersion=previous.Version;
   // Strips the prefix that holds the version, so the same file matches across versions.
   string RelPath(PackageManifest m,PackageFile f)=>f.Path.Substring(PackagePaths.InstallPrefix(m.Type,m.Id,m.Version).Length);
   // Whatever is left in this map after the loop is reported as removed, by its full path in the previous version.
   var old=previous.Files.ToDictionary(f=>RelPath(previous,f),f=>f.Sha256,StringComparer.OrdinalIgnoreCase);
   foreach(var file in manifest.Files){
    if(!old.TryGetValue(RelPath(manifest,file),out var before))result.Added.Add(file.Path);
    else if(before!=file.Sha256)result.Changed.Add(file.Path);
    old.Remove(RelPath(manifest,file));
   }
   result.Removed.AddRange(previous.Files.Where(f=>old.ContainsKey(RelPath(previous,f))).Select(f=>f.Path));
   // A new version must contain something - duplicates are an error. Re-publishing a
   // version (replaceExisting) is allowed even when nothing changed.
   var sameMetadata=previous.Title==manifest.Title&&previous.Description==manifest.Description&&previous.Author==manifest.Author&&
    PackageJson.Write(previous.Artwork)==PackageJson.Write(manifest.Artwork);
   if(!replace&&sameMetadata&&result.Added.Count+result.Changed.Count+result.Removed.Count==0)throw new InvalidDataException($"Nothing changed since {previous.Version}.");
  }else result.Added.AddRange(manifest.Files.Select(f=>f.Path));
  // Stored after all checks, so a rejected publish adds no content. Only bytes new to the store
  // are counted.
  foreach(var file in manifest.Files)result.NewBlobBytes+=StoreBlob(file,sources[file.Path]);
  // Serialised after StoreBlob, so the recorded hash covers the final packed fields.
  var manifestBytes=PackageJson.WriteBytes(manifest);
  var manifestPath=$"manifests/{manifest.Id}/{manifest.Version}.json";
  Write(manifestPath,manifestBytes);
  if(replace)catalog.Packages.RemoveAll(p=>p.Id==manifest.Id&&p.Version==manifest.Version);
  catalog.Packages.Add(new CatalogEntry{Id=manifest.Id,Type=manifest.Type,Version=manifest.Version,Channel=manifest.Channel,
   Title=manifest.Title,Description=manifest.Description,Author=manifest.Author,Artwork=manifest.Artwork,Changelog=manifest.Changelog,Requires=manifest.Requires,Permissions=manifest.Permissions,
   Manifest=manifestPath,ManifestSha256=Hashing.Sha256(manifestBytes),Size=manifest.Files.Sum(f=>f.Size),DownloadSize=manifest.Files.Sum(f=>f.DownloadSize)});
  // Signed last, so if anything before this throws, the previous catalog stays in force.
  Save(catalog);return result;
 }
 // Populates the release notes of the newest release of every package that has none, with the
 // same baseline - the one to use when the repository already has packages without records.
 public List<CatalogEntry> SetBaseline(string commit)
 {
  // A throwaway changelog validates the commit before the catalog is loaded.
  new PackageChangelog{FromCommit=commit,ToCommit=commit}.Validate();var catalog=LoadCatalog();var changed=new List<CatalogEntry>();
  // Only completely unrecorded packages: a package that already has notes must not have
  // its baseline silently moved by this command.
  foreach(var group in catalog.Packages.GroupBy(p=>p.Id).Where(g=>g.All(p=>p.Changelog==null)))
  {
   // Only the newest version gets the baseline. Older ones stay without records.
   var newest=group.OrderByDescending(p=>SemanticVersion.Parse(p.Version)).First();
   newest.Changelog=new PackageChangelog{FromCommit=commit,ToCommit=commit};changed.Add(newest);
  }
  if(changed.Count>0)Save(catalog);return changed;
 }
 // Hides one version range of a package. It cannot remove files from those who already
 // have them.
 public void Block(string id,string versions,string reason)
 {
  // Parsed only to reject malformed text. The range is stored as written.
  VersionRange.Parse(versions);var catalog=LoadCatalog();
  if(!catalog.Packages.Any(p=>p.Id==id))throw new InvalidDataException("Unknown package: "+id);
  // Blocking the same range again replaces its reason instead of adding a second entry.
  catalog.Blocked.RemoveAll(b=>b.Id==id&&b.Versions==versions);catalog.Blocked.Add(new BlockedPackage{Id=id,Versions=versions,Reason=reason});Save(catalog);
 }
 // Takes one version out of the catalog. The files stay in the store - content-addressed,
 // another version or another package may share them - so clients that already have the
 // version keep it, while everyone else stops seeing or downloading it.
 public CatalogEntry Remove(string id,string version,bool allowLatest=false)
 {
  var parsed=SemanticVersion.Parse(version);version=parsed.ToString();var catalog=LoadCatalog();
  var versions=catalog.Packages.Where(p=>p.Id==id).OrderByDescending(p=>SemanticVersion.Parse(p.Version)).ToList();
  var entry=versions.FirstOrDefault(p=>p.Version==version)??throw new InvalidDataException($"{id} {version} is not published.");
  if(versions.Count==1)throw new InvalidDataException($"{version} is the only version of {id}.");
  // Both the newest stable entry and the newest unblocked stable entry are protected. With stable
  // 3.0.0 blocked and 2.0.0 not, neither can be removed without allowLatest.
  var stable=versions.Where(p=>p.Channel=="stable").ToList();
  if(!allowLatest&&(entry==stable.FirstOrDefault()||entry==stable.FirstOrDefault(p=>catalog.FindBlock(id,p.Version)==null)))throw new InvalidDataException($"{version} is the latest stable version of {id}.");
  // A release entry for this exact version only. A broad block that happens to include
  // the version must survive - dropping it would publish a version that was meant to be
  // hidden.
  catalog.Packages.Remove(entry);catalog.Blocked.RemoveAll(b=>b.Id==id&&NamesOnly(b.Versions,parsed));Save(catalog);
  return entry;
 }
 /// <summary>
 /// True only for a range that names exactly this version, bare or with a leading equals sign:
 /// "=1.2" matches 1.2.0, while "&gt;=1.2.0" never does.
 /// </summary>
 static bool NamesOnly(string range,SemanticVersion version)
 {
  var value=(range??"").Trim();
  if(value.StartsWith("=",StringComparison.Ordinal))value=value.Substring(1);
  return SemanticVersion.TryParse(value,out var only)&&only.Equals(version);
 }
 // Re-validates every manifest and checks every blob is present and intact.
 public List<string> Verify()
 {
  var problems=new List<string>();var blobs=new Dictionary<string,PackageFile>();
  // Errors are caught per entry, so the scan goes on. Blobs are keyed by path, so a blob shared
  // between versions is checked once, against the last manifest that lists it.
  foreach(var entry in LoadCatalog().Packages){try{var m=ReadManifest(entry);m.Validate();VerifyArtwork(entry.Artwork);foreach(var file in m.Files)blobs[file.BlobPath]=file;}catch(Exception e){problems.Add($"{entry.Id} {entry.Version}: {e.Message}");}}
  // The length is checked against the download size. Gzip blobs are unpacked before hashing, so
  // the result matches the unpacked hash in the manifest.
  foreach(var blob in blobs){try{var path=PackagePaths.Resolve(_folder,blob.Key);if(!File.Exists(path))throw new IOException("missing");if(new FileInfo(path).Length!=blob.Value.DownloadSize)throw new IOException("wrong size");using(var file=File.OpenRead(path))using(var stream=blob.Value.Packed=="gzip"?new GZipStream(file,CompressionMode.Decompress):(Stream)file)if(Hashing.Sha256(stream)!=blob.Value.Sha256)throw new IOException("wrong hash");}catch(Exception e){problems.Add($"{blob.Key}: {e.Message}");}}
  return problems;
 }
 // Artwork is stored content-addressed like package files, but never packed.
 const string ArtworkOrigin="https://cdn.example/packages/";
 PackageArtwork StoreArtwork(PackageArtwork source,string root)
 {
  if(source==null)return null;
  var result=new PackageArtwork{Icon=StoreImage(source.Icon,root),Cover=StoreImage(source.Cover,root),Thumbnail=StoreImage(source.Thumbnail,root),Alt=source.Alt};
  result.Validate();return result;
 }
 /// <summary>
 /// Null passes through and HTTPS URLs are kept. Other schemes, and colons outside rooted paths,
 /// are rejected. A file path is copied into the store.
 /// </summary>
 string StoreImage(string value,string root)
 {
  if(value==null)return null;
  if(value.StartsWith("https://",StringComparison.OrdinalIgnoreCase))return value;
  if(value.Contains("://")||(value.Contains(":")&&!Path.IsPathRooted(value)))throw new InvalidDataException("Artwork must use HTTPS image URLs.");
  var source=Path.GetFullPath(Path.IsPathRooted(value)?value:Path.Combine(root,value));var extension=Path.GetExtension(source).ToLowerInvariant();
  if(!new[]{".png",".webp",".jpg",".jpeg",".svg"}.Contains(extension))throw new InvalidDataException("Unsupported artwork format: "+extension);
  if(new FileInfo(source).Length>8388608L)throw new InvalidDataException("Artwork image exceeds 8 MiB.");
  // Named by its hash, so an image used by several packages is stored as one file.
  var bytes=File.ReadAllBytes(source);var relative="artwork/"+Hashing.Sha256(bytes)+extension;Write(relative,bytes);
  return ArtworkOrigin+relative;
 }
 void VerifyArtwork(PackageArtwork artwork)
 {
  if(artwork==null)return;artwork.Validate();
  // Only images under this repository's artwork prefix are checked. The file name must be a
  // SHA-256 that equals the hash of the stored file.
  foreach(var url in new[]{artwork.Icon,artwork.Cover,artwork.Thumbnail})if(url!=null&&url.StartsWith("https://cdn.example/packages/artwork/",StringComparison.Ordinal))
  {var relative=url.Substring(ArtworkOrigin.Length);var hash=Path.GetFileNameWithoutExtension(relative);var path=PackagePaths.Resolve(_folder,relative);if(!Hashing.IsSha256(hash)||Hashing.FileSha256(path)!=hash)throw new InvalidDataException("Artwork is missing or has the wrong hash: "+relative);}
 }
 PackageManifest ReadManifest(CatalogEntry entry)
 {
  var bytes=File.ReadAllBytes(PackagePaths.Resolve(_folder,entry.Manifest));
  // The catalog pins each manifest's hash, so a manifest edited on disk is refused before it is
  // parsed.
  if(Hashing.Sha256(bytes)!=entry.ManifestSha256)throw new InvalidDataException("Manifest hash does not match the catalog.");
  return PackageJson.Read<PackageManifest>(bytes);
 }
 static SortedDictionary<string,string> Collect(PackDefinition definition,string sourceRoot,string version)
 {
  // Keys ignore case, so destinations that differ only in case collide and are reported.
  var result=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  foreach(var source in definition.Files)
  {
   // Applied to the source path too: a pack may take its content from somewhere the
   // target path never shows - a build output folder, for instance.
   var from=PackagePaths.Resolve(sourceRoot,source.From.Replace("{version}",version));var to=source.To.Replace("{version}",version).TrimEnd('/');
   // A single file is taken as it is, and a directory is searched with the pattern. With target
   // lib and directory bin holding x/a.dll, the destination is lib/x/a.dll.
   var matched=File.Exists(from)?new[]{from}:Directory.Exists(from)?Directory.GetFiles(from,source.Pattern,source.Recursive?SearchOption.AllDirectories:SearchOption.TopDirectoryOnly):throw new FileNotFoundException("Source not found: "+from);
   // Rooted at the directory that was actually searched. Measuring against `to` shifts
   // with every pattern: a file matching deeper would inherit a shorter path.
   foreach(var file in matched){var relative=File.Exists(from)?Path.GetFileName(file):file.Substring(from.Length+1).Replace('\\','/');var destination=to.Length==0?relative:to+"/"+relative;if(result.ContainsKey(destination))throw new InvalidDataException("Two sources write "+destination);result.Add(destination,file);}
  }
  return result;
 }
 // Returns the number of bytes this call added to the store.
 long StoreBlob(PackageFile file,string source)
 {
  var target=PackagePaths.Resolve(_folder,file.BlobPath);
  // The same address is the same content - files that recur between releases are stored
  // once instead of once per version.
  if(File.Exists(target))return 0;
  // Packed when that saves at least a tenth, otherwise stored as it is. The hash and the
  // size are of the content once it is unpacked.
  file.Packed="gzip";
  var gzip=PackagePaths.Resolve(_folder,file.BlobPath);
  if(File.Exists(gzip)){file.PackedSize=new FileInfo(gzip).Length;return 0;}
  Directory.CreateDirectory(Path.GetDirectoryName(gzip));
  var temp=gzip+".tmp";
  // Packed into a temporary file. The GZip stream is closed before measuring, so the measured
  // length is complete.
  using(var input=File.OpenRead(source)){using(var output=File.Create(temp))using(var packed=new GZipStream(output,CompressionLevel.Optimal))input.CopyTo(packed);}
  var packedSize=new FileInfo(temp).Length;
  // Integer arithmetic: a 1000-byte file must pack below 900 bytes, and an empty file is never
  // packed.
  if(packedSize<file.Size*9/10){File.Move(temp,gzip);file.PackedSize=packedSize;return packedSize;}
  File.Delete(temp);file.Packed=null;
  File.Copy(source,target+".tmp",true);File.Move(target+".tmp",target);return file.Size;
 }
 /// <summary>
 /// Sequence and timestamp are set before signing, so the signature covers both.
 /// </summary>
 void Save(Catalog catalog)
 {catalog.Sequence++;catalog.GeneratedAt=DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");Write(SignedCatalog.FileName,SignedCatalog.Sign(catalog,_key));}
 /// <summary>
 /// Written to a temporary file and then swapped in, so the final path never holds a partial write.
 /// </summary>
 void Write(string relative,byte[] bytes){var path=PackagePaths.Resolve(_folder,relative);Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllBytes(path+".tmp",bytes);if(File.Exists(path))File.Replace(path+".tmp",path,null);else File.Move(path+".tmp",path);}
}
    public sealed class PackResult
    {
        public PackageManifest Manifest { get; internal set; }
        public string PreviousVersion { get; internal set; }
        public long NewBlobBytes { get; internal set; }
        public List<string> Added { get; } = new List<string>();
        public List<string> Changed { get; } = new List<string>();
        public List<string> Removed { get; } = new List<string>();
    }
}
