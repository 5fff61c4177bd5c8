/*
 * Shared file helpers: lowercase hex SHA-256 of streams and files, a copy that demands an exact
 * source length, and checks that a path and each existing parent are not reparse points.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace DoomsDay.Native {
static class NativeUpdatePaths {
  /// <summary>
  /// Requires exactly 64 hex digits and returns them lowercased, so "ABC…" compares equal to a
  /// computed hash.
  /// </summary>
  internal static string HashText(string text) { if (text == null || text.Length != 64 || !text.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid SHA-256 text."); return text.ToLowerInvariant(); }
  internal static string Hash(Stream stream, CancellationToken token) {
    // BitConverter gives "AB-CD-…"; removing the dashes and lowercasing yields 64 characters.
    // Cancellation is checked only before hashing.
    token.ThrowIfCancellationRequested(); using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
  }
  internal static string FileHash(string path, CancellationToken token) { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream, token); }
  internal static void Copy(Stream input, Stream output, long length, CancellationToken token) {
    var buffer = new byte[81920]; int read; var left = length;
    for (; left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0; left -= read) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
    // With length 10, a 12-byte source leaves a byte for ReadByte, and an 8-byte source leaves
    // left at 2; both throw.
    if (left != 0 || input.ReadByte() != -1) throw new InvalidDataException("Source length differs.");
  }
  internal static void NoReparse(string path) {
    // Walks from the full path up to the root. Components that do not exist are skipped, so a
    // target not yet created passes.
    for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point on " + current);
  }
  internal static void Identity(FileStream stream, string path, bool directory) {
    NoReparse(path);
    // The directory flag must match whether the path is a directory right now.
    if (!string.Equals(Path.GetFullPath(stream.Name), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase) || directory != Directory.Exists(path)) throw new InvalidDataException("Opened file is not " + path);
  }
  internal static void DirectoryIdentity(string path) { NoReparse(path); if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path); }
  // Mono holds no folder handle: the pin checks the parent once.
  internal static IDisposable PinParent(string path) { DirectoryIdentity(Path.GetDirectoryName(Path.GetFullPath(path))); return new Pin(); }
  private sealed class Pin : IDisposable { public void Dispose() {} }
}
static class NativeUpdateBootstrapCatalog { internal static string Hash(byte[] bytes) { return NativeUpdatePaths.Hash(new MemoryStream(bytes), CancellationToken.None); } }
sealed class NativeUpdateManagedMetadataInspector {
  internal Version ReadPluginVersion(string path) {
    // Only a non-managed image is rewrapped; a missing file throws as is.
    try { return AssemblyName.GetAssemblyName(path).Version; } catch (BadImageFormatException failure) { throw new InvalidDataException("Plug-in is no managed assembly.", failure); }
  }
}
}
