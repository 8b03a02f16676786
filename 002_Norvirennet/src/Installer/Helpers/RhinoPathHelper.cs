/*
 * Finds Rhino installs and their plug-in registrations in the registry, and removes plug-in
 * entries and folders. GetRhinoVersions reads the numbered subkeys under
 * McNeelRegistryRoot\Rhinoceros. It keeps versions above 5 whose executable, resolved by
 * SearchSpecificRegKey, exists on disk. GetInstalledPlugins builds RhinoPluginInfo entries for one
 * version from the machine hive and the current-user hive. CleanPlugin later uses the hive and
 * RegPath recorded on each entry to delete it. CleanLocked clears per-plug-in Global Options
 * subkeys, and IsFirstInstall and ResetUpdates test and delete one current-user key.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;


namespace Norviren.net.Installer.Helpers
{
	class RhinoPathHelper
	{


		/// <summary>
		/// Loops until no running process name contains "Rhino", asking each round: OK checks
		/// again, and Cancel throws so the caller stops.
		/// </summary>
		public static void CheckRhinoOpen()
		{

			while (CheckRhinoProcess())
			{
				if (MessageBox.Show("Please, close all Rhinoceros instance before to continue.", "Norviren.net", MessageBoxButtons.OKCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
				{
					throw new Exception("Action aborted");
				}
			}
		}

		/// <summary>
		/// Stops at the first match; Contains is case-sensitive, so a process named in lower case
		/// only would not count.
		/// </summary>
		private static bool CheckRhinoProcess()
		{
			foreach (Process item in Process.GetProcesses())
			{
				if (item.ProcessName.Contains("Rhino"))
				{
					return true;
				}
			}
			return false;
		}

		public static Assembly Caller { get; set; }		
		/// <summary>
		/// Returns null when the version's Install key is absent or holds neither value; for
		/// version 7 it reads "Software\McNeel\Rhinoceros\7.0\Install".
		/// </summary>
		public static string GetRhino6x64Path(int rhinoVersion)
		{
			return SearchSpecificRegKey(string.Format("{0}\\Install", RhinoRegistryRoot(rhinoVersion)));
		}

		/// <summary>
		/// Uses the same lookup, so an InstallPath value under RhiExec also gets "System\Rhino.exe"
		/// appended.
		/// </summary>
		public static string GetRhiExecPath()
		{
			return SearchSpecificRegKey(string.Format("{0}\\RhiExec", McNeelRegistryRoot));
		}
		public static string McNeelRegistryRoot => "Software\\McNeel";

		/// <summary>
		/// Version 8 gives "Software\McNeel\Rhinoceros\8.0"; the path is relative to whichever base
		/// key the caller opens.
		/// </summary>
		public static string RhinoRegistryRoot(int rhinoVersion)
		{
			return string.Format("{0}\\Rhinoceros\\{1}.0", McNeelRegistryRoot, rhinoVersion);
		}
		public static int[] GetRhinoVersions()
		{
			try
			{
				// If the Rhinoceros key is missing, OpenSubKey returns null and GetSubKeyNames
				// throws, so the catch returns an empty array instead.
				List<int> versions = new List<int>();
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					foreach (var item in key.OpenSubKey($"{McNeelRegistryRoot}\\Rhinoceros").GetSubKeyNames())
					{
						// NumberStyles.Any accepts "7.0" as 7 but rejects "7.5"; names that are
						// not numbers, and 5 or lower, are skipped.
						if (int.TryParse(item, NumberStyles.Any, new CultureInfo("en-US"), out int version) && version>5)
						{
							// File.Exists returns false for the null path of a version without
							// install values, so that version is dropped.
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

		/// <summary>
		/// Copies the per-plug-in values under the version's "Global Options\Plug-Ins\{id}" into
		/// PluginOptions; a
		/// duplicate value name would make Add throw.
		/// </summary>
		private static void SetPluginOptions(RegistryKey key, RhinoPluginInfo plugin, int rhinoVersion)
		{
			// Reads from the base key the caller is scanning, so options come from the same hive
			// as the plug-in entry.
			using (var plugInOptionsKey = key.OpenSubKey($"{RhinoRegistryRoot(rhinoVersion)}\\Global Options\\Plug-Ins"))
			if (plugInOptionsKey != null)
			{
				using (RegistryKey guidKey = plugInOptionsKey.OpenSubKey(plugin.PlugInId.ToString()))
				if (guidKey != null)
				{
					foreach (var item in guidKey.GetValueNames())
					{						
						plugin.PluginOptions.Add(item, guidKey.GetValue(item) as string);
					}
				}
			}
		}

		/// <summary>
		/// Reads every subkey under the version's Plug-Ins key whose name is a Guid as a plug-in
		/// entry; any other failure returns an empty array for the whole hive.
		/// </summary>
		private static RhinoPluginInfo[] GetInstalledPluginsByKey(RegistryKey key, bool IsJusMe, int rhinoVersion, bool IncludeMcNeel = false, string pName = null)
		{
			try
			{
				List<RhinoPluginInfo> plugins = new List<RhinoPluginInfo>();
				// For version 7 this is "Software\McNeel\Rhinoceros\7.0\Plug-Ins".
				string plugInsPath = $"{RhinoRegistryRoot(rhinoVersion)}\\Plug-Ins";
				using (RegistryKey pluginsKey = key.OpenSubKey(plugInsPath))
				if (pluginsKey != null)
				{
					foreach (string subKeyName in pluginsKey.GetSubKeyNames())
					{
						if (!Guid.TryParse(subKeyName, out Guid plugInId))
							continue;

						using (RegistryKey childKey = pluginsKey.OpenSubKey(subKeyName))
						{
							// Access the properties of the child key
							string org = childKey.GetValue("Organization") as string;
							string fName = childKey.GetValue("FileName") as string;
							string name = childKey.GetValue("Name") as string;
							
							// The IsJusMe flag, not the key's own hive, sets the recorded hive
							// that CleanPlugin later deletes from.
							RegistryHive hive = RegistryHive.LocalMachine;
							if (IsJusMe)
                            {
								hive = RegistryHive.CurrentUser;
                            }
							// ToString gives the key's full name with its hive prefix, which
							// CleanPlugin strips off before deleting.
							RhinoPluginInfo rhinoPlugin = new RhinoPluginInfo(plugInId, hive)
							{
								Organization = org,
								RegPath=childKey.ToString(),
								FolderPath=fName,
								JusMe=IsJusMe,
								Name=name
							};

							using (var commandListKey = childKey.OpenSubKey("CommandList"))
							{
								// CommandList stays null when the subkey is absent.
								rhinoPlugin.CommandList = commandListKey?.GetValueNames();
							}

							using (var pluginKey = childKey.OpenSubKey("PlugIn"))
							{
								if (pluginKey != null)
								{
									foreach (var item in pluginKey.GetValueNames())
									{										
										// Values that are not strings are stored as null.
										rhinoPlugin.PlugIn.Add(item, pluginKey.GetValue(item) as string);
									}
								}
							}



							// Narrows FolderPath to the plug-in's own folder. For example,
							// FileName "C:\P\Plug-ins\Foo\bin\Foo.rhp" with Name "Foo" gives
							// "C:\P\Plug-ins\Foo" when that directory exists. Otherwise the
							// top-level FileName value is kept. The "Plug-ins" match is
							// case-sensitive.
							if (rhinoPlugin.PlugIn.ContainsKey("FileName") && !string.IsNullOrEmpty(rhinoPlugin.PlugIn["FileName"]))
                            {
								string filename = rhinoPlugin.PlugIn["FileName"];

								if (filename.Contains("Plug-ins") && !string.IsNullOrEmpty(rhinoPlugin.Name))
                                {
									// The Name is looked for after "Plug-ins", so a folder above it
									// that holds the same name is not taken for the plug-in's.
									int pIdx = filename.IndexOf(rhinoPlugin.Name, filename.IndexOf("Plug-ins") + "Plug-ins".Length);
									if (pIdx != -1)
                                    {
										int aIdx = filename.IndexOf(@"\", pIdx);
										if(aIdx != -1)
                                        {
											string newPath = filename.Substring(0, aIdx);
											if (Directory.Exists(newPath))
											{
												rhinoPlugin.FolderPath = newPath;

											}
											
                                        }
                                    }
                                }

							}

							//Filter name if any
							if (!string.IsNullOrEmpty(pName))
                            {
								// The filter is a case-insensitive substring test; an entry with
								// no Name passes it.
								if(!string.IsNullOrEmpty(name) && !name.ToLower().Contains(pName.ToLower()))
                                    continue;
                            }


							// Options are read before the IsNorviren test, so excluded entries
							// also get them.
							SetPluginOptions(key,rhinoPlugin, rhinoVersion);

							// Keeps only entries whose IsNorviren is true, unless IncludeMcNeel is
							// set.
							if (rhinoPlugin.IsNorviren || IncludeMcNeel)
							{
								plugins.Add(rhinoPlugin);
							}
						}
					}
				}				
				return plugins.ToArray();
			}
			catch (Exception)
			{
				return new RhinoPluginInfo[] { };
			}
		}

		/// <summary>
		/// Machine entries come first, then current-user entries. The 32-bit user view is read only
		/// when the 64-bit user view gave no entries. Any exception returns an empty array, which
		/// drops entries already collected.
		/// </summary>
		public static RhinoPluginInfo[] GetInstalledPlugins(int rhinoVersion, bool IncludeMcNeel = false, string pName = null)
		{
			try
			{
				List<RhinoPluginInfo> plugins = new List<RhinoPluginInfo>();
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
					plugins.AddRange(GetInstalledPluginsByKey(key, false, rhinoVersion, IncludeMcNeel, pName));
				}


				bool userExist = false;
				using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
				{
					var res = GetInstalledPluginsByKey(key, true, rhinoVersion, IncludeMcNeel, pName);
					plugins.AddRange(res);
					userExist = res.Length > 0;
				}


				using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
				{
					if (!userExist)
					{
						plugins.AddRange(GetInstalledPluginsByKey(key, true, rhinoVersion, IncludeMcNeel, pName));
					}
				}
				return plugins.ToArray();
			}
			catch (Exception)
			{
				return new RhinoPluginInfo [] { };
			}
		}

		private static string SearchSpecificRegKey(string keyName)
		{
			// Checks InstallPath before executable.x64. InstallPath "C:\R\" gives
			// "C:\R\System\Rhino.exe".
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
		/// For assembly "A", "sub dir\f.txt" becomes "A.sub_dir.f.txt".
		/// </summary>
		private static string FormatResourceName(Assembly assembly, string resourceName)
		{
			return assembly.GetName().Name + "." + resourceName.Replace(" ", "_").Replace("\\", ".").Replace("/", ".");
		}

		/// <summary>
		/// Deletes every subkey under the version's Global Options\Plug-ins, leaving that key
		/// itself. It does this in three places: the machine 64-bit view, the user 64-bit view and
		/// the user 32-bit view. The first failure skips the remaining deletions and is rethrown
		/// with only its message.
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
							// GetSubKeyNames returns an array up front, so deleting during the
							// loop does not disturb the enumeration.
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
		/// Checks if first time Norviren.net installer is running on this pc
		/// </summary>
		/// <returns></returns>
		public static bool IsFirstInstall()
        {
			try
			{
				// Returns true when the InstalledFeatures key is absent or opening it throws.
				var key = Registry.CurrentUser.OpenSubKey(NorvirenRegistryRootFeatures, false);
				if (key == null)
				{
					return true;
				}
				else
				{
					// Key exists
					key.Close();
					return false;
				}
			}
			catch
			{
				return true;
			}
		}

		public static void ResetUpdates()
        {
			try
			{
				// DeleteSubKey throws when the key is missing or has subkeys; both cases are
				// swallowed, so the key can survive this call.
				Registry.CurrentUser.DeleteSubKey(NorvirenRegistryRootFeatures);
			}
			catch { }
		}
		private static string NorvirenRegistryRootFeatures => $"{NorvirenRegistryRoot}\\InstalledFeatures";
		private static string NorvirenRegistryRoot => "Software\\Norviren.net\\Installer";
		
	
		/// <summary>
		/// Removes the registry key in the hive recorded on the entry, then the plug-in's files.
		/// Any failure is rethrown with a "Clean: -&gt; " prefix.
		/// </summary>
		public static void CleanPlugin(RhinoPluginInfo plugin)
        {
			try
			{
				using (var key = RegistryKey.OpenBaseKey(plugin.Hive, RegistryView.Registry64))
				{
					// RegPath holds the full key name, so the hive prefix is removed to get a path
					// relative to the base key. The false argument makes a missing key no error.
					string regPath = plugin.RegPath?.Replace("HKEY_LOCAL_MACHINE\\", "");
					if (plugin.Hive == RegistryHive.CurrentUser)
					{
						regPath = plugin.RegPath?.Replace("HKEY_CURRENT_USER\\", "");
					}

					key.DeleteSubKeyTree(regPath, false);
					
					// FolderPath may be a file or a folder; File.Delete is tried first, and its
					// failure, as on a directory, is ignored.
					if (File.Exists(plugin.FolderPath) || Directory.Exists(plugin.FolderPath))
					{
						try
                        {
							File.Delete(plugin.FolderPath);
						}
						catch { }
						string p = string.Empty;
						// Rebuilds the path up to and including the "Plug-Ins" segment, then adds
						// the next segment, so the whole plug-in folder directly under Plug-Ins is
						// removed. Example: "C:\X\Plug-ins\{id}\a.rhp" deletes
						// "C:\X\Plug-ins\{id}". With no segment after Plug-Ins there is no such
						// folder, and the clean-up ends here.
						string[] parts = plugin.FolderPath.Split('\\');
						int i = 0;
						foreach (string part in parts)
						{
							p = Path.Combine(p, part);
							// Path.Combine("", "C:") gives "C:", and without the separator the
							// next Combine would give the drive-relative "C:X".
							if (i == 0)
							{
								p += "\\";
							}
							i++;
							if (part.Equals("Plug-Ins", StringComparison.OrdinalIgnoreCase))
								break;
						}
						if (i >= parts.Length)
							return;
						p = Path.Combine(p, parts[i]);
						Directory.Delete(p, true);

						// The sibling folder with braces and parentheses swapped is removed too:
						// deleting "...\{id}" also removes "...\(id)" if it exists.
						if (p.Contains("{"))
						{
							p = p.Replace("{", "(").Replace("}", ")");
						}
						else
						{
							p = p.Replace("(", "{").Replace(")", "}");
						}
						if (Directory.Exists(p))
						{							
							Directory.Delete(p, true);
						}
					}
				}
			}
			catch (Exception exception)
			{
				throw new Exception("Clean: -> "+ exception.Message);
			}
		}

	}
}
