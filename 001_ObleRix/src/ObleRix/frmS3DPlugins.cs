/*
 * Dialog that lists plug-ins as checkable items, all checked at first, and returns the checked
 * ones through PluginToReset. Items are split into "All users" and "Just Me" groups by JusMe. The
 * chkSelect box and the items mirror each other in both directions, and the isBusy flag stops each
 * side's handler from reacting to changes made by the other.
 */
using Norviren.net.Installer.Helpers;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ObleRix
{
    public partial class frmS3DPlugins : Form
    {
        private bool isBusy;
        /// <summary>
        /// Built afresh on every read from the current check marks. The foreach cast relies on
        /// every item being an S3dItem, which the constructor ensures.
        /// </summary>
        public RhinoPluginInfo[] PluginToReset
        {
            get
            {
                List<RhinoPluginInfo> info = new List<RhinoPluginInfo>();
                foreach(S3dItem i in this.listView1.Items)
                {
                    if(i != null)
                    {
                        if(i.Checked)
                        {
                            info.Add(i.RhinoPlugin);                            
                        }
                    }
                }
                return info.ToArray(); 
            }
        }

        /// <summary>
        /// The order of tests matters for an empty list: 0 equals Count, so the box becomes
        /// Checked. With 5 items and 2 checked, neither of the first two tests holds and the box
        /// becomes Indeterminate.
        /// </summary>
        public void SetCheckBox()
        {
            if(PluginToReset.Length == listView1.Items.Count)
            {
                chkSelect.CheckState = CheckState.Checked; 
            }
            else if(PluginToReset.Length == 0)
            {
                chkSelect.CheckState = CheckState.Unchecked;
            }
            else if(PluginToReset.Length < listView1.Items.Count)
            {
                chkSelect.CheckState = CheckState.Indeterminate; 
            }
        }
        public frmS3DPlugins(RhinoPluginInfo[] pluginInfos)
        {
            InitializeComponent();
            var allUsersGroup = new ListViewGroup("All users");
            var justMeGroup = new ListViewGroup("Just Me");
            listView1.Groups.Add(allUsersGroup);
            listView1.Groups.Add(justMeGroup);
            listView1.View = View.List; 
            foreach (var pInfo in pluginInfos)
            {
                var group = allUsersGroup; 
                if(pInfo.JusMe)
                {
                    group = justMeGroup; 
                }

                var lItem = new S3dItem(pInfo, group);
                var i = listView1.Items.Add(lItem);
                i.Checked = true;                
            }
            isBusy = false;            
        }

        private void listView1_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (!isBusy)
            {
                // Setting the box state raises chkSelect's CheckStateChanged, which returns early
                // while isBusy is true, so the item marks are not overwritten.
                this.isBusy = true;
                SetCheckBox();
                this.isBusy = false;
            }
        }

        /// <summary>
        /// Copies the box state to every item when the user sets the box, from the mixed state too
        /// (it is wired to CheckStateChanged). A state that SetCheckBox sets while isBusy leaves
        /// the items alone.
        /// </summary>
        private void chkSelect_CheckedChanged(object sender, EventArgs e)
        {
            if (isBusy)
            {
                return;
            }
            this.isBusy = true;
            try
            {
                foreach (S3dItem i in listView1.Items)
                {
                    // Each assignment raises ItemChecked, which isBusy turns into a no-op, so the
                    // box is not recomputed per item. CheckBox.Checked is true for Indeterminate
                    // as well as Checked.
                    i.Checked = chkSelect.Checked;
                }
            }
            finally
            {
                this.isBusy = false; 
            }
        }
    }

   class S3dItem : ListViewItem
    {
        public RhinoPluginInfo RhinoPlugin { get; private set; }
        /// <summary>
        /// The item text shows the scope and the name, for example "Current User -&gt; Foo" for a
        /// JusMe plug-in.
        /// </summary>
        public S3dItem(RhinoPluginInfo pluginInfo, ListViewGroup group) : base(pluginInfo.JusMe ? $"Current User -> {pluginInfo.Name}" : $"All User -> {pluginInfo.Name}", group)
        {
            RhinoPlugin = pluginInfo; 
        }
    }
}
