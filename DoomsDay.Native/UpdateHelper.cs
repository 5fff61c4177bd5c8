/*
 * Entry point of the helper process, which dispatches on the first argument. A maintenance ticket
 * runs the maintenance workflow, a paired-apply ticket runs the elevated paired apply, and any
 * other arguments are parsed as a paired update workflow. Each path turns its outcome into an exit
 * code. A NativeLocalRetirementFailure or a failed workflow shutdown goes to
 * NativeUpdateRetirementGuard.Hold instead of a normal exit.
 */
using System;
using System.Threading;
using DoomsDay.Native;

internal static class Program {
  [STAThread]
  static int Main(string[] args) {
    if (args != null && args.Length > 0 && args[0] == "--maintenance-ticket") return Maintenance(args);
    if (args != null && args.Length > 0 && args[0] == "--paired-apply-ticket") {
      // Any exception other than a retirement failure exits with 1.
      try { return NativePairedElevation.Execute(args); }
      catch (NativeLocalRetirementFailure failure) { return NativeUpdateRetirementGuard.Hold(failure, "更新的清理或回復尚未確認完成。已保留原程序、更新包與備份，不會啟動另一個主控。請保留此程序供診斷。", "主控更新安全交接"); }
      catch { return 1; }
    }
    WindowsNativeUpdateHelperWorkflow workflow = null;
    var exit = 1;
    try {
      var invocation = WindowsNativeUpdateInvocation.Parse(args);
      if (invocation == null) return 2;
      workflow = WindowsNativeUpdateHelperWorkflow.CreatePaired(invocation, new RuntimeClock());
      var result = workflow.ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
      if (result.Outcome == NativeUpdateHelperOutcome.RetirementUnknown) return NativeUpdateRetirementGuard.Hold(workflow, "更新的清理或回復尚未確認完成。已保留原程序、更新包與備份，不會啟動另一個主控。請保留此程序供診斷。", "主控更新安全交接");
      // A deferred stage cleanup gives 4 whatever the outcome; otherwise the two restart-requested
      // outcomes give 0 and every other outcome gives 3, while an unparseable invocation has
      // already returned 2.
      exit = result.StageCleanupDeferred ? 4 : result.Outcome == NativeUpdateHelperOutcome.UpdatedRestartRequested || result.Outcome == NativeUpdateHelperOutcome.RolledBackRestartRequested ? 0 : 3;
    } catch { exit = 1;
    } finally { if (workflow != null) { try { workflow.Dispose(); workflow.Completion.GetAwaiter().GetResult(); } catch { exit = 5; } } }
    return exit;
  }
  static int Maintenance(string[] args) {
    WindowsNativeMaintenanceHelperWorkflow workflow = null;
    var exit = 1;
    object held = null;
    try {
      var invocation = WindowsNativeMaintenanceInvocation.Parse(args);
      workflow = new WindowsNativeMaintenanceHelperWorkflow(invocation, new RuntimeClock());
      // The outcome's exit code comes from WindowsNativeMaintenanceExitCode.
      exit = WindowsNativeMaintenanceExitCode.ForOutcome(workflow.ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult().Outcome);
    } catch (NativeLocalRetirementFailure retirement) { held = retirement; exit = 5;
    } catch { exit = 1;
    } finally { if (workflow != null) { try { workflow.Dispose(); workflow.Completion.GetAwaiter().GetResult(); } catch (Exception failure) { held = failure; exit = 5; } } }
    // held carries either the retirement failure or a shutdown failure, and a shutdown failure
    // replaces an earlier one. The workflow and the failure are passed together to Hold.
    if (held != null) return NativeUpdateRetirementGuard.Hold(new[] { workflow, held }, "維護作業的清理尚未確認完成。已保留原程序與安全限制，不會顯示清除完成。請保留此程序供診斷。", "素材快取維護安全交接");
    return exit;
  }
}
