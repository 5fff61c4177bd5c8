/*
 * Prepares the game at most once per call. It resolves the game folder, runs setup only if the
 * game is not already ready, and logs any failure to manager.log together with the setup's stage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace DoomsDay.Native {
static class Program {
  static int Main(string[] args) {
    long number;
    // Exits with 2 unless the flag is followed by exactly two unsigned integers.
    if (args.Length != 3 || args[0] != "--entry-parent" || !args.Skip(1).All(value => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number))) return 2;
    // The root is the parent of the exe's folder: "/p/native-launch/" becomes "/p".
    var root = Path.GetDirectoryName(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar));
    WindowsGameInstallationSetup setup = null;
    try {
      var paths = new ProfilePaths(root);
      var game = new GameInstallationCatalog(paths, null).Resolve();
      if (!WindowsGameInstallationSetup.IsReady(paths, game, CancellationToken.None)) (setup = new WindowsGameInstallationSetup(paths, game.Directory, () => NativeUpdatePaths.NoReparse(paths.Root))).Prepare(CancellationToken.None);
      return 0;
    } catch (Exception exception) {
      // Stage is empty and mayHaveChanged is False when the failure came before setup existed; a
      // failed log write is ignored.
      try { File.AppendAllText(Path.Combine(root, "manager.log"), DateTime.UtcNow.ToString("o") + " GAME_PREPARATION_FAILED exceptionType=" + exception.GetType().FullName + " stage=" + setup?.Stage + " mayHaveChanged=" + (setup?.MayHaveChanged ?? false) + Environment.NewLine, new UTF8Encoding(true)); } catch { }
      return 1;
    }
  }
}
}
