/*
 * Loads an embedded JSON manifest that lists the files to place into a game installation, together
 * with the expected hash of the archive that carries them, and rejects anything outside a narrow
 * shape. The constructor reads the stream as strict UTF-8 and deserializes it with size and depth
 * limits. It then checks each entry's path against a fixed allow-list of names and prefixes and
 * checks its length. Finally it checks the whole set for duplicates, total size and the single
 * required plugin entry. Every rule it checks raises the same InvalidDataException, so callers
 * cannot tell which one failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace DoomsDay.Native {
sealed class GameBootstrapCatalog {
  internal readonly Entry[] Files; internal readonly string ZipHash;
  internal GameBootstrapCatalog() : this(() => Resource("Manifest")) {}
  internal GameBootstrapCatalog(Func<Stream> manifest) {
    if (manifest == null) throw new ArgumentNullException("manifest");
    string text;
    using (var input = manifest()) {
      // Oversized input is rejected before any text is read, and the serializer's MaxJsonLength
      // applies the same bound again to the decoded string.
      if (input.Length > 65536) throw Invalid();
      // The throwing UTF8Encoding makes invalid byte sequences raise an exception instead of being
      // replaced silently.
      using (var reader = new StreamReader(input, new UTF8Encoding(false, true))) text = reader.ReadToEnd();
    }
    var serializer = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 8 };
    var root = serializer.DeserializeObject(text) as Dictionary<string, object>;
    // The root must hold exactly these two keys, so any extra key also fails.
    if (root == null || root.Count != 2 || !root.ContainsKey("files") || !root.ContainsKey("zipSha256")) throw Invalid();
    ZipHash = NativeUpdatePaths.HashText(root["zipSha256"] as string);
    var list = root["files"] as object[];
    if (list == null || list.Length < 5 || list.Length > 300) throw Invalid();
    Files = list.Select(value => {
      var item = value as Dictionary<string, object>;
      if (item == null || item.Count != 3 || !item.ContainsKey("path") || !item.ContainsKey("sha256") || !item.ContainsKey("length")) throw Invalid();
      var path = item["path"] as string;
      // Paths use forward slashes only and may not contain empty, "." or ".." segments or a colon:
      // "dotnet//a" fails on the empty segment and "dotnet/../a" fails on "..". They must also be
      // one of the listed names or start with one of the listed prefixes.
      if (string.IsNullOrEmpty(path) || path.Length > 180 || path.Contains("\\") || path.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." || part.Contains(":")) ||
        (path != "winhttp.dll" && path != "doorstop_config.ini" && path != ".doorstop_version" &&
        !path.StartsWith("dotnet/", StringComparison.Ordinal) && !path.StartsWith("BepInEx/core/", StringComparison.Ordinal) &&
        path != "BepInEx/config/BepInEx.cfg" && path != "BepInEx/plugins/BackgroundControl.dll")) throw Invalid();
      var length = Convert.ToInt64(item["length"]);
      if (length <= 0 || length > 33554432) throw Invalid();
      return new Entry(path, NativeUpdatePaths.HashText(item["sha256"] as string), length);
    }).ToArray();
    // The duplicate check ignores case, so "Dotnet/a" and "dotnet/a" collide. The plugin path must
    // appear exactly once because Prepare looks it up with Single.
    if (Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Files.Length || Files.Sum(file => file.Length) > 134217728 ||
      Files.Count(file => file.Path == "BepInEx/plugins/BackgroundControl.dll") != 1) throw Invalid();
  }
  internal static Stream Resource(string name) { return typeof(GameBootstrapCatalog).Assembly.GetManifestResourceStream("DoomsDay.GameBootstrap." + name) ?? throw Invalid(); }
  private static InvalidDataException Invalid() { return new InvalidDataException("Build-bound game bootstrap is invalid."); }
  internal sealed class Entry {
    internal readonly string Path, Hash; internal readonly long Length;
    internal Entry(string path, string hash, long length) { Path = path; Hash = hash; Length = length; }
    /// <summary>
    /// This entry is treated as user-owned: Matches only requires it to exist and be non-empty, so
    /// existing content is never overwritten.
    /// </summary>
    internal bool PreserveConfiguration { get { return Path == "BepInEx/config/BepInEx.cfg"; } }
  }
}
}
