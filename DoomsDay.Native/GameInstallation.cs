/*
 * Reads the game folder from settings.json under the profile root and requires it to hold
 * Doomsday.exe. It then offers a lease that keeps that executable open for shared reading. The
 * lease records the file's length and write time. EnsureCurrent checks those again and checks that
 * no Doomsday process is running, and RequireGameScope ties a folder to the leased executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace DoomsDay.Native {
sealed class ProfilePaths { internal readonly string Root; internal ProfilePaths(string root) { Root = root; } }
sealed class GameInstallation { internal readonly string Directory; internal GameInstallation(string directory) { Directory = directory; } }
sealed class GameInstallationCatalog {
  private readonly ProfilePaths paths;
  /// <summary>
  /// The selection argument is neither stored nor used.
  /// </summary>
  internal GameInstallationCatalog(ProfilePaths paths, object selection) { this.paths = paths; }
  internal GameInstallation Resolve() {
    // A missing settings.json throws FileNotFoundException, and a top-level JSON value that is not
    // an object fails the cast.
    var settings = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(paths.Root, "settings.json")));
    // A value that is not a string becomes null here and is refused like a missing one.
    var directory = settings.ContainsKey("gameDirectory") ? settings["gameDirectory"] as string : null;
    if (directory == null || !Path.IsPathRooted(directory) || !File.Exists(Path.Combine(directory, "Doomsday.exe"))) throw new InvalidDataException("settings.json names no folder holding Doomsday.exe.");
    // The trailing separator is trimmed so the folder compares equal to Path.GetDirectoryName of
    // the executable: "C:\Games\Doom\" becomes "C:\Games\Doom".
    return new GameInstallation(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar));
  }
}
sealed class SettingsConflictException : Exception { internal SettingsConflictException() : base("The game setting changed.") {} }
enum WindowsGamePreparationStage { AcquireGame, VerifyArchive, VerifyPlugin, WriteRuntimeFile, WriteManagedPlugin, SharedAccess, VerifyResult }
interface IGameInstallationAccess : IDisposable {
  bool IsReady(string game, string controller, CancellationToken token);
  void Ensure(string game, string controller, CancellationToken token);
}
sealed class NativeLocalGameUseLease : IDisposable {
  private readonly FileStream image; private readonly string path; private readonly long length; private readonly DateTime written;
  /// <summary>
  /// FileShare.Read lets others read the executable but not open it for writing while the lease
  /// lives.
  /// </summary>
  private NativeLocalGameUseLease(string path) { image = new FileStream(this.path = path, FileMode.Open, FileAccess.Read, FileShare.Read); length = image.Length; written = File.GetLastWriteTimeUtc(path); }
  /// <summary>
  /// Cancellation comes first, then the reparse check on the path and every parent, then the
  /// running check, all before the file is opened.
  /// </summary>
  internal static NativeLocalGameUseLease Acquire(string path, CancellationToken token) { token.ThrowIfCancellationRequested(); NativeUpdatePaths.NoReparse(path); NotRunning(); return new NativeLocalGameUseLease(Path.GetFullPath(path)); }
  private static void NotRunning() { if (Process.GetProcessesByName("Doomsday").Length != 0) throw new InvalidOperationException("Doomsday is running."); }
  internal void EnsureCurrent() {
    NotRunning(); var file = new FileInfo(path);
    if (!file.Exists || file.Length != length || file.LastWriteTimeUtc != written) throw new InvalidOperationException("The game executable changed.");
  }
  internal void RequireGameScope(string directory) {
    // The comparison ignores case: for an executable at C:\Games\Doom\Doomsday.exe, the folder
    // "c:\games\doom\" passes.
    if (!string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), Path.GetDirectoryName(path), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Another game.");
  }
  public void Dispose() { image.Dispose(); }
}
}
