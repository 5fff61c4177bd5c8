/*
 * Replaces an installation with a package folder once the controller that started the helper has
 * exited, and on request clears an asset cache. The package's files are hashed as soon as the plan
 * is built. ExecuteAsync then checks the parent, writes a ready file, polls until the parent
 * exits, takes the lock file and applies. Applying starts this assembly again with a JSON ticket
 * naming the package, root and expiry. NativePairedElevation.Execute backs up each replaced file,
 * copies and verifies it, and rolls everything back on any failure. Afterwards the controller is
 * relaunched and the package folder deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DoomsDay.Native {
sealed class RuntimeClock { internal DateTime UtcNow { get { return DateTime.UtcNow; } } }
sealed class NativeLocalRetirementFailure : Exception { internal NativeLocalRetirementFailure(string message, Exception inner = null) : base(message, inner) {} }
/// <summary>
/// Blocks on a warning box until it is dismissed and keeps held reachable until then. It returns 5,
/// the exit code that Apply treats as unconfirmed cleanup.
/// </summary>
static class NativeUpdateRetirementGuard { internal static int Hold(object held, string message, string title) { MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); GC.KeepAlive(held); return 5; } }
enum NativeUpdateHelperOutcome { UpdatedRestartRequested, RolledBackRestartRequested, RetirementUnknown }
enum NativeUpdateTransactionOutcome { Committed, RolledBack }
sealed class NativeUpdateHelperResult {
  internal readonly NativeUpdateHelperOutcome Outcome; internal readonly bool StageCleanupDeferred;
  internal NativeUpdateHelperResult(NativeUpdateHelperOutcome outcome, bool deferred) { Outcome = outcome; StageCleanupDeferred = deferred; }
}
interface INativeUpdateHandoffPlatform : IDisposable {
  Task Completion { get; }
  INativeUpdateReplacementLauncher ReplacementLauncher { get; }
  INativeUpdateCapturedParent CaptureParent(NativeControllerProcessIdentity value);
  void PublishReady(NativeUpdateHandoffPlan value);
  Task<NativeUpdateParentDrainProof> WaitForDrainSuccessAsync(NativeUpdateHandoffPlan value, CancellationToken token);
  INativeUpdateExclusiveLease AcquireInstallationMutex(NativeUpdateHandoffPlan value, CancellationToken token);
  NativeUpdateTransactionOutcome Apply(ValidatedNativeUpdatePackage package, string root, INativeUpdateInstallLease proof, CancellationToken token);
}
interface INativeUpdateReplacementLauncher { void Launch(string root); }
interface INativeUpdateCapturedParent { bool Running(); }
interface INativeUpdateInstallLease { bool ValidateStillExclusive(ValidatedNativeUpdatePackage package); }
interface INativeUpdateExclusiveLease : INativeUpdateInstallLease, IDisposable {}
sealed class NativeControllerProcessIdentity : INativeUpdateCapturedParent {
  /// <summary>
  /// start is a UTC FILETIME value in 100-nanosecond ticks, as passed on the command line.
  /// </summary>
  private readonly int id; private readonly long start;
  internal NativeControllerProcessIdentity(int id, long start) { this.id = id; this.start = start; }
  // Mono derives the start time from the uptime: two reads differ by milliseconds.
  public bool Running() {
    // Counts as running only if the id exists and its start time lies within one second
    // (10,000,000 ticks) of the recorded one. A reused id with another start therefore reads as
    // exited, while a 20 ms drift of 200,000 ticks still matches. Any lookup failure counts as not
    // running.
    try { using (var process = Process.GetProcessById(id)) return Math.Abs(process.StartTime.ToUniversalTime().ToFileTimeUtc() - start) < TimeSpan.TicksPerSecond; }
    catch (Exception) { return false; }
  }
}
sealed class WindowsNativeUpdateInvocation {
  internal readonly NativeControllerProcessIdentity Parent; internal readonly string Package, InstallationRoot;
  private WindowsNativeUpdateInvocation(NativeControllerProcessIdentity parent, string package, string root) { Parent = parent; Package = package; InstallationRoot = root; }
  internal static WindowsNativeUpdateInvocation Parse(string[] args) {
    int id; long start;
    // NumberStyles.None accepts digits only, with no sign or spaces, and package and root must be
    // rooted. Any miss gives null rather than an exception.
    if (args.Length != 5 || args[0] != "--update-parent" || !int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out id) ||
      !long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out start) || !Path.IsPathRooted(args[3]) || !Path.IsPathRooted(args[4])) return null;
    return new WindowsNativeUpdateInvocation(new NativeControllerProcessIdentity(id, start), args[3], args[4]);
  }
}
sealed class ValidatedNativeUpdatePackage {
  internal readonly string Folder; internal readonly Dictionary<string, string> Files;
  internal ValidatedNativeUpdatePackage(string folder) {
    // The hashes are taken here, so this snapshot is what Unchanged and the copy are later held
    // to. A package without a top-level DoomsDayController.exe is refused.
    Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar); Files = Scan(Folder);
    if (!Files.ContainsKey("DoomsDayController.exe")) throw new InvalidDataException("No DoomsDayController.exe.");
  }
  /// <summary>
  /// Equal counts with every current name and hash present in the snapshot means the same set. Any
  /// scan failure, such as a vanished folder or a reparse point, reads as changed.
  /// </summary>
  internal bool Unchanged() { try { var now = Scan(Folder); return now.Count == Files.Count && !now.Except(Files).Any(); } catch (Exception) { return false; } }
  private static Dictionary<string, string> Scan(string folder) {
    NativeUpdatePaths.NoReparse(folder); var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var entry in Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)) {
      var attributes = File.GetAttributes(entry);
      if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point: " + entry);
      // Keys are paths relative to the folder: folder "/tmp/p" and entry "/tmp/p/sub/a.dll" give
      // "sub/a.dll". Folders get no key of their own, but their files are listed.
      if ((attributes & FileAttributes.Directory) == 0) files.Add(entry.Substring(folder.Length + 1), NativeUpdatePaths.FileHash(entry, CancellationToken.None));
    }
    return files;
  }
}
sealed class NativeUpdateHandoffPlan {
  internal readonly ValidatedNativeUpdatePackage Package; internal readonly string InstallationRoot;
  internal NativeUpdateHandoffPlan(ValidatedNativeUpdatePackage package, string root) { Package = package; InstallationRoot = Path.GetFullPath(root); }
}
sealed class NativeUpdateParentDrainProof : INativeUpdateInstallLease {
  private readonly INativeUpdateCapturedParent parent;
  internal NativeUpdateParentDrainProof(INativeUpdateCapturedParent parent) { this.parent = parent; }
  /// <summary>
  /// This is evaluated on each call, so the proof lapses if the parent is seen running again or the
  /// package changes.
  /// </summary>
  public bool ValidateStillExclusive(ValidatedNativeUpdatePackage package) { return !parent.Running() && package.Unchanged(); }
}
sealed class NativeUpdateInstallationLock : INativeUpdateExclusiveLease {
  private readonly string path; private FileStream stream;
  /// <summary>
  /// CreateNew fails if the lock file already exists, so only one holder can own the root at a
  /// time.
  /// </summary>
  internal NativeUpdateInstallationLock(string root) { NativeUpdatePaths.NoReparse(root); stream = new FileStream(path = Path.Combine(root, "DoomsDay.Native.Update.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None); }
  public bool ValidateStillExclusive(ValidatedNativeUpdatePackage package) { return stream != null && File.Exists(path) && package.Unchanged(); }
  /// <summary>
  /// A second call does nothing, and the file is deleted only after its stream is closed.
  /// </summary>
  public void Dispose() { if (stream == null) return; stream.Dispose(); stream = null; File.Delete(path); }
}
sealed class WindowsNativeUpdateHandoffPlatform : INativeUpdateReplacementLauncher, IDisposable {
  private readonly RuntimeClock clock; private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
  private INativeUpdateCapturedParent parent; private string ready; private NativeUpdateInstallationLock mutex;
  internal WindowsNativeUpdateHandoffPlatform(RuntimeClock clock) { this.clock = clock; }
  public Task Completion { get { return completion.Task; } }
  public INativeUpdateReplacementLauncher ReplacementLauncher { get { return this; } }
  /// <summary>
  /// Throws at once when no process has that id and start time; this is how a wrong start argument
  /// fails.
  /// </summary>
  public INativeUpdateCapturedParent CaptureParent(NativeControllerProcessIdentity value) { if (!value.Running()) throw new InvalidOperationException("Not the named controller."); return parent = value; }
  /// <summary>
  /// The empty ready file signals the parent to drain and exit; Dispose deletes it.
  /// </summary>
  public void PublishReady(NativeUpdateHandoffPlan value) { File.WriteAllText(ready = Path.Combine(value.InstallationRoot, "DoomsDay.Native.Update.ready"), ""); }
  public async Task<NativeUpdateParentDrainProof> WaitForDrainSuccessAsync(NativeUpdateHandoffPlan value, CancellationToken token) {
    // Polls every 100 ms for up to two minutes from the first check. CaptureParent must run first,
    // or parent is null. Cancelling makes Task.Delay throw.
    for (var deadline = clock.UtcNow.AddMinutes(2); parent.Running(); await Task.Delay(100, token)) if (clock.UtcNow > deadline) throw new TimeoutException();
    return new NativeUpdateParentDrainProof(parent);
  }
  public INativeUpdateExclusiveLease AcquireInstallationMutex(NativeUpdateHandoffPlan value, CancellationToken token) { return mutex = new NativeUpdateInstallationLock(value.InstallationRoot); }
  public void Launch(string root) { Process.Start(new ProcessStartInfo(Path.Combine(root, "DoomsDayController.exe")) { WorkingDirectory = root, UseShellExecute = false }).Dispose(); }
  /// <summary>
  /// The lock is released, the ready file deleted and Completion set, in that order. A failure is
  /// placed on Completion instead of being thrown.
  /// </summary>
  public void Dispose() { try { mutex?.Dispose(); if (ready != null) File.Delete(ready); completion.TrySetResult(true); } catch (Exception failure) { completion.TrySetException(failure); } }
}
sealed class WindowsNativeUpdateHelperWorkflow : IDisposable {
  private readonly NativeControllerProcessIdentity parent; private readonly NativeUpdateHandoffPlan plan; private readonly INativeUpdateHandoffPlatform platform;
  private WindowsNativeUpdateHelperWorkflow(NativeControllerProcessIdentity parent, NativeUpdateHandoffPlan plan, INativeUpdateHandoffPlatform platform) { this.parent = parent; this.plan = plan; this.platform = platform; }
  internal static WindowsNativeUpdateHelperWorkflow CreatePaired(WindowsNativeUpdateInvocation invocation, RuntimeClock clock) {
    var plan = new NativeUpdateHandoffPlan(new ValidatedNativeUpdatePackage(invocation.Package), invocation.InstallationRoot);
    // The package is hashed here, before the parent is checked, so a package without a controller
    // fails before any ready file is written.
    return new WindowsNativeUpdateHelperWorkflow(invocation.Parent, plan, new NativeCloudPairedHandoffPlatform(new WindowsNativeUpdateHandoffPlatform(clock), new NativeCloudPairedUpdate(plan, clock), plan));
  }
  internal Task Completion { get { return platform.Completion; } }
  /// <summary>
  /// The parent is captured before the ready file asks it to exit, and the lock is taken only after
  /// the parent has drained.
  /// </summary>
  internal async Task<NativeUpdateHelperResult> ExecuteAsync(CancellationToken token) {
    platform.CaptureParent(parent); platform.PublishReady(plan);
    var proof = await platform.WaitForDrainSuccessAsync(plan, token);
    NativeUpdateTransactionOutcome outcome;
    // The lock is held only around Apply. An unconfirmed cleanup returns RetirementUnknown without
    // relaunching the controller, while other exceptions propagate.
    try { using (platform.AcquireInstallationMutex(plan, token)) outcome = platform.Apply(plan.Package, plan.InstallationRoot, proof, token); }
    catch (NativeLocalRetirementFailure) { return new NativeUpdateHelperResult(NativeUpdateHelperOutcome.RetirementUnknown, false); }
    platform.ReplacementLauncher.Launch(plan.InstallationRoot);
    var deferred = false;
    // A package folder that cannot be deleted is reported as deferred rather than failing the
    // update.
    try { Directory.Delete(plan.Package.Folder, true); } catch (Exception) { deferred = true; }
    return new NativeUpdateHelperResult(outcome == NativeUpdateTransactionOutcome.Committed ? NativeUpdateHelperOutcome.UpdatedRestartRequested : NativeUpdateHelperOutcome.RolledBackRestartRequested, deferred);
  }
  public void Dispose() { platform.Dispose(); }
}
sealed class NativeCloudPairedUpdate {
  private readonly NativeUpdateHandoffPlan plan; private readonly RuntimeClock clock;
  internal NativeCloudPairedUpdate(NativeUpdateHandoffPlan plan, RuntimeClock clock) { this.plan = plan; this.clock = clock; }
  // The elevated step on Windows; here a plain start of this same exe.
  internal NativeUpdateTransactionOutcome Apply(CancellationToken token) {
    var ticket = Path.GetTempFileName();
    try {
      File.WriteAllText(ticket, new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "package", plan.Package.Folder }, { "root", plan.InstallationRoot }, { "expires", clock.UtcNow.AddMinutes(5).ToString("o") } }));
      using (var elevated = Process.Start(new ProcessStartInfo(typeof(NativeCloudPairedUpdate).Assembly.Location, "--paired-apply-ticket \"" + ticket + "\"") { UseShellExecute = false })) {
        elevated.WaitForExit();
        // Exit 0 means committed and 3 means rolled back. Exit 5 raises a retirement failure, and
        // any other code, including 2 for an expired ticket, raises InvalidOperationException. The
        // finally deletes the ticket file in each case.
        if (elevated.ExitCode == 0 || elevated.ExitCode == 3) return elevated.ExitCode == 0 ? NativeUpdateTransactionOutcome.Committed : NativeUpdateTransactionOutcome.RolledBack;
        if (elevated.ExitCode == 5) throw new NativeLocalRetirementFailure("Elevated cleanup unconfirmed.");
        throw new InvalidOperationException("Elevated update failed: " + elevated.ExitCode);
      }
    } finally { File.Delete(ticket); }
  }
}
static class NativePairedElevation {
  internal static Dictionary<string, object> Ticket(string path) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)); }
  /// <summary>
  /// A ticket is expired at or after its expiry instant. A missing key throws rather than counting
  /// as expired.
  /// </summary>
  internal static bool Expired(Dictionary<string, object> ticket, RuntimeClock clock) { return DateTime.Parse((string)ticket["expires"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime() <= clock.UtcNow; }
  internal static int Execute(string[] args) {
    // The ticket path is args[1]; any other argument count passes null, which File.ReadAllText
    // refuses.
    var ticket = Ticket(args.Length == 2 ? args[1] : null);
    if (Expired(ticket, new RuntimeClock())) return 2;
    // The package is hashed again in this process from the ticket's folder, independent of the
    // caller's snapshot.
    var package = new ValidatedNativeUpdatePackage((string)ticket["package"]); var root = Path.GetFullPath((string)ticket["root"]);
    var backup = Path.Combine(root, "DoomsDay.Native.Update.backup"); var written = new List<string>();
    // A leftover backup means an earlier rollback or cleanup did not finish, so the run refuses
    // before taking the lock.
    if (Directory.Exists(backup)) throw new NativeLocalRetirementFailure("An earlier update backup remains.");
    // The lock is created outside the try, so a lock held elsewhere ends the run with an exception
    // rather than exit 3.
    using (var mutex = new NativeUpdateInstallationLock(root)) {
      try {
        // A failed recheck is caught below with nothing written, so it ends as a rollback with
        // exit 3.
        if (!mutex.ValidateStillExclusive(package)) throw new InvalidOperationException();
        foreach (var file in package.Files.OrderBy(file => file.Key, StringComparer.Ordinal)) {
          var target = Path.Combine(root, file.Key); var saved = Path.Combine(backup, file.Key); NativeUpdatePaths.NoReparse(target);
          if (File.Exists(target)) { Directory.CreateDirectory(Path.GetDirectoryName(saved)); File.Copy(target, saved); }
          // The key is recorded before the write so that a partly written file is rolled back too.
          // Example: the root has a folder "taken" and the package has DoomsDayController.exe and
          // "taken". The controller sorts first ("D" before "t") and is written, then writing
          // "taken" fails. The controller is restored from backup, and the folder, being no file,
          // is left alone.
          written.Add(file.Key); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target, File.ReadAllBytes(Path.Combine(package.Folder, file.Key)));
          if (NativeUpdatePaths.FileHash(target, CancellationToken.None) != file.Value) throw new IOException("Not verified: " + file.Key);
        }
      } catch (Exception) {
        // If restoring fails, the backup may stay, and later runs then refuse at the backup check.
        try {
          // Reverse order undoes the latest write first: a saved copy is restored, otherwise the
          // new file is deleted.
          foreach (var key in Enumerable.Reverse(written)) {
            var target = Path.Combine(root, key); var saved = Path.Combine(backup, key);
            if (File.Exists(saved)) File.Copy(saved, target, true); else if (File.Exists(target)) File.Delete(target);
          }
          Remove(backup);
        } catch (Exception failure) { throw new NativeLocalRetirementFailure("The update was not rolled back.", failure); }
        return 3;
      }
      // The files are already in place here; only a backup that cannot be removed turns a commit
      // into a retirement failure.
      try { Remove(backup); } catch (Exception failure) { throw new NativeLocalRetirementFailure("The update backup remains.", failure); }
      return 0;
    }
  }
  private static void Remove(string folder) { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
}
enum WindowsNativeMaintenanceOutcome { Cleared, Expired }
/// <summary>
/// Expired maps to 3, the same code a rolled-back update uses.
/// </summary>
static class WindowsNativeMaintenanceExitCode { internal static int ForOutcome(WindowsNativeMaintenanceOutcome outcome) { return outcome == WindowsNativeMaintenanceOutcome.Cleared ? 0 : 3; } }
sealed class WindowsNativeMaintenanceResult { internal readonly WindowsNativeMaintenanceOutcome Outcome; internal WindowsNativeMaintenanceResult(WindowsNativeMaintenanceOutcome outcome) { Outcome = outcome; } }
sealed class WindowsNativeMaintenanceInvocation {
  internal readonly string Ticket; internal readonly Dictionary<string, object> Values;
  /// <summary>
  /// The ticket is read at construction, so a missing ticket file throws here.
  /// </summary>
  private WindowsNativeMaintenanceInvocation(string ticket) { Values = NativePairedElevation.Ticket(Ticket = ticket); }
  internal static WindowsNativeMaintenanceInvocation Parse(string[] args) { if (args.Length != 2) throw new ArgumentException(); return new WindowsNativeMaintenanceInvocation(args[1]); }
}
sealed class WindowsNativeMaintenanceHelperWorkflow : IDisposable {
  private readonly WindowsNativeMaintenanceInvocation invocation; private readonly RuntimeClock clock; private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
  internal WindowsNativeMaintenanceHelperWorkflow(WindowsNativeMaintenanceInvocation invocation, RuntimeClock clock) { this.invocation = invocation; this.clock = clock; }
  internal Task Completion { get { return completion.Task; } }
  internal Task<WindowsNativeMaintenanceResult> ExecuteAsync(CancellationToken token) {
    if (NativePairedElevation.Expired(invocation.Values, clock)) return Task.FromResult(new WindowsNativeMaintenanceResult(WindowsNativeMaintenanceOutcome.Expired));
    var cache = Path.GetFullPath((string)invocation.Values["cache"]); NativeUpdatePaths.NoReparse(cache);
    try { Clear(cache, token); } catch (Exception failure) { throw new NativeLocalRetirementFailure("The asset cache was not cleared.", failure); }
    // The cache folder itself stays; only its contents must be gone.
    if (Directory.EnumerateFileSystemEntries(cache).Any()) throw new NativeLocalRetirementFailure("The asset cache is not empty.");
    return Task.FromResult(new WindowsNativeMaintenanceResult(WindowsNativeMaintenanceOutcome.Cleared));
  }
  private static void Clear(string folder, CancellationToken token) {
    foreach (var entry in Directory.GetFileSystemEntries(folder)) {
      token.ThrowIfCancellationRequested();
      // Only a plain folder is recursed into and then removed. A reparse point goes to File.Delete
      // like a file, so nothing behind a link is walked.
      if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory) { Clear(entry, token); Directory.Delete(entry); } else File.Delete(entry);
    }
  }
  /// <summary>
  /// Deleting the ticket makes it single use: a later run with the same path fails to read it.
  /// </summary>
  public void Dispose() { try { File.Delete(invocation.Ticket); completion.TrySetResult(true); } catch (Exception failure) { completion.TrySetException(failure); } }
}
}
