/*
 * Prepares a selected game folder by copying a fixed set of runtime files from an embedded,
 * hash-checked archive and granting a dedicated local group access to the folder. It can also
 * check whether that preparation is already in place. WindowsGameInstallationAccess performs the
 * group and access checks and grants, optionally tied to a game-use lease. Prepare re-confirms
 * authority and the selected directory before each step, holds a lease on the game executable,
 * verifies the archive, every entry and the bundled plugin, writes only differing files and
 * ensures access. It then reruns IsReady as the final proof, with Stage recording progress and
 * MayHaveChanged recording possible modification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace DoomsDay.Native {
sealed class WindowsGameInstallationAccess : IGameInstallationAccess, IDisposable {
  private readonly NativeLocalGameUseLease gameUse;
  private readonly WindowsProfileProvisioningPlatform platform = new WindowsProfileProvisioningPlatform();
  internal WindowsGameInstallationAccess(NativeLocalGameUseLease gameUse = null) { this.gameUse = gameUse; }
  /// <summary>
  /// Returns false when the group does not exist yet, without creating it; the lease-aware check is
  /// used whenever a lease was supplied.
  /// </summary>
  public bool IsReady(string game, string controller, CancellationToken token) {
    var group = platform.GroupSid("DSDGameUsers", token);
    if (group == null) return false;
    return gameUse == null ? platform.LaunchAccessReady(game, controller, group, token) : platform.LaunchAccessReadyWithGameUse(game, controller, group, token, gameUse);
  }
  public void Ensure(string game, string controller, CancellationToken token) {
    // An instance built without a lease, as static IsReady builds by default, can only check and
    // never grant.
    if (gameUse == null) throw new InvalidOperationException("The original game-use exclusion is required for initialization.");
    gameUse.RequireGameScope(game);
    platform.EnsureGroup("DSDGameUsers", token); var group = platform.GroupSid("DSDGameUsers", token);
    if (group == null) throw new InvalidOperationException("Isolated group creation was not verified.");
    // Access is granted only when the check fails, so repeating Ensure once access is ready does
    // nothing.
    if (!platform.LaunchAccessReadyWithGameUse(game, controller, group, token, gameUse)) platform.GrantAccessWithGameUse(game, controller, group, token, gameUse);
  }
  public void Dispose() { platform.Dispose(); }
}
sealed class WindowsGameInstallationSetup {
  private readonly ProfilePaths paths; private readonly string directory; private readonly Action authority;
  private readonly Func<NativeLocalGameUseLease, IGameInstallationAccess> access;
  private readonly Func<Stream> archive;
  private readonly Func<GameBootstrapCatalog> catalog;
  /// <summary>
  /// Set just before a write or an access grant begins, so it stays true even when that step throws
  /// partway through.
  /// </summary>
  internal bool MayHaveChanged { get; private set; }
  internal WindowsGamePreparationStage Stage { get; private set; }
  internal WindowsGameInstallationSetup(ProfilePaths paths, string directory, Action authority, Func<NativeLocalGameUseLease, IGameInstallationAccess> access = null, Func<Stream> archive = null) : this(paths, directory, authority, access, archive, null) {}
  internal WindowsGameInstallationSetup(ProfilePaths paths, string directory, Action authority,
    Func<NativeLocalGameUseLease, IGameInstallationAccess> access, Func<Stream> archive, Func<GameBootstrapCatalog> catalog) {
    this.paths = paths; this.directory = directory; this.authority = authority;
    this.access = access ?? (gameUse => new WindowsGameInstallationAccess(gameUse));
    this.archive = archive ?? (() => GameBootstrapCatalog.Resource("Archive"));
    this.catalog = catalog ?? (() => new GameBootstrapCatalog());
  }
  internal static bool IsReady(ProfilePaths paths, GameInstallation installation, CancellationToken token, Func<IGameInstallationAccess> access = null) {
    return IsReady(paths, installation, token, access, null);
  }
  /// <summary>
  /// Returns false at the first mismatch: first any catalog file, then a game plugin that differs
  /// from the copy under paths.Root, then missing access. A directory or reparse point where a file
  /// is expected throws instead.
  /// </summary>
  internal static bool IsReady(ProfilePaths paths, GameInstallation installation, CancellationToken token, Func<IGameInstallationAccess> access, GameBootstrapCatalog catalog) {
    var bootstrap = catalog ?? new GameBootstrapCatalog();
    foreach (var entry in bootstrap.Files) {
      token.ThrowIfCancellationRequested();
      if (!Matches(Path.Combine(installation.Directory, entry.Path.Replace('/', Path.DirectorySeparatorChar)), entry, token)) return false;
    }
    var plugin = Path.Combine(installation.Directory, "BepInEx", "plugins", "BackgroundControl.dll");
    if (!Regular(plugin) || NativeUpdatePaths.FileHash(plugin, token) != NativeUpdatePaths.FileHash(Path.Combine(paths.Root, "BackgroundControl.dll"), token)) return false;
    var factory = access ?? (() => new WindowsGameInstallationAccess());
    using (var gameAccess = factory()) return gameAccess.IsReady(installation.Directory, paths.Root, token);
  }
  /// <summary>
  /// Runs before each sensitive step. It checks cancellation, calls the authority callback and
  /// resolves the game again; if the selection now points to another folder (compared
  /// case-insensitively), SettingsConflictException stops the work.
  /// </summary>
  private void Current(CancellationToken token) { token.ThrowIfCancellationRequested(); authority(); if (!string.Equals(new GameInstallationCatalog(paths, null).Resolve().Directory, directory, StringComparison.OrdinalIgnoreCase)) throw new SettingsConflictException(); }
  internal void Prepare(CancellationToken token) {
    Current(token);
    var bootstrap = catalog();
    Stage = WindowsGamePreparationStage.AcquireGame;
    // The lease on the game executable is held for the whole preparation, checked again with
    // EnsureCurrent before each write, and handed to the access object.
    using (var image = NativeLocalGameUseLease.Acquire(Path.Combine(directory, "Doomsday.exe"), token)) {
    Stage = WindowsGamePreparationStage.VerifyArchive;
    using (var stream = archive())
    {
      // The whole archive is hashed before any entry is read; Position is reset because hashing
      // consumed the stream, and leaveOpen keeps the stream owned by its own using block.
      if (stream.Length > 67108864 || NativeUpdatePaths.Hash(stream, token) != bootstrap.ZipHash) throw new InvalidDataException("Bootstrap archive hash mismatch.");
      stream.Position = 0;
      using (var archiveReader = new ZipArchive(stream, ZipArchiveMode.Read, true)) {
        // Equal counts plus one SingleOrDefault lookup per catalog path mean the archive holds
        // exactly the catalog's paths; a duplicated name makes SingleOrDefault throw.
        if (archiveReader.Entries.Count != bootstrap.Files.Length) throw new InvalidDataException("Unexpected bootstrap archive entries.");
        var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var file in bootstrap.Files) {
          token.ThrowIfCancellationRequested();
          var entry = archiveReader.Entries.SingleOrDefault(value => value.FullName == file.Path);
          if (entry == null || entry.Length != file.Length) throw new InvalidDataException("Bootstrap source entry mismatch.");
          using (var input = entry.Open())
          using (var snapshot = new MemoryStream()) {
            // Every entry is buffered and hash-checked in memory before anything is written, so a
            // bad entry aborts the run before the game folder is touched.
            NativeUpdatePaths.Copy(input, snapshot, file.Length, token);
            var bytes = snapshot.ToArray();
            if (bytes.Length != file.Length || NativeUpdateBootstrapCatalog.Hash(bytes) != file.Hash) throw new InvalidDataException("Bootstrap source entry hash mismatch.");
            replacements.Add(file.Path, bytes);
          }
        }
        var pluginPath = Path.Combine(paths.Root, "BackgroundControl.dll");
        Stage = WindowsGamePreparationStage.VerifyPlugin;
        using (var plugin = new FileStream(pluginPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          NativeUpdatePaths.Identity(plugin, pluginPath, false);
          if (plugin.Length <= 0 || plugin.Length > 16777216) throw new InvalidDataException("Invalid bundled plugin size.");
          // The plugin's metadata must be readable; any failure there aborts before writing.
          new NativeUpdateManagedMetadataInspector().ReadPluginVersion(pluginPath);
          var plannedPlugin = bootstrap.Files.Single(entry => entry.Path == "BepInEx/plugins/BackgroundControl.dll");
          // The plugin beside the controller must equal the catalog's plugin entry in both length
          // and hash, which ties it to the verified archive.
          if (plugin.Length != plannedPlugin.Length || NativeUpdatePaths.Hash(plugin, token) != plannedPlugin.Hash) throw new InvalidDataException("Bundled plugin differs from build-bound initialization plugin.");
          Current(token); image.EnsureCurrent();
          foreach (var entry in bootstrap.Files) {
            Stage = entry.Path == "BepInEx/plugins/BackgroundControl.dll" ? WindowsGamePreparationStage.WriteManagedPlugin : WindowsGamePreparationStage.WriteRuntimeFile;
            Current(token); image.EnsureCurrent();
            var destination = Path.Combine(directory, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            // Files that already match are skipped, so rerunning Prepare on a prepared folder
            // writes nothing, and the configuration file is written only when it is missing or
            // empty.
            if (!Matches(destination, entry, token)) Write(destination, replacements[entry.Path], token);
          }
        }
      }
    Current(token); image.EnsureCurrent();
    Stage = WindowsGamePreparationStage.SharedAccess;
    // MayHaveChanged is set before Ensure, since a grant that fails partway may still have changed
    // access.
    using (var gameAccess = access(image)) if (!gameAccess.IsReady(directory, paths.Root, token)) { MayHaveChanged = true; gameAccess.Ensure(directory, paths.Root, token); }
    Stage = WindowsGamePreparationStage.VerifyResult;
    // The final check resolves the installation again and reuses the same catalog and the
    // lease-bound access.
    if (!IsReady(paths, new GameInstallationCatalog(paths, null).Resolve(), token, () => access(image), bootstrap)) throw new InvalidOperationException("Game installation initialization did not verify.");
    }
    }
  }
  /// <summary>
  /// Rejects reparse points at the target and its parent and creates missing directories. It keeps
  /// the parent pinned while it truncates the file in place, writes and flushes it to disk, and
  /// then rereads the file to confirm its hash.
  /// </summary>
  private void Write(string path, byte[] bytes, CancellationToken token) {
    Current(token); NativeUpdatePaths.NoReparse(path); EnsureDirectory(Path.GetDirectoryName(path), token);
    NativeUpdatePaths.NoReparse(Path.GetDirectoryName(path));
    using (NativeUpdatePaths.PinParent(path))
    using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
      NativeUpdatePaths.Identity(stream, path, false); Current(token); MayHaveChanged = true; stream.SetLength(0);
      stream.Write(bytes, 0, bytes.Length); stream.Flush(true); stream.Position = 0;
      if (NativeUpdatePaths.Hash(stream, token) != NativeUpdateBootstrapCatalog.Hash(bytes)) throw new IOException("Written game dependency did not verify.");
    }
  }
  /// <summary>
  /// Walks upward until an existing directory is found, then creates each level on the way back
  /// down. For example, with the game at C:\Game, creating C:\Game\a\b first recurses to C:\Game\a,
  /// stops at C:\Game because it exists, and then creates a and b. Any level outside the game
  /// folder throws, including a missing game folder itself.
  /// </summary>
  private void EnsureDirectory(string path, CancellationToken token) {
    Current(token); NativeUpdatePaths.NoReparse(path);
    if (Directory.Exists(path)) return;
    var parent = Path.GetDirectoryName(path);
    if (!string.IsNullOrEmpty(parent) && path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) EnsureDirectory(parent, token);
    else throw new InvalidDataException("Bootstrap destination escaped the selected game.");
    using (NativeUpdatePaths.PinParent(path)) { Current(token); Directory.CreateDirectory(path); NativeUpdatePaths.DirectoryIdentity(path); }
  }
  private static bool Matches(string path, GameBootstrapCatalog.Entry entry, CancellationToken token) {
    if (!Regular(path)) return false;
    // Only the configuration entry skips the hash comparison, and it just needs to be non-empty.
    if (entry.PreserveConfiguration) return new FileInfo(path).Length > 0;
    return new FileInfo(path).Length == entry.Length && NativeUpdatePaths.FileHash(path, token) == entry.Hash;
  }
  private static bool Regular(string path) {
    FileAttributes attributes;
    // A missing file or directory means "not present"; other errors, such as denied access,
    // propagate to the caller.
    try { attributes = File.GetAttributes(path); } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
    NativeUpdatePaths.NoReparse(path);
    if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new InvalidDataException("Game dependency is not a regular file.");
    return true;
  }
}
}
