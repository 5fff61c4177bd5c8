/*
 * Wraps the Windows handoff platform so that the apply step runs the paired cloud update, while
 * the other operations pass straight to the inner platform. AcquireInstallationMutex may succeed
 * only once, and the lease it returns is kept. Apply checks that the package and root match the
 * plan and that both the kept lease and the caller's proof are still exclusive. It then releases
 * the kept lease and delegates to the paired update. A retirement failure from that update is
 * remembered so that Completion faults as well.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DoomsDay.Native {
sealed class NativeCloudPairedHandoffPlatform : INativeUpdateHandoffPlatform, IDisposable {
  private readonly WindowsNativeUpdateHandoffPlatform inner;
  private readonly NativeCloudPairedUpdate paired;
  private readonly NativeUpdateHandoffPlan plan;
  private INativeUpdateExclusiveLease acceptedLease;
  private Exception retainedUnknown;
  internal NativeCloudPairedHandoffPlatform(WindowsNativeUpdateHandoffPlatform inner, NativeCloudPairedUpdate paired, NativeUpdateHandoffPlan plan) { this.inner = inner ?? throw new ArgumentNullException("inner"); this.paired = paired ?? throw new ArgumentNullException("paired"); this.plan = plan; }
  public Task Completion { get {
      // WhenAll with the stored exception makes Completion fault once the inner task finishes,
      // even if the inner task succeeded, so anyone awaiting it sees the retirement failure.
      if (retainedUnknown != null) return Task.WhenAll(inner.Completion, Task.FromException(retainedUnknown));
      return inner.Completion;
    } }
  public INativeUpdateReplacementLauncher ReplacementLauncher { get { return inner.ReplacementLauncher; } }
  public INativeUpdateCapturedParent CaptureParent(NativeControllerProcessIdentity value) { return inner.CaptureParent(value); }
  public void PublishReady(NativeUpdateHandoffPlan value) { inner.PublishReady(value); }
  public Task<NativeUpdateParentDrainProof> WaitForDrainSuccessAsync(NativeUpdateHandoffPlan value, CancellationToken token) { return inner.WaitForDrainSuccessAsync(value, token); }
  public INativeUpdateExclusiveLease AcquireInstallationMutex(NativeUpdateHandoffPlan value, CancellationToken token) {
    // The field is never cleared, so a second call throws even after Apply has disposed the first
    // lease.
    if (acceptedLease != null) throw new InvalidOperationException("Paired cloud admission is one-use.");
    return acceptedLease = inner.AcquireInstallationMutex(value, token);
  }
  public NativeUpdateTransactionOutcome Apply(ValidatedNativeUpdatePackage package, string root, INativeUpdateInstallLease proof, CancellationToken token) {
    // The package must be the very object in the plan, not an equal copy, and the root comparison
    // is ordinal and case-sensitive.
    if (!ReferenceEquals(package, plan.Package) || root != plan.InstallationRoot || acceptedLease == null || !acceptedLease.ValidateStillExclusive(package) || proof == null || !proof.ValidateStillExclusive(package))
      throw new InvalidOperationException("Paired cloud apply is not authorized.");
    acceptedLease.Dispose();
    // Only NativeLocalRetirementFailure is retained, and it is still rethrown; other exceptions
    // propagate without affecting Completion.
    try { return paired.Apply(token); } catch (NativeLocalRetirementFailure retirement) { retainedUnknown = retirement; throw; }
  }
  public void Dispose() { inner.Dispose(); GC.KeepAlive(retainedUnknown); }
}
}
