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
  internal static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));
  internal static string Temp() { var path = Path.Combine(Path.GetTempPath(), "dsd-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
  internal static string Package() {
    var root = Temp();
    foreach (var file in Directory.GetFiles(Out, "*", SearchOption.AllDirectories)) { var target = root + file.Substring(Out.Length); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target); }
    return root;
  }
  internal static int Run(string exe, string arguments, string data) {
    var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardError = true };
    info.EnvironmentVariables.Remove("DISPLAY"); info.EnvironmentVariables["XDG_DATA_HOME"] = data;
    // The programs it starts share its error stream: reading to the end waits for them too.
    using (var process = Process.Start(info)) { Assert.True(process.StandardError.ReadToEndAsync().Wait(60000) && process.WaitForExit(60000)); return process.ExitCode; }
  }
  static string Game(string root) {
    var game = Temp(); File.WriteAllText(Path.Combine(game, "Doomsday.exe"), "game");
    File.WriteAllText(Path.Combine(root, "settings.json"), "{\"gameDirectory\": \"" + game + "\"}"); return game;
  }
  static string Stamps(string game) { return string.Join("|", Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(file => file).Select(file => file + File.GetLastWriteTimeUtc(file).Ticks)); }

  [Fact]
  public void ControllerHandsOverToLaunchWhichPreparesTheGameOnce() {
    var root = Package(); var data = Temp(); var log = Path.Combine(root, "manager.log"); var controller = Path.Combine(root, "DoomsDayController.exe");
    Assert.Equal(1, Run(controller, "extra", data));
    Assert.Contains("EXE_ENTRY_FAILED exceptionType=System.ArgumentException", File.ReadAllText(log));
    Assert.Equal(0, Run(controller, "", data));
    Assert.Contains("GAME_PREPARATION_FAILED exceptionType=System.IO.FileNotFoundException", File.ReadAllText(log));
    var game = Game(root);
    Assert.Equal(0, Run(controller, "", data));
    Assert.Equal(7, Directory.GetFiles(game, "*", SearchOption.AllDirectories).Length);
    Assert.Equal(File.ReadAllBytes(Path.Combine(root, "BackgroundControl.dll")), File.ReadAllBytes(Path.Combine(game, "BepInEx", "plugins", "BackgroundControl.dll")));
    var stamps = Stamps(game);
    Assert.Equal(0, Run(Path.Combine(root, "native-launch", "DoomsDay.Native.Launch.exe"), "--entry-parent 1 2", data));
    Assert.Equal(stamps, Stamps(game));
    Assert.Equal(2, Run(Path.Combine(root, "native-launch", "DoomsDay.Native.Launch.exe"), "--entry-parent 1", data));
  }

  [Fact]
  public void PluginThatDiffersFromTheArchiveIsRefusedBeforeAnyWrite() {
    var root = Package(); var game = Game(root);
    File.Copy(Path.Combine(root, "DoomsDayController.exe"), Path.Combine(root, "BackgroundControl.dll"), true);
    Assert.Equal(1, Run(Path.Combine(root, "native-launch", "DoomsDay.Native.Launch.exe"), "--entry-parent 1 2", Temp()));
    Assert.Contains("exceptionType=System.IO.InvalidDataException stage=VerifyPlugin mayHaveChanged=False", File.ReadAllText(Path.Combine(root, "manager.log")));
    Assert.Single(Directory.GetFiles(game, "*", SearchOption.AllDirectories));
  }

  [Fact]
  public void GameSettingChangedDuringPrepareStopsTheWrites() {
    var root = Package(); var game = Game(root); var other = Temp(); File.WriteAllText(Path.Combine(other, "Doomsday.exe"), "other");
    var launch = Assembly.LoadFile(Path.Combine(Out, "native-launch", "DoomsDay.Native.Launch.exe"));
    var paths = new ProfilePaths(root);
    var setup = new WindowsGameInstallationSetup(paths, game, () => { if (File.Exists(Path.Combine(game, ".doorstop_version")) && new FileInfo(Path.Combine(game, ".doorstop_version")).Length > 0) File.WriteAllText(Path.Combine(root, "settings.json"), "{\"gameDirectory\": \"" + other + "\"}"); },
      null, () => launch.GetManifestResourceStream("DoomsDay.GameBootstrap.Archive"), () => new GameBootstrapCatalog(() => launch.GetManifestResourceStream("DoomsDay.GameBootstrap.Manifest")));
    Assert.Throws<SettingsConflictException>(() => setup.Prepare(CancellationToken.None));
    Assert.True(setup.MayHaveChanged); Assert.Equal(WindowsGamePreparationStage.WriteRuntimeFile, setup.Stage);
    Assert.Equal(2, Directory.GetFiles(game).Length);
  }

  [Theory]
  [InlineData("winhttp.dll|doorstop_config.ini|.doorstop_version|BepInEx/core/../../escape.dll|BepInEx/plugins/BackgroundControl.dll")]
  [InlineData("winhttp.dll|doorstop_config.ini|.doorstop_version|BepInEx/core/a.dll|BepInEx/core/A.dll|BepInEx/plugins/BackgroundControl.dll")]
  [InlineData("winhttp.dll|doorstop_config.ini|.doorstop_version|BepInEx/core/a.dll|BepInEx/config/BepInEx.cfg")]
  public void CatalogRefusesManifest(string files) {
    var hash = new string('a', 64);
    var manifest = "{\"zipSha256\":\"" + hash + "\",\"files\":[" + string.Join(",", files.Split('|').Select(path => "{\"path\":\"" + path + "\",\"sha256\":\"" + hash + "\",\"length\":1}")) + "]}";
    Assert.Throws<InvalidDataException>(() => new GameBootstrapCatalog(() => new MemoryStream(Encoding.UTF8.GetBytes(manifest))));
  }
}
}
