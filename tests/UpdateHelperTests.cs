/*
 * Exercises the update helper: a parent handoff, argument parsing, a package edited after
 * validation, a rolled-back and an expired paired apply, and a one-use maintenance ticket.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static DoomsDay.Native.GamePreparationTests;

namespace DoomsDay.Native {
public sealed class UpdateHelperTests {
  static string Helper(string root) { return Path.Combine(root, "native-launch", "DoomsDay.Native.UpdateHelper.exe"); }
  /// <summary>
  /// Double quotes are written as single quotes and swapped at the end. Negative minutes give a
  /// ticket that is already expired.
  /// </summary>
  static string Ticket(string json, int minutes) { var path = Path.Combine(Temp(), "ticket"); File.WriteAllText(path, (json + "'expires': '" + DateTime.UtcNow.AddMinutes(minutes).ToString("o") + "'}").Replace('\'', '"')); return path; }

  [Fact]
  public void HelperAppliesThePackageOnceItsOwnControllerExited() {
    // The new controller is the old one plus a zero byte, so its hash differs.
    var root = Package(); var package = Temp(); var controller = File.ReadAllBytes(Path.Combine(root, "DoomsDayController.exe")).Concat(new byte[1]).ToArray();
    File.WriteAllBytes(Path.Combine(package, "DoomsDayController.exe"), controller); File.WriteAllText(Path.Combine(package, "new.txt"), "new");
    // A shell loop plays the controller: it runs until the ready file appears, then exits.
    using (var parent = Process.Start(new ProcessStartInfo("sh", "-c \"while [ ! -e $0 ]; do sleep 0.1; done\" " + Path.Combine(root, "DoomsDay.Native.Update.ready")) { UseShellExecute = false })) {
      // A start time of 1 does not match the shell's, so the parent is refused and the helper
      // exits 1.
      Assert.Equal(1, Run(Helper(root), "--update-parent " + parent.Id + " 1 " + package + " " + root));
      // The real start time as a UTC FILETIME passes, and the helper commits once the shell exits.
      Assert.Equal(0, Run(Helper(root), "--update-parent " + parent.Id + " " + parent.StartTime.ToUniversalTime().ToFileTimeUtc() + " " + package + " " + root));
    }
    Assert.Equal(controller, File.ReadAllBytes(Path.Combine(root, "DoomsDayController.exe"))); Assert.Equal("new", File.ReadAllText(Path.Combine(root, "new.txt")));
    // No lock, ready or backup file remains, and the package folder is gone.
    Assert.Empty(Directory.GetFileSystemEntries(root, "DoomsDay.Native.Update.*")); Assert.False(Directory.Exists(package));
    // The relaunched controller, finding no settings.json, logged a preparation failure, which
    // shows it was started.
    Assert.Contains("GAME_PREPARATION_FAILED", File.ReadAllText(Path.Combine(root, "manager.log")));
  }

  /// <summary>
  /// A wrong flag, a non-numeric id and a relative package path each give null.
  /// </summary>
  [Theory]
  [InlineData("--entry-parent 1 2 /p /r")]
  [InlineData("--update-parent x 2 /p /r")]
  [InlineData("--update-parent 1 2 p /r")]
  public void ParseRefuses(string args) { Assert.Null(WindowsNativeUpdateInvocation.Parse(args.Split(' '))); }

  [Fact]
  public void PackageChangedAfterValidationIsNotApplied() {
    var root = Temp(); var package = Temp(); File.WriteAllText(Path.Combine(package, "DoomsDayController.exe"), "new");
    var plan = new NativeUpdateHandoffPlan(new ValidatedNativeUpdatePackage(package), root);
    using (var platform = new NativeCloudPairedHandoffPlatform(new WindowsNativeUpdateHandoffPlatform(new RuntimeClock()), new NativeCloudPairedUpdate(plan, new RuntimeClock()), plan)) {
      // The package changes after hashing while the lock is held. Apply must throw, and root must
      // end empty, lock file included.
      platform.AcquireInstallationMutex(plan, CancellationToken.None); File.WriteAllText(Path.Combine(package, "DoomsDayController.exe"), "changed");
      Assert.Throws<InvalidOperationException>(() => platform.Apply(plan.Package, root, new NativeUpdateParentDrainProof(new NativeControllerProcessIdentity(int.MaxValue, 0)), CancellationToken.None));
    }
    Assert.Empty(Directory.GetFileSystemEntries(root));
  }

  [Fact]
  public void PairedApplyRollsBackAFailedCopyAndRefusesAnExpiredTicket() {
    var root = Package(); var package = Temp(); var original = File.ReadAllBytes(Path.Combine(root, "DoomsDayController.exe"));
    // A folder named taken in the root blocks writing the package file of that name after the
    // controller was written, which forces a rollback.
    File.WriteAllText(Path.Combine(package, "DoomsDayController.exe"), "new"); File.WriteAllText(Path.Combine(package, "taken"), "file"); Directory.CreateDirectory(Path.Combine(root, "taken"));
    var ticket = "{'package': '" + package + "', 'root': '" + root + "', ";
    Assert.Equal(3, Run(Helper(root), "--paired-apply-ticket " + Ticket(ticket, 5)));
    Assert.Equal(original, File.ReadAllBytes(Path.Combine(root, "DoomsDayController.exe"))); Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "taken")));
    Assert.Empty(Directory.GetFileSystemEntries(root, "DoomsDay.Native.Update.*"));
    // The same ticket content with an expiry in the past exits 2.
    Assert.Equal(2, Run(Helper(root), "--paired-apply-ticket " + Ticket(ticket, -5)));
  }

  [Fact]
  public void MaintenanceClearsTheCacheByAOneUseTicketAndNotWhenExpired() {
    var cache = Temp(); Directory.CreateDirectory(Path.Combine(cache, "sub", "deep")); File.WriteAllText(Path.Combine(cache, "a"), "a"); File.WriteAllText(Path.Combine(cache, "sub", "deep", "b"), "b");
    // An expired ticket exits 3 and leaves a and sub in place.
    Assert.Equal(3, Run(Helper(Out), "--maintenance-ticket " + Ticket("{'cache': '" + cache + "', ", -5)));
    Assert.Equal(2, Directory.GetFileSystemEntries(cache).Length);
    var ticket = Ticket("{'cache': '" + cache + "', ", 5);
    Assert.Equal(0, Run(Helper(Out), "--maintenance-ticket " + ticket)); Assert.Empty(Directory.GetFileSystemEntries(cache)); Assert.True(Directory.Exists(cache));
    // The valid run deleted the ticket, so reusing it fails with 1.
    Assert.Equal(1, Run(Helper(Out), "--maintenance-ticket " + ticket));
  }
}
}
