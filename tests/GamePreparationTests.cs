/*
 * Runs the built programs under mono from a private copy of the output folder and checks exit
 * codes, manager.log lines and game folder contents. Two tests drive setup and the bootstrap
 * catalog in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace DoomsDay.Native {
public sealed class GamePreparationTests {
  /// <summary>
  /// The built programs sit in the folder two levels above the test's base directory.
  /// </summary>
  internal static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));
  /// <summary>
  /// One data folder serves the whole class and is passed to every run as XDG_DATA_HOME.
  /// </summary>
  static readonly string Data = Temp();
  internal static string Temp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dsd-" + Guid.NewGuid().ToString("N"))).FullName; }
  internal static string Package() {
    var root = Temp();
    // Each file keeps its path relative to Out, so every test gets its own root and manager.log.
    foreach (var file in Directory.GetFiles(Out, "*", SearchOption.AllDirectories)) { Directory.CreateDirectory(Path.GetDirectoryName(root + file.Substring(Out.Length))); File.Copy(file, root + file.Substring(Out.Length)); }
    return root;
  }
  // What it starts shares its error stream: reading that to the end waits for them too.
  internal static int Run(string exe, string arguments) {
    var info = new ProcessStartInfo("mono", exe + " " + arguments) { UseShellExecute = false, RedirectStandardError = true };
    info.EnvironmentVariables.Remove("DISPLAY"); info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
    // Both waits are capped at 60 seconds, and a timeout fails the assertion.
    using (var process = Process.Start(info)) { Assert.True(process.StandardError.ReadToEndAsync().Wait(60000) && process.WaitForExit(60000)); return process.ExitCode; }
  }
  static string Game(string root) {
    // The fake Doomsday.exe holds its own folder path as text, and settings.json points at that
    // folder.
    var game = Temp(); File.WriteAllText(Path.Combine(game, "Doomsday.exe"), game);
    File.WriteAllText(Path.Combine(root, "settings.json"), "{\"gameDirectory\": \"" + game + "\"}"); return game;
  }
  static string Launch(string root) { return Path.Combine(root, "native-launch", "DoomsDay.Native.Launch.exe"); }
  /// <summary>
  /// File paths are joined with their write ticks, so an equal string means no file was added,
  /// removed or rewritten.
  /// </summary>
  static string Stamps(string game) { return string.Join("|", Directory.GetFiles(game, "*", SearchOption.AllDirectories).Select(file => file + File.GetLastWriteTimeUtc(file).Ticks)); }

  [Fact]
  public void ControllerHandsOverToLaunchWhichPreparesTheGameOnce() {
    var root = Package(); var log = Path.Combine(root, "manager.log"); var controller = Path.Combine(root, "DoomsDayController.exe");
    // An extra argument makes the controller exit 1 and log an entry failure.
    Assert.Equal(1, Run(controller, "extra")); Assert.Contains("EXE_ENTRY_FAILED exceptionType=System.ArgumentException", File.ReadAllText(log));
    // Without settings.json the controller still exits 0, but preparation logs
    // FileNotFoundException.
    Assert.Equal(0, Run(controller, "")); Assert.Contains("GAME_PREPARATION_FAILED exceptionType=System.IO.FileNotFoundException", File.ReadAllText(log));
    var game = Game(root);
    // Seven files: Doomsday.exe plus six added by preparation, among them a plug-in identical to
    // the root's BackgroundControl.dll.
    Assert.Equal(0, Run(controller, "")); Assert.Equal(7, Directory.GetFiles(game, "*", SearchOption.AllDirectories).Length);
    Assert.Equal(File.ReadAllBytes(Path.Combine(root, "BackgroundControl.dll")), File.ReadAllBytes(Path.Combine(game, "BepInEx", "plugins", "BackgroundControl.dll")));
    var stamps = Stamps(game);
    // A second launch finds the game ready and touches nothing; with only one number the launch
    // exits 2.
    Assert.Equal(0, Run(Launch(root), "--entry-parent 1 2")); Assert.Equal(stamps, Stamps(game));
    Assert.Equal(2, Run(Launch(root), "--entry-parent 1"));
  }

  [Fact]
  public void PluginThatDiffersFromTheArchiveIsRefusedBeforeAnyWrite() {
    var root = Package(); var game = Game(root);
    // The plug-in is replaced by unrelated bytes, so verification fails with nothing written and
    // only Doomsday.exe left.
    File.Copy(Path.Combine(root, "DoomsDayController.exe"), Path.Combine(root, "BackgroundControl.dll"), true);
    Assert.Equal(1, Run(Launch(root), "--entry-parent 1 2"));
    Assert.Contains("exceptionType=System.IO.InvalidDataException stage=VerifyPlugin mayHaveChanged=False", File.ReadAllText(Path.Combine(root, "manager.log")));
    Assert.Single(Directory.GetFiles(game, "*", SearchOption.AllDirectories));
  }

  [Fact]
  public void GameSettingChangedDuringPrepareStopsTheWrites() {
    var root = Package(); var game = Game(root); var first = Path.Combine(game, ".doorstop_version");
    var launch = Assembly.LoadFile(Launch(Out));
    // The callback points settings.json at a new game folder once .doorstop_version has content,
    // so the setting changes mid-write. Setup must then stop at WriteRuntimeFile with two files in
    // the folder.
    var setup = new WindowsGameInstallationSetup(new ProfilePaths(root), game, () => { if (File.Exists(first) && new FileInfo(first).Length > 0) Game(root); },
      null, () => launch.GetManifestResourceStream("DoomsDay.GameBootstrap.Archive"), () => new GameBootstrapCatalog(() => launch.GetManifestResourceStream("DoomsDay.GameBootstrap.Manifest")));
    Assert.Throws<SettingsConflictException>(() => setup.Prepare(CancellationToken.None));
    Assert.True(setup.MayHaveChanged); Assert.Equal(WindowsGamePreparationStage.WriteRuntimeFile, setup.Stage); Assert.Equal(2, Directory.GetFiles(game).Length);
  }

  [Theory]
  [InlineData("BepInEx/core/../../escape.dll|BepInEx/plugins/BackgroundControl.dll")]
  [InlineData("BepInEx/core/a.dll|BepInEx/core/A.dll|BepInEx/plugins/BackgroundControl.dll")]
  [InlineData("BepInEx/core/a.dll|BepInEx/config/BepInEx.cfg")]
  public void CatalogRefusesManifest(string files) {
    // Each manifest lists the three root files plus one case: a path climbing out with "..", two
    // paths differing only in case, or no BackgroundControl.dll plug-in. The catalog must refuse
    // all three.
    var hash = new string('a', 64);
    var manifest = "{\"zipSha256\":\"" + hash + "\",\"files\":[" + string.Join(",", ("winhttp.dll|doorstop_config.ini|.doorstop_version|" + files).Split('|').Select(path => "{\"path\":\"" + path + "\",\"sha256\":\"" + hash + "\",\"length\":1}")) + "]}";
    Assert.Throws<InvalidDataException>(() => new GameBootstrapCatalog(() => new MemoryStream(Encoding.UTF8.GetBytes(manifest))));
  }
}
}
