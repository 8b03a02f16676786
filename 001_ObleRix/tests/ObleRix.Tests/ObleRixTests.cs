/*
 * Drives the Rhino plug-in cleaner end to end against a scratch Rhino layout. Before each test the
 * constructor empties both registry hives and starts a fresh working folder. Seed then registers
 * Rhino installs and plug-ins, and the tests open frmCleaner or frmS3DPlugins, click buttons found
 * by control name, and read the results back from the registry and disk. A Dialogs timer answers
 * each modal window that a click opens and records message box texts, so the asserted message
 * lists also fix the order of prompts. Tests share the registry and working folder, and the
 * assembly-wide CollectionBehavior attribute keeps them from running in parallel.
 */
using Microsoft.Win32;
using Norviren.net.Installer.Helpers;
using Norviren.net.Tests;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObleRix.Tests
{
    public class ObleRixTests
    {
        /// <summary>
        /// Fixed ids let assertions rebuild key names: "{Alpha:B}" gives the braced form Seed
        /// writes under Plug-Ins, while load settings sit under the bare form.
        /// </summary>
        static readonly Guid Alpha = new Guid("11111111-1111-1111-1111-111111111111");
        static readonly Guid Beta = new Guid("22222222-2222-2222-2222-222222222222");
        static readonly Guid Other = new Guid("33333333-3333-3333-3333-333333333333");

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with empty Software keys and
        /// its own working folder.
        /// </summary>
        public ObleRixTests()
        {
            Seed.Reset();
        }

        /// <summary>
        /// Searches nested controls too and takes the first match; a missing control throws instead
        /// of returning null.
        /// </summary>
        static ComboBox Versions(frmCleaner form) => (ComboBox)form.Controls.Find("cmbVersions", true)[0];

        /// <summary>
        /// PerformClick runs the handler synchronously, so any modal dialog it opens must be
        /// answered by a live Dialogs or the call does not return.
        /// </summary>
        static void Retrieve(frmCleaner form) => ((Button)form.Controls.Find("btnRetrieve", true)[0]).PerformClick();

        [Fact]
        public void StartListsVersionsAboveFiveWhoseRhinoExeExists()
        {
            Seed.Rhino(5);
            Seed.Rhino(7);
            // Rhino 8 is registered but has no System\Rhino.exe, and 5 is not above five, so only
            // 7 may be offered.
            Seed.Rhino(8, withExe: false);

            using (var form = new frmCleaner())
            {
                Assert.Equal(new object[] { 7 }, Versions(form).Items.Cast<object>());
                Assert.Equal(-1, Versions(form).SelectedIndex);
            }
        }

        [Fact]
        public void CleanRemovesOnlyTheTickedPluginsAndClearsLoadSettings()
        {
            Seed.Rhino(7);
            // Alpha lives in "S3D_Alpha {1}", and an unregistered sibling "S3D_Alpha (1)" also
            // exists; both must be removed.
            var alpha = Seed.PlugIn(Registry.LocalMachine, 7, Alpha, "S3D_Alpha", "Norviren.net", "S3D_Alpha {1}");
            var alphaTwin = Directory.CreateDirectory(Path.Combine(Seed.Root, "Plug-ins", "S3D_Alpha (1)")).FullName;
            var beta = Seed.PlugIn(Registry.CurrentUser, 7, Beta, "S3D_Beta", "Norviren.net");
            var other = Seed.PlugIn(Registry.LocalMachine, 7, Other, "Other", "Someone Else");
            // Per-user toolbar files are named after each plug-in; only the ticked plug-in's file
            // should go.
            var toolbars = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "7.0", "UI", "Plug-ins");
            Directory.CreateDirectory(toolbars);
            File.WriteAllText(Path.Combine(toolbars, "S3D_Alpha.rui"), "");
            File.WriteAllText(Path.Combine(toolbars, "S3D_Beta.rui"), "");

            string[] listed = null;
            using (var form = new frmCleaner())
            using (var dialogs = new Dialogs(dialog =>
            {
                // Every modal window gets OK; for the selection dialog the rows are recorded
                // first, then row 1 (Beta, by the order asserted below) is unticked so only Alpha
                // is cleaned.
                if (dialog is frmS3DPlugins plugins)
                {
                    var list = (ListView)plugins.Controls.Find("listView1", true)[0];
                    listed = list.Items.Cast<ListViewItem>().Select(i => $"{i.Group.Header}: {i.Text} {i.Checked}").ToArray();
                    list.Items[1].Checked = false;
                }
                return DialogResult.OK;
            }))
            {
                form.Show();
                // Index 0 is version 7, the only usable one seeded.
                Versions(form).SelectedIndex = 0;
                Retrieve(form);
                Assert.Equal(new[] { "Cleaning action complete." }, dialogs.Messages);
            }

            // Rows are grouped by hive and start ticked; Other is absent because neither its
            // organization nor its name marks it as Norviren.
            Assert.Equal(new[] { "All users: All User -> S3D_Alpha True", "Just Me: Current User -> S3D_Beta True" }, listed);
            Assert.False(Directory.Exists(alpha));
            Assert.False(Directory.Exists(alphaTwin));
            Assert.False(File.Exists(Path.Combine(toolbars, "S3D_Alpha.rui")));
            Assert.False(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Alpha:B}"));
            Assert.True(Directory.Exists(beta));
            Assert.True(File.Exists(Path.Combine(toolbars, "S3D_Beta.rui")));
            Assert.True(Seed.HasKey(Registry.CurrentUser, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Beta:B}"));
            Assert.True(Directory.Exists(other));
            Assert.True(Seed.HasKey(Registry.LocalMachine, $@"Software\McNeel\Rhinoceros\7.0\Plug-Ins\{Other:B}"));
            // Load settings are emptied in both hives, Beta's and Other's included, although their
            // registrations and folders stay; the Plug-ins key itself must remain or OpenSubKey
            // returns null and the loop throws.
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (var options = hive.OpenSubKey(@"Software\McNeel\Rhinoceros\7.0\Global Options\Plug-ins"))
                {
                    Assert.Empty(options.GetSubKeyNames());
                }
            }
        }

        [Fact]
        public void CleanTakesThePluginFolderUnderPlugInsWhenItsNameAlsoStandsAbove()
        {
            // The scratch folder, norviren-tests-..., holds the plug-in's name above Plug-ins.
            var folder = Seed.PlugIn(Registry.LocalMachine, 7, Alpha, "norviren", "Norviren.net");

            // Single fails the test unless exactly one plug-in is listed for version 7.
            RhinoPathHelper.CleanPlugin(RhinoPathHelper.GetInstalledPlugins(7).Single());

            Assert.False(Directory.Exists(folder));
            // Root also carries the name, yet it must survive the delete.
            Assert.True(Directory.Exists(Seed.Root));
        }

        [Fact]
        public void TopBoxFollowsTheTickedRowsAndSetsThemAll()
        {
            // Three LocalMachine plug-ins with fresh ids; only their names matter to Ticked.
            var plugins = new[] { "S3D_A", "S3D_B", "S3D_C" }
                .Select(name => new RhinoPluginInfo(Guid.NewGuid(), RegistryHive.LocalMachine) { Name = name })
                .ToArray();
            using (var form = new frmS3DPlugins(plugins))
            {
                form.Show();
                var rows = ((ListView)form.Controls.Find("listView1", true)[0]).Items;
                var box = (CheckBox)form.Controls.Find("chkSelect", true)[0];
                // Joins PluginToReset names in row order, e.g. "S3D_B,S3D_C" once row 0 is
                // unticked.
                string Ticked() => string.Join(",", form.PluginToReset.Select(p => p.Name));

                // The top box tracks the rows: some ticked gives Indeterminate, none gives
                // Unchecked, all gives Checked, and PluginToReset follows each row change.
                rows[0].Checked = false;
                Assert.Equal(CheckState.Indeterminate, box.CheckState);
                Assert.Equal("S3D_B,S3D_C", Ticked());

                rows[1].Checked = false;
                rows[2].Checked = false;
                Assert.Equal(CheckState.Unchecked, box.CheckState);

                rows[1].Checked = true;
                Assert.Equal(CheckState.Indeterminate, box.CheckState);
                Assert.Equal("S3D_B", Ticked());

                // Setting the box drives the rows the other way: Checked ticks all three,
                // Unchecked clears them.
                box.CheckState = CheckState.Checked;
                Assert.Equal("S3D_A,S3D_B,S3D_C", Ticked());

                box.CheckState = CheckState.Unchecked;
                Assert.Equal("", Ticked());
                foreach (ListViewItem row in rows)
                {
                    row.Checked = true;
                }
                Assert.Equal(CheckState.Checked, box.CheckState);
            }
        }

        /// <summary>
        /// The rows show that any one field suffices and case is ignored: "norviren" in the
        /// organization or name, or a name or command starting with S3D_ or RD_; all fields null
        /// yields false without throwing.
        /// </summary>
        [Theory]
        [InlineData("NORVIREN.NET srl", "Tools", null, true)]
        [InlineData("Someone", "s3d_Tools", null, true)]
        [InlineData("Someone", "RD_Render", null, true)]
        [InlineData("Someone", "My Norviren Tools", null, true)]
        [InlineData(null, null, "S3D_Mesh", true)]
        [InlineData(null, "Tools", "rd_Bake", true)]
        [InlineData("Robert McNeel & Associates", "Grasshopper", "Grasshopper", false)]
        [InlineData(null, null, null, false)]
        public void PluginsCountAsNorvirenByOrganizationNameOrCommand(string organization, string name, string command, bool expected)
        {
            // CommandList puts "Other" first, so the match has to be found past the first command.
            var plugin = new RhinoPluginInfo(Guid.NewGuid(), RegistryHive.LocalMachine)
            {
                Organization = organization,
                Name = name,
                CommandList = command == null ? null : new[] { "Other", command },
            };

            Assert.Equal(expected, plugin.IsNorviren);
        }

        [Fact]
        public void RetrieveSaysWhyNothingIsListed()
        {
            Seed.Rhino(7);
            Seed.PlugIn(Registry.LocalMachine, 7, Other, "Other", "Someone Else");
            // rhino stays null until started; the closeRhino test short-circuits, so the first
            // prompt never touches it.
            System.Diagnostics.Process rhino = null;
            var closeRhino = false;
            using (var form = new frmCleaner())
            using (var dialogs = new Dialogs(dialog =>
            {
                // Until closeRhino is set every prompt is cancelled; after that, the first prompt
                // kills the fake Rhino and answers OK, and later prompts, with the process gone,
                // get Cancel.
                if (closeRhino && !rhino.HasExited)
                {
                    rhino.Kill();
                    rhino.WaitForExit();
                    return DialogResult.OK;
                }
                return DialogResult.Cancel;
            }))
            {
                form.Show();
                // The first Retrieve runs before a version is chosen; the second meets the running
                // Rhino, and cancelling that prompt yields "Action aborted"; the third closes
                // Rhino when asked and goes on, finding only Other.
                Retrieve(form);
                Versions(form).SelectedIndex = 0;
                rhino = Seed.FakeRhino();
                Retrieve(form);
                closeRhino = true;
                Retrieve(form);
                Assert.Equal(new[]
                {
                    "Please select a Rhinoceros version before to continue.",
                    "Please, close all Rhinoceros instance before to continue.",
                    "Action aborted",
                    "Please, close all Rhinoceros instance before to continue.",
                    "No Norviren.net plug-in found.",
                }, dialogs.Messages);
            }
        }
    }
}
