/*
 * Runs the whole setup from OnShown. It first waits until no Rhino process runs, then silently
 * uninstalls two MSI products. Next it extracts an embedded MSI and installs it, stopping on a
 * failing exit code. For each detected Rhino version it then clears locked plug-in options,
 * removes existing plug-in registrations and installs an embedded .rhi package through
 * RhiExecStart. Extracted files go to a Norviren.net\Installer folder under Common Program Files.
 * The registry lookups use this class's own static copies of RhinoPathHelper's logic. Any
 * exception is shown with its stack trace, and the Close button replaces the progress bar.
 */
using Microsoft.Win32;
using S3D_RhiExec;
using Norviren.net.Installer.Helpers;
using Norviren.net.Win.Installer.Helpers;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Norviren.net.Win.Installer
{
	public partial class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
			btnClose.Visible = false;
		}

		internal static string CurrentPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Norviren.net", "Products");
		/// <summary>
		/// DoEvents lets the label repaint, because OnShown runs its long blocking steps on the UI
		/// thread.
		/// </summary>
		public void WriteMessage(string Message)
		{
			this.lblMessage.Text = Message;
			Application.DoEvents();
		}

		public void ShowClose()
        {
			progressBar1.Visible = false;
			btnClose.Visible = true;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			progressBar1.Visible = true;
			try
			{
				// Retry counts the processes again; Cancel closes the form and skips every later
				// step.
				int instances = CheckRhinoInstances(); 
				while (instances > 0)
				{
					if (MessageBox.Show("Please, close ALL the Rhinoceros sessions before to continue", "Norviren.net", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation)==DialogResult.Cancel)
                    {
						this.Close();
						return;
                    }
					instances=CheckRhinoInstances();
				}


				string folderInstaller = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "Norviren.net", "Installer");
				if (!Directory.Exists(folderInstaller))
                {
					Directory.CreateDirectory(folderInstaller);
                }

				WriteMessage("removing previous Mitevik.net dlls...");
				// msiexec /qn /x removes the product with that code without UI. WaitForExit
				// finishes each removal before the next step. Exit codes are not read here, so a
				// product that is not installed does not stop setup.
				Process proc = new Process();
				proc.StartInfo.FileName = "msiexec.exe";
				proc.StartInfo.Arguments = "/qn /x {8A3616BA-DB00-43EA-9A97-3743A1C399BA}";
				proc.ErrorDataReceived += new DataReceivedEventHandler(Process_ErrorDataReceived);
				proc.Start();
				proc.WaitForExit();
				proc.Dispose();


				WriteMessage("removing previous Mitevik.net dlls...");
				Process proc2 = new Process();
				proc2.StartInfo.FileName = "msiexec.exe";
				proc2.StartInfo.Arguments = "/qn /x {6B794F47-C1DC-46EF-905F-DBA56AA3959F}";
				proc2.ErrorDataReceived += new DataReceivedEventHandler(Process_ErrorDataReceived);
				proc2.Start();
				proc2.WaitForExit();
				proc2.Dispose();
				
				WriteMessage("Unpacking Hasp libraries...");
				
					// A missing or empty resource throws, which ends setup through the outer
					// catch.
					UnpackResource("Norviren.net.Win.Installer.Installer.Norviren.net.Installer.msi", Path.Combine(folderInstaller, "Norviren.net.Installer.msi"));
					//Start installation				
					Process proc3 = new Process();
					proc3.ErrorDataReceived += new DataReceivedEventHandler(Process_ErrorDataReceived);
					proc3.StartInfo.FileName = "msiexec.exe";
					// ALLUSERS=1 asks msiexec for a per-machine install.
					proc3.StartInfo.Arguments = $"/qn /i \"{Path.Combine(folderInstaller, "Norviren.net.Installer.msi")}\" ALLUSERS=1";
					
					proc3.Start();
					proc3.WaitForExit();
					// A failed install stops the setup; 3010 is success with a restart needed.
					int exitCode = proc3.ExitCode;
					proc3.Dispose();
					if (exitCode != 0 && exitCode != 3010)
						throw new Exception($"Norviren.net.Installer.msi: msiexec exited with code {exitCode}");

				
				// An empty array, which is also what a registry failure returns, takes the
				// "install Rhino first" branch.
				var versions = GetRhinoVersions();
				
				//Install to all versions.
				if (versions != null && versions.Length > 0)
				{					
					foreach (var item in versions)
					{
						// Runs for every version before any plug-in is removed or installed; a
						// failure here aborts the whole setup.
						CleanLocked(item);						
					}
	

					
					WriteMessage("Unpacking Norviren.net envinroment...");
					UnpackResource("Norviren.net.Win.Installer.Installer.S3D_Installer.rhi", Path.Combine(folderInstaller, "S3D_Installer.rhi"));
					WriteMessage("Installing Norviren.net environment...");
					//Create Installer
					RhiExecStart rh = new RhiExecStart();
					// For each version, existing entries with IsNorviren set are removed before
					// the package is installed. IncludeMcNeel defaults to false here. A failure on
					// one plug-in is ignored so the others are still removed.
					foreach (var version in GetRhinoVersions())
					{
						//Clean org plugins
						var mPlugins = RhinoPathHelper.GetInstalledPlugins(version);
						foreach (var mP in mPlugins)
                        {
							try
							{
								RhinoPathHelper.CleanPlugin(mP);
							}
							catch { }
						}
						//START INSTALLATION
						rh.RhinoInstall(version, new[] { "/silent", "/admin", Path.Combine(folderInstaller, $"S3D_Installer.rhi") });
					}
					// Runs after all versions are done; if the deletion succeeds, IsFirstInstall
					// then reports true.
					RhinoPathHelper.ResetUpdates();
					RunHelper.RunInstaller(this);
				}
				else
				{
					WriteMessage("Please, install Rhino first.");
					ShowClose();
				}

			}
			catch (Exception exception)
			{
				MessageBox.Show(exception.Message + Environment.NewLine + exception.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
				ShowClose();
			}
		}
		private Assembly CurrentDomain_TypeResolve(object sender, ResolveEventArgs args)
		{			
			return null;
		}
		/// <summary>
		/// Returns the loaded assembly whose full name matches exactly, or null; SingleOrDefault
		/// throws if two loaded assemblies share that name.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			return AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(asm => asm.FullName == args.Name);
		}

		private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			MessageBox.Show(e.Data, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
			ShowClose();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			this.progressBar1.Visible = false;
			// Under Mono a tick's DoEvents can swallow the quit message that closing posts, and the
			// process would outlive its window.
			timer1.Stop();
			Close();
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			// The designer enables this timer, so messages are pumped on each tick.
			Application.DoEvents();
		}


		/// <summary>
		/// Clears the same three registry views as RhinoPathHelper.CleanLocked and rethrows in the
		/// same way.
		/// </summary>
		public static void CleanLocked(int rhinoVersion)
		{
			try
			{
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{					
					string root = $"{RhinoRegistryRoot(rhinoVersion)}\\Global Options\\Plug-ins";
					//Get Key path to All Users
					using (var pluginsKey = key.OpenSubKey(root))
					if (pluginsKey != null)
					{
						foreach (string subKeyName in pluginsKey.GetSubKeyNames())
						{
							key.DeleteSubKeyTree($"{root}\\{subKeyName}");
						}
					}
				}

				using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
				{					
					string root = $"{RhinoRegistryRoot(rhinoVersion)}\\Global Options\\Plug-ins";
					using (var pluginsKey = key.OpenSubKey(root))
					if (pluginsKey != null)
					{
						foreach (string subKeyName in pluginsKey.GetSubKeyNames())
						{
							key.DeleteSubKeyTree($"{root}\\{subKeyName}");
						}
					}
				}

				using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
				{
					string root = $"{RhinoRegistryRoot(rhinoVersion)}\\Global Options\\Plug-ins";
					using (var pluginsKey = key.OpenSubKey(root))
					if (pluginsKey != null)
					{
						foreach (string subKeyName in pluginsKey.GetSubKeyNames())
						{
							key.DeleteSubKeyTree($"{root}\\{subKeyName}");
						}
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception($"GetInstalledPlugins(): {e.Message}");
			}
		}

		/// <summary>
		/// Skips versions of 5 and below, and versions whose executable is not on disk; any failure
		/// gives an empty array.
		/// </summary>
		public static int[] GetRhinoVersions()
		{
			try
			{
				List<int> versions = new List<int>();
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					foreach (var item in key.OpenSubKey($"{McNeelRegistryRoot}\\Rhinoceros").GetSubKeyNames())
					{
						if (int.TryParse(item, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out int version) && version > 5)
						{
							if (File.Exists(GetRhino6x64Path(version)))
								versions.Add(version);
						}
					}
					return versions.ToArray();
				}
			}
			catch (Exception)
			{
				return new int[] { };
			}
		}

		private static string GetRhino6x64Path(int rhinoVersion)
		{

			return SearchSpecificRegKey(string.Format("{0}\\Install", RhinoRegistryRoot(rhinoVersion)));
		}

		public static string RhinoRegistryRoot(int rhinoVersion)
		{
			return string.Format("{0}\\Rhinoceros\\{1}.0", McNeelRegistryRoot, rhinoVersion);
		}

		private static string GetRhiExecPath(int rhinoVersion)
		{

			return SearchSpecificRegKey(string.Format("{0}\\RhiExec", McNeelRegistryRoot));
		}
		public static string McNeelRegistryRoot => "Software\\McNeel";


		
		private static string SearchSpecificRegKey(string keyName)
		{
			// Returns InstallPath plus "System\Rhino.exe" when InstallPath is set, otherwise
			// executable.x64, otherwise null.
			using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(keyName))
			if (key != null)
			{
				string value = key.GetValue("InstallPath") as string;
				if (!string.IsNullOrEmpty(value))
				{
					return Path.Combine(value, "System\\Rhino.exe");
				}
				var value2 = key.GetValue("executable.x64") as string;
				if (!string.IsNullOrEmpty(value2))
				{
					return value2;
				}
			}
			return null;
		}

		/// <summary>
		/// Get from Assembly Caller
		/// </summary>
		/// <param name="ResourceName"></param>
		/// <param name="DestinationPath"></param>
		/// <param name="Overwrite"></param>
		/// <exception cref="Exception"></exception>
		static private void UnpackResource(string ResourceName, string DestinationPath, bool Overwrite = true)
		{
			// With Overwrite false an existing file is kept. An absent or empty resource throws,
			// and the error is rewrapped with the resource name.
			try
			{
				byte[] data = GetResource(ResourceName);
				if ((data != null) && (data.Length > 0))
				{
					if (Overwrite || !File.Exists(DestinationPath))
                    {
						File.WriteAllBytes(DestinationPath, data);
					}
				}
				else
					throw new Exception("Unpack error");
			}
			catch (Exception exception)
			{
				throw new Exception($"UnpackResource: {ResourceName} {exception.Message}");
			}
		}

		public void HideProgressBar()
		{
			this.progressBar1.Hide();
		}
		
		public void ShowProgressBar()
		{
			this.progressBar1.Show();
		}

		private static byte[] GetResource(string resourceName, Assembly Caller = null)
		{
			try
			{
				// With no Caller the executing assembly is used, so names must match this
				// assembly's embedded resources.
				Assembly assembly = Caller;
				if (assembly == null)
				{
					assembly = Assembly.GetExecutingAssembly();
				}

				Stream manifestResourceStream = assembly.GetManifestResourceStream(resourceName);
				if (manifestResourceStream == null)
				{
					throw new Exception(string.Format("{0} not found.", resourceName));
				}
				byte[] array = null;
				using (BinaryReader binaryReader = new BinaryReader(manifestResourceStream))
				{
					// Reads the whole stream in one call; the int cast limits this to resources
					// under 2 GB.
					array = binaryReader.ReadBytes((int)manifestResourceStream.Length);
				}
				return array;
			}
			catch (Exception exception)
			{
				throw new Exception(string.Format("GetResource {0}", exception.Message));
			}
		}

		private static int CheckRhinoInstances()
		{
			int i = 0;
			// Counts every match instead of stopping at the first; the "Rhino" substring test is
			// case-sensitive.
			foreach (Process item in Process.GetProcesses())
			{
				if (item.ProcessName.Contains("Rhino"))
				{
					i++;
				}
			}
			return i;
		}
	}
}
