/*
 * Runs the setup window as Program does and checks the whole hand-over: each seeded Rhino version
 * is cleaned of this vendor's plug-ins, the packages are installed, and the Norviren.net installer
 * is launched. The constructor resets Seed and puts shell scripts named msiexec.exe and
 * Norviren.net.Installer.exe in place, each appending its command line to calls.log in the working
 * folder, so the order of calls can be read back. RunSetup pumps the message loop until the window
 * closes or shows its Close button, while Dialogs answers the prompts. The remaining tests call
 * RhinoPathHelper directly to check which plug-ins are listed and what cleaning removes.
 */
using Microsoft.Win32;
using Norviren.net.Installer.Helpers;
using Norviren.net.Tests;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Norviren.net.Win.Installer.Tests
{
    public class SetupTests
    {
        static readonly Guid Ours = new Guid("11111111-1111-1111-1111-111111111111");
        static readonly Guid Mine = new Guid("22222222-2222-2222-2222-222222222222");
        static readonly Guid Theirs = new Guid("33333333-3333-3333-3333-333333333333");
        /// <summary>
        /// Per-user key that setup must delete, as the install test asserts.
        /// </summary>
        const string Features = @"Software\Norviren.net\Installer\InstalledFeatures";
        /// <summary>
        /// Read once when the class loads, so each constructor prepends bin to the original PATH
        /// instead of stacking one more entry per test.
        /// </summary>
        static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

        public SetupTests()
        {
            Seed.Reset();
            // msiexec.exe and the Norviren.net installer record their calls in the working folder.
            var bin = Path.Combine(Seed.Root, "bin");
            // "$*" follows the name, so a call with no arguments ends in a space, as in
            // "Norviren.net.Installer.exe "; calls.log is a relative path, so it lands in the
            // working folder.
            Seed.Script(Path.Combine(bin, "msiexec.exe"), "echo \"msiexec.exe $*\" >> calls.log");
            Seed.Script(Path.Combine(Seed.Root, "Norviren.net", "Products", "Norviren.net.Installer.exe"), "echo \"Norviren.net.Installer.exe $*\" >> calls.log");
            // ":" is the Unix separator; bin comes first, so its msiexec.exe is found before any
            // other.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + SystemPath);
        }

        /// <summary>
        /// A missing file means nothing has been called yet, so an empty list is returned instead
        /// of an exception.
        /// </summary>
        static string[] Calls() => File.Exists("calls.log") ? File.ReadAllLines("calls.log") : new string[0];

        /// <summary>Shows the setup window as Program runs it and waits until it closes or stops.</summary>
        static Form1 RunSetup()
        {
            var form = new Form1();
            form.Show();
            var deadline = DateTime.Now.AddSeconds(30);
            // Find throws if btnClose is missing; DoEvents lets queued events and the Dialogs
            // timer run on this thread, and the deadline keeps a hung setup from stalling the run.
            while (form.Visible && !form.Controls.Find("btnClose", true)[0].Visible && DateTime.Now < deadline)
            {
                Application.DoEvents();
            }
            return form;
        }

        [Fact]
        public void InstallCleansEveryRhinoVersionThenStartsTheInstaller()
        {
            Seed.Rhino(7);
            Seed.Rhino(8);
            // Ours sits in "S3D_Tools (1)" next to an unregistered sibling "S3D_Tools {1}"; Theirs
            // belongs to another vendor under Rhino 8.
            var ours = Seed.PlugIn(Registry.LocalMachine, 7, Ours, "S3D_Tools", "Norviren.net", "S3D_Tools (1)");
            var twin = Directory.CreateDirectory(Path.Combine(Seed.Root, "Plug-ins", "S3D_Tools {1}")).FullName;
            var theirs = Seed.PlugIn(Registry.LocalMachine, 8, Theirs, "Other", "Someone Else");
            Registry.CurrentUser.CreateSubKey(Features).Close();
            var console = Console.Out;
            var output = new StringWriter();
            // RhinoInstall writes each call to the console, so capturing it shows which versions
            // received the .rhi.
            Console.SetOut(output);
            try
            {
                using (var dialogs = new Dialogs(dialog => DialogResult.OK))
                using (var form = RunSetup())
                {
                    Assert.Empty(dialogs.Messages);
                    Assert.False(form.Visible);
                }
            }
            finally
            {
                // Restored in finally so that a failed assert doesn't leave later tests writing
                // into this buffer.
                Console.SetOut(console);
            }
            // The installer is started, not waited for.
            var deadline = DateTime.Now.AddSeconds(10);
            // Four lines are awaited: two uninstalls, one install and the installer start.
            while (Calls().Length < 4 && DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(50);
            }

            // Order matters: both quiet uninstalls come before the quiet per-machine install, and
            // the installer starts last with no arguments.
            Assert.Equal(new[]
            {
                "msiexec.exe /qn /x {8A3616BA-DB00-43EA-9A97-3743A1C399BA}",
                "msiexec.exe /qn /x {6B794F47-C1DC-46EF-905F-DBA56AA3959F}",
                "msiexec.exe /qn /i Norviren.net/Installer/Norviren.net.Installer.msi ALLUSERS=1",
                "Norviren.net.Installer.exe ",
            }, Calls());
            // One RhinoInstall per seeded version; sorting makes the check independent of which
            // version is handled first.
            Assert.Equal(new[]
            {
                "RhinoInstall 7: /silent /admin Norviren.net/Installer/S3D_Installer.rhi",
                "RhinoInstall 8: /silent /admin Norviren.net/Installer/S3D_Installer.rhi",
            }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).OrderBy(line => line));
            // The package paths in the calls are relative, so the files must exist under the
            // working folder.
            Assert.True(File.Exists("Norviren.net/Installer/Norviren.net.Installer.msi"));
            Assert.True(File.Exists("Norviren.net/Installer/S3D_Installer.rhi"));
            Assert.False(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Ours:B}"));
            Assert.False(Directory.Exists(ours));
            Assert.False(Directory.Exists(twin));
            // The other vendor's registration and folder stay, but its load setting is removed.
            Assert.True(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\8.0\Plug-Ins\{Theirs:B}"));
            Assert.True(Directory.Exists(theirs));
            Assert.False(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\8.0\Global Options\Plug-ins\{Theirs}"));
            Assert.False(Seed.HasKey(Registry.CurrentUser, Features));
        }

        [Fact]
        public void WithoutRhinoItAsksToInstallRhinoFirst()
        {
            using (var dialogs = new Dialogs(dialog => DialogResult.OK))
            using (var form = RunSetup())
            {
                // With no Rhino registered, setup stops on a message and shows Close instead of
                // going on.
                Assert.Equal("Please, install Rhino first.", form.Controls.Find("lblMessage", true)[0].Text);
                Assert.True(form.Controls.Find("btnClose", true)[0].Visible);
            }
            Assert.DoesNotContain(Calls(), call => call.StartsWith("Norviren.net.Installer.exe"));
        }

        [Fact]
        public void WhileRhinoRunsRetryAsksAgainAndCancelClosesBeforeAnythingIsDone()
        {
            Seed.Rhino(7);
            var rhino = Seed.FakeRhino();
            try
            {
                // The first prompt about the running Rhino gets Retry, which asks again, and the
                // second gets Cancel; a third prompt would index past the array and throw.
                var answers = new[] { DialogResult.Retry, DialogResult.Cancel };
                var asked = 0;
                using (var dialogs = new Dialogs(dialog => answers[asked++]))
                using (var form = RunSetup())
                {
                    Assert.Equal(2, asked);
                    Assert.False(form.Visible);
                }
                // Cancelling closes setup before msiexec or the installer is called.
                Assert.Empty(Calls());
            }
            finally
            {
                // Kills the copied sleep, which would otherwise run its full 60 seconds past the
                // test.
                rhino.Kill();
            }
        }

        [Fact]
        public void InstalledPluginsAreThisVendorsFromBothHivesWithTheirLoadSettingsAndABadKeyIsSkipped()
        {
            Seed.PlugIn(Registry.LocalMachine, 7, Ours, "S3D_Tools", "Norviren.net");
            Seed.PlugIn(Registry.LocalMachine, 7, Theirs, "Other", "Someone Else");
            Seed.PlugIn(Registry.CurrentUser, 7, Mine, "RD_Render", "Someone");

            var found = RhinoPathHelper.GetInstalledPlugins(7);
            // Theirs is filtered out, while Mine counts through its RD_ name; JusMe follows the
            // hive, IsDisabled comes out True from the LoadProtection value 2 that Seed writes,
            // and LocalMachine entries come first.
            Assert.Equal(new[] { $"{Ours} LocalMachine False True", $"{Mine} CurrentUser True True" },
                found.Select(p => $"{p.PlugInId} {p.Hive} {p.JusMe} {p.IsDisabled}"));

            // A Plug-Ins subkey whose name isn't a GUID is skipped without failing the listing.
            Registry.LocalMachine.CreateSubKey(@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\not-a-guid").Close();
            Assert.Equal(new[] { Ours, Mine }, RhinoPathHelper.GetInstalledPlugins(7).Select(p => p.PlugInId));
        }

        [Fact]
        public void CleanPluginRemovesKeyAndFoldersAndTheKeyAloneWhenTheFolderIsGone()
        {
            var folder = Seed.PlugIn(Registry.CurrentUser, 7, Mine, "S3D_Tools", "Norviren.net", "S3D_Tools {2}");
            var twin = Directory.CreateDirectory(Path.Combine(Seed.Root, "Plug-ins", "S3D_Tools (2)")).FullName;
            // S3D_Gone's folder is deleted after listing, so cleaning it can remove only its key.
            Seed.PlugIn(Registry.LocalMachine, 7, Ours, "S3D_Gone", "Norviren.net");
            // A plug-in file outside any Plug-ins folder goes with its key.
            var loose = Path.Combine(Seed.Root, "S3D_Loose.rhp");
            File.WriteAllText(loose, "");
            // This key uses the bare GUID form, without braces, and has no Organization or PlugIn
            // subkey; it is still listed by its S3D_ name, and its loose file is deleted with it.
            using (var key = Registry.LocalMachine.CreateSubKey($@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Theirs}"))
            {
                key.SetValue("Name", "S3D_Loose");
                key.SetValue("FileName", Seed.Win(loose));
            }
            // Listing happens before the folder is deleted, so S3D_Gone is still among the
            // plug-ins.
            var plugins = RhinoPathHelper.GetInstalledPlugins(7);
            Directory.Delete(Path.Combine(Seed.Root, "Plug-ins", "S3D_Gone"), true);

            foreach (var plugin in plugins)
            {
                RhinoPathHelper.CleanPlugin(plugin);
            }

            Assert.False(Directory.Exists(folder));
            Assert.False(Directory.Exists(twin));
            Assert.False(Seed.HasKey(Registry.CurrentUser, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Mine:B}"));
            Assert.False(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Ours:B}"));
            Assert.False(File.Exists(loose));
            Assert.False(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Theirs}"));
        }
    }
}
