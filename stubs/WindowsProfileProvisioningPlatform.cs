// Stand-in for Windows' local groups and file ACLs: groups and grants are small files under the user's local application data.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DoomsDay.Native {
/// <summary>
/// Creates a group once with a random SID-like string; access counts as granted when a file named
/// by hashing game, controller and group exists, and the lease variants check the lease first.
/// </summary>
sealed class WindowsProfileProvisioningPlatform : IDisposable {
  private readonly string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoomsDay.Native.Provisioning");
  internal string GroupSid(string name, CancellationToken token) { token.ThrowIfCancellationRequested(); var file = Path.Combine(store, "group-" + name); return File.Exists(file) ? File.ReadAllText(file) : null; }
  internal void EnsureGroup(string name, CancellationToken token) {
    if (GroupSid(name, token) == null) { Directory.CreateDirectory(store); File.WriteAllText(Path.Combine(store, "group-" + name), "S-1-5-21-" + (uint)Guid.NewGuid().GetHashCode()); }
  }
  internal bool LaunchAccessReady(string game, string controller, string group, CancellationToken token) { token.ThrowIfCancellationRequested(); return File.Exists(Grant(game, controller, group)); }
  internal bool LaunchAccessReadyWithGameUse(string game, string controller, string group, CancellationToken token, NativeLocalGameUseLease gameUse) {
    gameUse.RequireGameScope(game); gameUse.EnsureCurrent(); return LaunchAccessReady(game, controller, group, token);
  }
  internal void GrantAccessWithGameUse(string game, string controller, string group, CancellationToken token, NativeLocalGameUseLease gameUse) {
    gameUse.RequireGameScope(game); gameUse.EnsureCurrent(); File.WriteAllText(Grant(game, controller, group), group);
  }
  private string Grant(string game, string controller, string group) { return Path.Combine(store, "grant-" + NativeUpdateBootstrapCatalog.Hash(Encoding.UTF8.GetBytes(game + "\n" + controller + "\n" + group))); }
  public void Dispose() {}
}
}
