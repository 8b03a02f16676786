using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norviren.net.Tests
{
    /// <summary>
    /// Seeds Rhino's registry layout and plug-in folders in a scratch folder. HKLM lives under
    /// that folder (MONO_REGISTRY_PATH); HKCU is the test host's, so the test command gives it a
    /// scratch HOME.
    /// </summary>
    static class Seed
    {
        public static string Root { get; private set; }

        static Seed()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "norviren-tests-" + Guid.NewGuid(), "registry"));
        }

        /// <summary>Empties both hives and starts a new scratch folder, which becomes the working folder.</summary>
        public static void Reset()
        {
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                hive.DeleteSubKeyTree("Software", false);
            }
            Root = Path.Combine(Path.GetTempPath(), "norviren-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;
        }

        /// <summary>The same path with backslashes, as Windows and the helpers write it.</summary>
        public static string Win(string path) => path.Replace('/', '\\');

        public static void Rhino(int version, bool withExe = true)
        {
            var folder = Path.Combine(Root, $"Rhino {version}");
            Directory.CreateDirectory(Path.Combine(folder, "System"));
            if (withExe)
            {
                File.WriteAllText(Path.Combine(folder, "System", "Rhino.exe"), "");
            }
            using (var key = Registry.LocalMachine.CreateSubKey($@"Software\McNeel\Rhinoceros\{version}.0\Install"))
            {
                key.SetValue("InstallPath", Win(folder) + "\\");
            }
        }

        /// <summary>
        /// Registers a plug-in installed in Plug-ins\&lt;folder&gt;\bin with a toolbar file, and gives
        /// it a load setting. Returns the folder directly under Plug-ins.
        /// </summary>
        public static string PlugIn(RegistryKey hive, int version, Guid id, string name, string organization, string folder = null)
        {
            var pluginFolder = Path.Combine(Root, "Plug-ins", folder ?? name);
            var rhp = Path.Combine(pluginFolder, "bin", name + ".rhp");
            Directory.CreateDirectory(Path.GetDirectoryName(rhp));
            File.WriteAllText(rhp, "");
            File.WriteAllText(Path.Combine(pluginFolder, "bin", name + ".rui"), "");
            using (var key = hive.CreateSubKey($@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins\{id:B}"))
            {
                key.SetValue("Name", name);
                key.SetValue("Organization", organization);
                key.SetValue("FileName", Win(rhp));
                using (var plugIn = key.CreateSubKey("PlugIn"))
                {
                    plugIn.SetValue("FileName", Win(rhp));
                }
            }
            using (var key = hive.CreateSubKey($@"Software\McNeel\Rhinoceros\{version}.0\Global Options\Plug-ins\{id}"))
            {
                key.SetValue("LoadProtection", "2");
            }
            return pluginFolder;
        }

        public static bool HasKey(RegistryKey hive, string name)
        {
            using (var key = hive.OpenSubKey(name))
            {
                return key != null;
            }
        }

        /// <summary>Starts a process whose name contains "Rhino", as the close-Rhino checks look for.</summary>
        public static Process FakeRhino()
        {
            var exe = Path.Combine(Root, "Rhino");
            File.Copy("/bin/sleep", exe);
            return Process.Start(exe, "60");
        }

        /// <summary>Writes an executable shell script.</summary>
        public static void Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }
    }

    /// <summary>
    /// Answers the windows that a job opens: while the job runs, each dialog or message box that
    /// opens on this thread is handed to the answer, and each message box's text (Mono's
    /// msgbox_text) is recorded.
    /// </summary>
    class Dialogs : IDisposable
    {
        public List<string> Messages { get; } = new List<string>();
        readonly Timer timer = new Timer { Interval = 100 };

        public Dialogs(Func<Form, DialogResult> answer)
        {
            timer.Tick += (sender, e) =>
            {
                var forms = new List<Form>();
                foreach (Form form in Application.OpenForms)
                {
                    forms.Add(form);
                }
                foreach (var form in forms)
                {
                    if (!form.Modal || !form.Visible)
                    {
                        continue;
                    }
                    var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Messages.Add((string)text.GetValue(form));
                    }
                    form.DialogResult = answer(form);
                }
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }
}
