/*
 * Main window. On creation it lists the installed Rhino versions. On Retrieve PlugIns it reads the
 * chosen version's vendor plug-ins and lets the user pick them in frmS3DPlugins. It then removes
 * the picked ones with CleanPlugin and clears the version's plug-in load settings with
 * CleanLocked. plugins holds the last list read.
 */
using Norviren.net.Installer.Helpers;
using System;
using System.Text;
using System.Windows.Forms;

namespace ObleRix
{
    public partial class frmCleaner : Form
    {
        private RhinoPluginInfo[] plugins;
        public frmCleaner()
        {
            InitializeComponent();
            // The items are boxed ints, which is why SelectedItem is cast back with (int) below.
            foreach(var r in RhinoPathHelper.GetRhinoVersions())
            {
                cmbVersions.Items.Add(r);
            }
            cmbVersions.SelectedIndex = -1;
        }
        private void btnRetrieve_Click(object sender, EventArgs e)
        {            
            try
            {
                // This runs before the version check. Choosing Cancel in its loop throws, and the
                // outer catch shows that as "Action aborted".
                RhinoPathHelper.CheckRhinoOpen(); 
                if(cmbVersions.SelectedIndex != -1)
                {
                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        // IncludeMcNeel is left false, so only plug-ins that IsNorviren accepts
                        // come back.
                        plugins = RhinoPathHelper.GetInstalledPlugins((int)cmbVersions.SelectedItem);
                    }
                    finally
                    {
                        Cursor.Current = Cursors.Default;
                    }
                    if (plugins != null && plugins.Length > 0)
                    {
                        var form = new frmS3DPlugins(plugins);
                        StringBuilder sb = new StringBuilder();
                        if (form.ShowDialog(this) == DialogResult.OK)
                        {
                            // Each failure is recorded as "<Name> -> <message>" and the loop goes
                            // on to the next plug-in.
                            foreach (var plugin in form.PluginToReset)
                            {
                                try
                                {
                                    RhinoPathHelper.CleanPlugin(plugin);
                                }
                                catch (Exception ex)
                                {
                                    sb.AppendLine(plugin.Name + " -> " + ex.Message);
                                }
                            }
                            // Clears load settings for every plug-in of the version, even when
                            // nothing was checked. Its failure is shown with the collected errors.
                            try
                            {
                                RhinoPathHelper.CleanLocked((int)cmbVersions.SelectedItem);
                                MessageBox.Show("Cleaning action complete.");
                            }
                            catch (Exception ex)
                            {
                                sb.AppendLine(ex.Message);
                            }
                        }
                        // The form is disposed by hand because a form shown with ShowDialog is not
                        // disposed when it closes.
                        form.Dispose();
                        if (sb.Length > 0)
                        {
                            MessageBox.Show(sb.ToString());
                        }
                    }
                    else
                    {
                        MessageBox.Show("No Norviren.net plug-in found.");
                    }
                }
                else
                {
                    MessageBox.Show("Please select a Rhinoceros version before to continue.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
