/*
 * Starts the companion executable in the package's native-launch folder and passes it this
 * process's id and UTC start time. Before starting it, the code rejects any path that passes
 * through a reparse point and checks the target's assembly name. Any failure is appended to
 * manager.log, shown in a warning dialog, and returned as exit code 1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The base directory ends with a backslash, and trimming it removes that separator from
        // the package root.
        string packageRoot = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(new char[] { '\\' });
        try
        {
            // The program accepts no arguments, so any argument goes to the failure path.
            if (args.Length != 0)
            {
                throw new ArgumentException();
            }
            string launchPath = Path.Combine(packageRoot, "native-launch", "DoomsDay.Native.Launch.exe");
            RequirePlainPath(launchPath);
            // GetAssemblyName throws when the file is not a managed assembly, so that case also
            // ends in the catch block.
            if (!File.Exists(launchPath) || AssemblyName.GetAssemblyName(launchPath).Name != "DoomsDay.Native.Launch")
            {
                throw new InvalidDataException();
            }
            int parentProcessId;
            DateTime parentStartUtc;
            using (Process parent = Process.GetCurrentProcess())
            {
                parentProcessId = parent.Id;
                parentStartUtc = parent.StartTime.ToUniversalTime();
            }
            using (Process launcher = Process.Start(new ProcessStartInfo
            {
                FileName = launchPath,
                Arguments = "--entry-parent " + parentProcessId.ToString(CultureInfo.InvariantCulture) + " " + parentStartUtc.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture),
                WorkingDirectory = packageRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Normal
            }))
            {
                // The launcher is not waited on, and disposing the object only releases its
                // handle.
                if (launcher == null) throw new InvalidOperationException();
            }
            return 0;
        }
        catch (Exception exception)
        {
            // The inner catch stops a logging failure from skipping the dialog and the exit code.
            try { File.AppendAllText(Path.Combine(packageRoot, "manager.log"), DateTime.UtcNow.ToString("o") + " EXE_ENTRY_FAILED exceptionType=" + exception.GetType().FullName + Environment.NewLine, new UTF8Encoding(true)); } catch { }
            MessageBox.Show("主控啟動交接未完成。請保留更新與備份並查看 manager.log。", "原生主控", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    private static void RequirePlainPath(string path)
    {
        // The loop walks from the full path up to the root, where GetDirectoryName returns null.
        // Segments that do not exist are skipped.
        for (string current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0))
            {
                throw new InvalidDataException();
            }
        }
    }
}
