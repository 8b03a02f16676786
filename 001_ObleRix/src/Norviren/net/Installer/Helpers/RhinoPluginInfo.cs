/*
 * Holds what the registry says about one Rhino plug-in and answers questions about it from those
 * values. The constructor gives every string, array and dictionary a non-null default, and
 * RhinoPathHelper then overwrites them from the plug-in's key. IsNorviren, IsDisabled and IsMcNeel
 * are computed on each read from the current values, so they follow any later change to the
 * properties.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Norviren.net.Installer.Helpers
{
    public class RhinoPluginInfo
    {
        public Guid PlugInId { get; private set; }
        public RegistryHive Hive { get; private set; }
        /// <summary>
        /// Organization starts as "Unknown", so IsMcNeel and ReadyToBeInstalled are both false
        /// until it is set. Assigning null later makes ReadyToBeInstalled true.
        /// </summary>
        public RhinoPluginInfo(Guid guid, RegistryHive registryHive)
        {
            PlugInId = guid;
            Organization = "Unknown";
            FolderPath = string.Empty;
            RegPath = string.Empty;
            CommandList = new string[] {  };
            Name = string.Empty;
            Hive = registryHive;
            PluginOptions = new Dictionary<string, string>();
            PlugIn = new Dictionary<string, string>();
        }       

        public bool IsDisabled
        {
            get
            {                
                // Returns true only when a LoadProtection entry, matched case-sensitively, holds
                // exactly "2". A missing entry, another value, or a non-string value stored as
                // null all give false.
                foreach(var kvp in PluginOptions)
                {
                    if(kvp.Key.Equals("LoadProtection"))
                    {
                        return kvp.Value == "2"; 
                    }
                }
                return false; 
            }
        }

        public bool IsMcNeel
        {
            get
            {
                if(Organization != null)
                {
                    // The match is case-sensitive, so "McNeel" counts but "mcneel" does not.
                    return Organization.Contains("McNeel"); 
                }
                return false; 
            }
        }
        public bool JusMe { get; set; }
        public bool IsNorviren
        {
            get
            {
                return checkNorviren();          
            }
        }

        public bool ReadyToBeInstalled
        {
            get
            {
                // This is true only when Organization is null, which happens when the registry's
                // Organization value is absent or not a string.
                return Organization == null; 
            }
        }

        public string RegPath { get; set; }
        public string FolderPath { get; set; }
        public string Organization { get; set; }
        public string Name { get; set; }
        public string[] CommandList { get; set; }
        /// <summary>
        /// Counts a plug-in as this vendor's when, ignoring case, Organization or Name contains
        /// "norviren", or Name or any command starts with "s3d_" or "rd_". Any exception counts as
        /// not this vendor's.
        /// </summary>
        bool checkNorviren()
        {
            try
            {
                if (!string.IsNullOrEmpty(Organization) && Organization.ToLower().Contains("norviren"))
                {
                    return true;
                }

                if (!string.IsNullOrEmpty(Name))
                {
                    // The tests run on the lowered name, so a Name such as "RD_Tools" matches
                    // through "rd_".
                    if(Name.ToLower().StartsWith("s3d_"))
                    {
                        return true; 
                    }
                    if (Name.ToLower().StartsWith("rd_"))
                    {
                        return true;
                    }
                    
                    if (Name.ToLower().Contains("norviren"))
                    {
                        return true;
                    }
                }
                
                if (CommandList != null) 
                {
                    foreach (var cmd in CommandList)
                    {
                        if(cmd.ToLower().StartsWith("s3d_"))
                        {
                            return true;
                        }
                        if (cmd.ToLower().StartsWith("rd_"))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false; 
            }
        }

        public bool LoadProtectionEnabled { get; set; }
        public Dictionary<string, string> PluginOptions { get; set; }

        public Dictionary<string, string> PlugIn { get; set; }
    }
}
