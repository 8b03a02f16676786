/*
 * Finds installed Rhinoceros versions and their plug-ins through the registry, and removes
 * plug-ins from disk and from the registry. GetRhinoVersions lists versions whose Rhino.exe
 * exists. GetInstalledPlugins reads each version's Plug-Ins key through GetInstalledPluginsByKey,
 * in the 64-bit LocalMachine view and in the CurrentUser views, and builds RhinoPluginInfo objects
 * that keep their source hive, full key name and folder. CleanPlugin and CleanPlugins later rely
 * on those stored values to delete folders and keys, and CleanLocked wipes a version's per-plug-in
 * Global Options subkeys. CheckRhinoOpen blocks until no process whose name contains "Rhino" is
 * running.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Norviren.net.Installer.Helpers
{
    internal class RhinoPathHelper
    {
        /// <summary>
        /// Loops until no matching process is left. Each OK checks the process list again, and
        /// Cancel throws "Action aborted", so a caller either gets a return with no Rhino process
        /// running or an exception.
        /// </summary>
        public static void CheckRhinoOpen()
        {
            while (CheckRhinoProcess())
            {
                if (MessageBox.Show("Please, close all Rhinoceros instance before to continue.", "Norviren.net", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Error) == DialogResult.Cancel)
                {
                    throw new Exception("Action aborted");
                }
            }
        }

        static bool CheckRhinoProcess()
        {
            foreach (var process in Process.GetProcesses())
            {
                // The test is a case-sensitive substring match, so any process whose name contains
                // "Rhino" counts, not just Rhino.exe.
                if (process.ProcessName.Contains("Rhino"))
                {
                    return true; 
                }
            }
            return false; 
        }

        public static Assembly Caller { get; set; }
        /// <summary>
        /// Reads the version's Install key, for example Software\McNeel\Rhinoceros\7.0\Install for
        /// 7. It returns null when that key is absent or when neither of its path values holds a
        /// string.
        /// </summary>
        public static string GetRhino6x64Path(int rhinoVersion)
        {
            return SearchSpecificRegKey(
                $"{RhinoRegistryRoot(rhinoVersion)}\\Install");
        }

        /// <summary>
        /// Uses the same lookup as a Rhino version, but under Software\McNeel\RhiExec.
        /// </summary>
        public static string GetRhiExecPath()
        {
            return SearchSpecificRegKey($@"{McNeelRegistryRoot}\RhiExec");
        }

        public static string McNeelRegistryRoot
        {
            get { return @"Software\McNeel"; }
        }

        /// <summary>
        /// Builds the version key with a ".0" suffix, so 8 gives Software\McNeel\Rhinoceros\8.0.
        /// Every per-version registry path in this class starts from here.
        /// </summary>
        public static string RhinoRegistryRoot(int rhinoVersion)
        {
            return $@"{McNeelRegistryRoot}\Rhinoceros\{rhinoVersion}.0";
        }

        /// <summary>
        /// Returns only versions above 5 whose Rhino.exe, as found by GetRhino6x64Path, exists on
        /// disk. Any failure yields an empty array, so the caller simply gets no versions. A
        /// missing Rhinoceros key is one such failure: OpenSubKey returns null and GetSubKeyNames
        /// then throws.
        /// </summary>
        public static int[] GetRhinoVersions()
        {
            try
            {
                List<int> versions = new List<int>();  
                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine,
                           RegistryView.Registry64))
                {
                    var keys = RegKey
                        .OpenSubKey($@"{McNeelRegistryRoot}\Rhinoceros")
                        .GetSubKeyNames();
                    foreach(var key in keys)
                    {
                        // NumberStyles.Any allows a decimal point, and an int parse accepts it
                        // when the fraction is all zeros. So "7.0" gives 7, while "7.5" and
                        // non-numeric names fail and are skipped. The fixed en-US culture makes
                        // '.' the separator whatever the user's locale.
                        if(int.TryParse(key, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out int version))
                        {
                            if(version > 5)
                            {
                                // File.Exists returns false for a null path, so a version with no
                                // install path is dropped as well.
                                if(File.Exists(GetRhino6x64Path(version)))
                                {
                                    versions.Add(version);
                                }
                            }
                        }
                    }
                    return versions.ToArray();
                }                
            }
            catch
            {
                return new int[] {  };
            }
        }

        /// <summary>
        /// Copies the value names and values under the version's Global
        /// Options\Plug-Ins\&lt;plug-in id&gt; of the given key into PluginOptions. Non-string
        /// values are stored as null.
        /// </summary>
        static void SetPluginOptions(RegistryKey key, RhinoPluginInfo plugin, int rhinoVersion)
        {           
            // These are the same subkeys CleanLocked deletes. IsDisabled later looks up
            // LoadProtection in the dictionary filled here.
            using (var pOptions = key.OpenSubKey(
                $@"{RhinoRegistryRoot(rhinoVersion)}\Global Options\Plug-Ins"))
            if (pOptions != null)
            {
                using (var po = pOptions.OpenSubKey(plugin.PlugInId.ToString()))
                if (po != null)
                {
                    foreach (var pKey in po.GetValueNames())
                    {                       
                        plugin.PluginOptions.Add(pKey, po.GetValue(pKey) as string);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one hive's Plug-Ins key for the version. Subkeys whose name is not a GUID are
        /// skipped; any other failure is rethrown wrapped and fails the whole hive. Only vendor
        /// plug-ins are returned unless IncludeMcNeel is set.
        /// </summary>
        static RhinoPluginInfo[] GetInstalledPluginsByKey(RegistryKey key, bool IsJusMe, int rhinoVersion, bool IncludeMcNeel = false)
        {
            try
            {
                List<RhinoPluginInfo> plugins = new List<RhinoPluginInfo>();

                var path = RhinoRegistryRoot(rhinoVersion) + "\\Plug-Ins";
                // A version with no Plug-Ins key in this hive gives an empty array.
                using (var regKey = key.OpenSubKey(path))
                if (regKey != null)
                {
                    var lst = regKey.GetSubKeyNames();
                    foreach (var s in lst)
                    {
                        if (!Guid.TryParse(s, out Guid plugInId))
                        {
                            continue;
                        }
                        using (var plugInKey = regKey.OpenSubKey(s))
                        {
                            // The "as string" cast turns missing or non-string values into null. A
                            // null Organization then replaces the constructor's "Unknown".
                            string org = plugInKey.GetValue("Organization") as string;
                            string fileName = plugInKey.GetValue("FileName") as string;
                            string pluginname = plugInKey.GetValue("Name") as string;
                            // Hive records which root the plug-in was read from, so that
                            // CleanPlugin and CleanPlugins later open the same root. IsJusMe is
                            // true for both CurrentUser views.
                            var hive = RegistryHive.LocalMachine;
                            if (IsJusMe)
                            {
                                hive = RegistryHive.CurrentUser;
                            }


                            // RegPath takes the key's full name, which starts with the root name
                            // such as HKEY_LOCAL_MACHINE\. CleanPlugin strips that prefix so it
                            // can delete the key relative to the base key. FolderPath starts as
                            // the plug-in key's FileName value and may be narrowed below.
                            var pluginInfo =
                                new RhinoPluginInfo(plugInId, hive)
                                {
                                    Organization = org,
                                    RegPath = plugInKey.ToString(),
                                    FolderPath = fileName,
                                    JusMe = IsJusMe,
                                    Name = pluginname
                                };

                            using (var commandListKey = plugInKey.OpenSubKey("CommandList"))
                            {
                                // This is null when there is no CommandList subkey; checkNorviren
                                // allows for that.
                                pluginInfo.CommandList = commandListKey?.GetValueNames();
                            }
                            // Copies the PlugIn subkey's values, storing non-string ones as null.
                            // Its FileName entry, not the one read above, is what the folder
                            // narrowing below uses.
                            using (var plugInPKey = plugInKey.OpenSubKey("PlugIn"))
                            {
                                if (plugInPKey != null)
                                {
                                    var plKeys = plugInPKey.GetValueNames();
                                    foreach(var pk in plKeys)
                                    {
                                        pluginInfo.PlugIn.Add(pk, plugInPKey.GetValue(pk) as string);
                                    }
                                }
                            }

                            // Narrows FolderPath to the plug-in's own folder. For example,
                            // C:\X\Plug-ins\Foo 1.2\bin\Foo.rhp with Name "Foo" is cut at the
                            // first backslash after "Foo", giving C:\X\Plug-ins\Foo 1.2. The
                            // name is looked for after "Plug-ins", so a folder above it with the
                            // same name is not taken. The result is kept only if that directory
                            // exists. The "Plug-ins" test is case-sensitive, and a plug-in without a
                            // name keeps its file path.
                            if (pluginInfo.PlugIn.ContainsKey("FileName"))
                            {
                                if(!string.IsNullOrEmpty(pluginInfo.PlugIn["FileName"]))
                                {
                                    var dllFile = pluginInfo.PlugIn["FileName"];
                                    if (dllFile.Contains("Plug-ins") && !string.IsNullOrEmpty(pluginInfo.Name))
                                    {
                                        var index = dllFile.IndexOf(pluginInfo.Name, dllFile.IndexOf("Plug-ins") + "Plug-ins".Length);
                                        if(index != -1)
                                        {
                                            // The backslash is searched for from the name's
                                            // position. If the name is the last segment and has no
                                            // backslash after it, FolderPath keeps the plain
                                            // FileName value.
                                            var indexB = dllFile.IndexOf("\\", index);
                                            if(indexB != -1)
                                            {
                                                var testpath = dllFile.Substring(0, indexB);
                                                if(Directory.Exists(testpath))
                                                {
                                                    pluginInfo.FolderPath = testpath;
                                                }
                                            }
                                        }
                                    }                                    
                                }
                            }                           

                            // must be here
                            SetPluginOptions(key, pluginInfo, rhinoVersion);
                            // IsNorviren reads Organization, Name and CommandList, so all three
                            // must be filled in before this test.
                            if (pluginInfo.IsNorviren || IncludeMcNeel)
                            {
                                plugins.Add(pluginInfo);
                            }
                        }
                    }
                }

                return plugins.ToArray();
            }
            catch (Exception ex)
            {
                // Only the message survives this wrap, and GetInstalledPlugins wraps it again. A
                // failure therefore reads "GetInstalledPlugins(): GetInstalledPluginsByKey():
                // ...".
                throw new Exception($"GetInstalledPluginsByKey(): {ex.Message}");
            }
        }

        /// <summary>
        /// Collects plug-ins from three sources in order. First the 64-bit LocalMachine view, as
        /// all-users entries, then the 64-bit CurrentUser view. The 32-bit CurrentUser view is read
        /// only when the 64-bit CurrentUser view returned nothing. Entries from both CurrentUser
        /// views are marked JusMe, and a failure in any source ends the whole call with an
        /// exception.
        /// </summary>
        public static RhinoPluginInfo[] GetInstalledPlugins(int rhinoVersion, bool IncludeMcNeel = false)
        {
            try
            {
                List<RhinoPluginInfo> regKeys = new List<RhinoPluginInfo>();
                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine,
                           RegistryView.Registry64))
                {
                    // LocalMachine entries come first in the result, ahead of the per-user ones.
                    regKeys.AddRange(GetInstalledPluginsByKey(RegKey, false, rhinoVersion, IncludeMcNeel));
                }

                var found = false; 
                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.CurrentUser,
                           RegistryView.Registry64))
                {

                    var plgs = GetInstalledPluginsByKey(RegKey, true, rhinoVersion, IncludeMcNeel);
                    regKeys.AddRange(plgs);
                    // found counts only plug-ins that passed the vendor filter. A CurrentUser hive
                    // holding only other vendors' plug-ins still triggers the 32-bit read unless
                    // IncludeMcNeel is set.
                    found = plgs.Length > 0;
                }

                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.CurrentUser,
                           RegistryView.Registry32))
                {
                    if (!found)
                    {
                        regKeys.AddRange(GetInstalledPluginsByKey(RegKey, true, rhinoVersion, IncludeMcNeel));
                    }
                }

                return regKeys.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception($"GetInstalledPlugins(): {ex.Message}");
            }
        }

        /// <summary>
        /// Looks only in the 64-bit LocalMachine view. InstallPath wins, with System\Rhino.exe
        /// appended, so C:\R\ gives C:\R\System\Rhino.exe. Otherwise executable.x64 is returned as
        /// stored, and null when neither value is a non-empty string.
        /// </summary>
        static string SearchSpecificRegKey(string keyName)
        {
            using (var RegKey =
                 RegistryKey.OpenBaseKey(
                         RegistryHive.LocalMachine,
                         RegistryView.Registry64)
                 .OpenSubKey(keyName))
            if (RegKey != null)
            {
                var value = RegKey.GetValue("InstallPath") as string;
                if (!string.IsNullOrEmpty(value))
                {
                    return Path.Combine(value, @"System\Rhino.exe");
                }

                value = RegKey.GetValue("executable.x64") as string;
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            return null;
        }

        static string FormatResourceName(Assembly assembly, string resourceName)
        {
            return assembly.GetName().Name + "." + resourceName.Replace(" ", "_")
                                                               .Replace("\\", ".")
                                                               .Replace("/", ".");
        }

        /// <summary>
        /// Deletes every subkey of the version's Global Options\Plug-ins in three views: 64-bit
        /// LocalMachine, 64-bit CurrentUser and 32-bit CurrentUser. A view without that key is
        /// skipped. Any other failure stops the remaining views and is rethrown with the original
        /// message.
        /// </summary>
        public static void CleanLocked(int rhinoVersion)
        {            
            try
            {
                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.LocalMachine,
                           RegistryView.Registry64))
                {
                    var root = RhinoRegistryRoot(rhinoVersion) + "\\Global Options\\Plug-ins";
                    using (var regKey = RegKey.OpenSubKey(root))
                    if (regKey != null)
                    {
                        var list = regKey.GetSubKeyNames();
                        foreach (var plg in list)
                        {                            
                            // Each subkey is removed with its whole tree, by full path from the
                            // base key.
                            RegKey.DeleteSubKeyTree(root + "\\" + plg);
                        }
                    }
                }

                using (var RegKey =
                    RegistryKey.OpenBaseKey(
                        RegistryHive.CurrentUser,
                        RegistryView.Registry64))
                {
                    var root = RhinoRegistryRoot(rhinoVersion) + "\\Global Options\\Plug-ins";
                    using (var regKey = RegKey.OpenSubKey(root))
                    if (regKey != null)
                    {
                        var list = regKey.GetSubKeyNames();
                        foreach (var plg in list)
                        {
                            RegKey.DeleteSubKeyTree(root + "\\" + plg);
                        }
                    }
                }

                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           RegistryHive.CurrentUser,
                           RegistryView.Registry32))
                {
                    var root = RhinoRegistryRoot(rhinoVersion) + "\\Global Options\\Plug-ins";
                    using (var regKey = RegKey.OpenSubKey(root))
                    if (regKey != null)
                    {
                        var list = regKey.GetSubKeyNames();
                        foreach (var plg in list)
                        {
                            RegKey.DeleteSubKeyTree(root + "\\" + plg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"GetInstalledPlugins(): {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes toolbar files from the user's roaming McNeel\Rhinoceros\7.0\UI\Plug-ins folder.
        /// It removes &lt;Name&gt;.rui first, then, for each given .rui path, a file of the same
        /// file name in that folder, wherever the original was found. Missing files are skipped,
        /// and other errors are rethrown with the inner exception kept.
        /// </summary>
        static void RemoveRuiFiles(RhinoPluginInfo rhinoPluginInfo, IEnumerable<string> ruiFiles)
        {
            try
            {
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $@"McNeel\Rhinoceros\7.0\UI\Plug-ins");
                var ruiName = rhinoPluginInfo.Name + ".rui";
                var path = Path.Combine(folderPath, ruiName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                foreach (var ruiFile in ruiFiles)
                {
                    ruiName = Path.GetFileName(ruiFile);
                    path = Path.Combine(folderPath, ruiName);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("RemoveRuiFiles: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Removes one plug-in in this order: its folder, the folder directly under Plug-Ins, a
        /// bracket variant of that folder, matching .rui files, and finally its registry key. All
        /// of this runs only when FolderPath is an existing directory. A failure at any step leaves
        /// the later steps undone and surfaces as "Clean: -&gt; " plus the message.
        /// </summary>
        public static void CleanPlugin(RhinoPluginInfo plugin)
        {
            try
            {
                using (var RegKey =
                       RegistryKey.OpenBaseKey(
                           plugin.Hive,
                           RegistryView.Registry64))
                {
                    // Stripping the prefix makes the path relative to the base key opened from
                    // plugin.Hive. For a CurrentUser plug-in the second Replace starts again from
                    // RegPath. A null RegPath stays null.
                    var regPath = plugin.RegPath?.Replace("HKEY_LOCAL_MACHINE\\", "");
                    if (plugin.Hive == RegistryHive.CurrentUser)
                    {
                        regPath = plugin.RegPath?.Replace("HKEY_CURRENT_USER\\", "");
                    }

                    if (Directory.Exists(plugin.FolderPath))
                    {
                        // The .rui list has to be taken before the folder is deleted, since
                        // RemoveRuiFiles needs those file names.
                        var ruiFiles = Directory.GetFiles(plugin.FolderPath, "*.rui", SearchOption.AllDirectories);

                        DeleteFolder(plugin.FolderPath);

                        // Walks FolderPath up to the first "Plug-Ins" segment (case-insensitive)
                        // and appends the next one, giving the folder directly under Plug-Ins. For
                        // example, C:\X\Plug-ins\Foo 1.2\bin gives C:\X\Plug-ins\Foo 1.2. With no
                        // segment after Plug-Ins, fsDir stays FolderPath, deleted above.
                        var fsDir = string.Empty;
                        var folders = plugin.FolderPath.Split('\\');
                        int depth = 0;
                        for (int i = 0; i < folders.Length; i++)
                        {
                            fsDir = System.IO.Path.Combine(fsDir, folders[i]);
                            if (depth == 0)
                            {
                                // Path.Combine("", "C:") gives "C:", and combining "X" onto that
                                // would give the drive-relative "C:X". Adding a backslash to the
                                // first segment makes it "C:\" instead.
                                fsDir = fsDir + "\\";
                            }
                            depth++;
                            if (folders[i].Equals("Plug-Ins", StringComparison.OrdinalIgnoreCase))
                            {
                                break;
                            }
                        }
                        // When no segment is Plug-Ins, the loop runs to the end and depth equals
                        // the segment count. fsDir is then FolderPath rebuilt, so the second
                        // delete targets the same folder.
                        if (depth < folders.Length)
                        {
                            fsDir = System.IO.Path.Combine(fsDir, folders[depth]);
                        }

                        DeleteFolder(fsDir);

                        // Also deletes the other bracket spelling of the folder, so
                        // C:\X\Plug-ins\Foo {A} also removes C:\X\Plug-ins\Foo (A), and the
                        // reverse. A name with neither bracket is just deleted again, which
                        // DeleteFolder skips once the folder is gone.
                        if (fsDir.Contains("{"))
                        {
                            fsDir = fsDir.Replace("{", "(").Replace("}", ")");
                        }
                        else
                        {
                            fsDir = fsDir.Replace("(", "{").Replace(")", "}");
                        }
                        DeleteFolder(fsDir);

                        RemoveRuiFiles(plugin, ruiFiles);                        
                        // Passing false lets an already missing key pass without an exception.
                        RegKey.DeleteSubKeyTree(regPath, false);                        
                    }                    
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Clean: -> " + ex.Message);
            }
        }

        /// <summary>
        /// Tries up to ten times. Success or an absent folder ends the loop, while an IOException,
        /// such as a file still in use, triggers a GC.Collect and a one-second wait before
        /// retrying. Other exceptions, such as UnauthorizedAccessException, propagate at once.
        /// After ten IOExceptions the method returns with no error and the folder is left in place.
        /// </summary>
        static void DeleteFolder(string folder)
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (IOException)
                {
                    GC.Collect();
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Deletes only the registry keys of the given plug-ins and leaves files alone. Null
        /// entries are skipped. With OnlyNorviren true, the default, only plug-ins that IsNorviren
        /// accepts are touched. Each failure is swallowed so the rest still run, and missing keys
        /// are ignored.
        /// </summary>
        public static void CleanPlugins(RhinoPluginInfo[] Plugins, bool OnlyNorviren = true)
        {
            foreach (var plugin in Plugins)
            {
                if (plugin != null)
                {
                    if (plugin.IsNorviren || !OnlyNorviren)
                    {
                        try
                        {
                            using (var RegKey =
                                   RegistryKey.OpenBaseKey(
                                       plugin.Hive,
                                       RegistryView.Registry64))
                            {
                                var regPath = plugin.RegPath?.Replace("HKEY_LOCAL_MACHINE\\", "");
                                if (plugin.Hive == RegistryHive.CurrentUser)
                                {
                                    regPath = plugin.RegPath?.Replace("HKEY_CURRENT_USER\\", "");
                                }
                                RegKey.DeleteSubKeyTree(regPath, false);
                            }
                        } 
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
