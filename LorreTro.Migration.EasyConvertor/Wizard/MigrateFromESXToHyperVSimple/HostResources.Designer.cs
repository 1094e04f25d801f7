namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
    partial class HostResources
    {
        private System.Windows.Forms.Label lSelectedHost;
        private System.Windows.Forms.Label lPrompt;
        private System.Windows.Forms.TextBox txtStoreVMPath;
        private System.Windows.Forms.Label lStoreVMLocation;
        private System.Windows.Forms.Label lVMPathGroup;
        private System.Windows.Forms.Button butBrowseVMLocation;
        private System.Windows.Forms.Button butBrowseVMDiskLocation;
        private System.Windows.Forms.TextBox txtStoreVMDiskPath;
        private System.Windows.Forms.Label lStoreVMDiskLocation;
        private System.Windows.Forms.ListView lvNetworks;
        private System.Windows.Forms.Label lVirtualNetworks;
        private System.Windows.Forms.Label lVirtualNetworksGroup;
        private System.Windows.Forms.Label lSelectedHostName;

        private void InitializeComponent()
        {
            this.lSelectedHost = new System.Windows.Forms.Label();
            this.lPrompt = new System.Windows.Forms.Label();
            this.lSelectedHostName = new System.Windows.Forms.Label();
            this.txtStoreVMPath = new System.Windows.Forms.TextBox();
            this.lStoreVMLocation = new System.Windows.Forms.Label();
            this.lVMPathGroup = new System.Windows.Forms.Label();
            this.butBrowseVMLocation = new System.Windows.Forms.Button();
            this.butBrowseVMDiskLocation = new System.Windows.Forms.Button();
            this.txtStoreVMDiskPath = new System.Windows.Forms.TextBox();
            this.lStoreVMDiskLocation = new System.Windows.Forms.Label();
            this.lvNetworks = new System.Windows.Forms.ListView();
            this.lVirtualNetworks = new System.Windows.Forms.Label();
            this.lVirtualNetworksGroup = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lSelectedHost
            // 
            this.lSelectedHost.AutoSize = true;
            this.lSelectedHost.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSelectedHost.Location = new System.Drawing.Point(20, 56);
            this.lSelectedHost.Name = "lSelectedHost";
            this.lSelectedHost.Size = new System.Drawing.Size(114, 17);
            this.lSelectedHost.TabIndex = 1;
            this.lSelectedHost.Text = "Selected Host:";
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lPrompt.ForeColor = System.Drawing.SystemColors.HotTrack;
            this.lPrompt.Location = new System.Drawing.Point(20, 20);
            this.lPrompt.Name = "lPrompt";
            this.lPrompt.Size = new System.Drawing.Size(454, 24);
            this.lPrompt.TabIndex = 0;
            this.lPrompt.Text = "Specify host resources to use for new virtual machine";
            // 
            // lSelectedHostName
            // 
            this.lSelectedHostName.AutoSize = true;
            this.lSelectedHostName.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lSelectedHostName.Location = new System.Drawing.Point(140, 56);
            this.lSelectedHostName.Name = "lSelectedHostName";
            this.lSelectedHostName.Size = new System.Drawing.Size(39, 17);
            this.lSelectedHostName.TabIndex = 2;
            this.lSelectedHostName.Text = "host";
            // 
            // txtStoreVMPath
            // 
            this.txtStoreVMPath.Location = new System.Drawing.Point(50, 131);
            this.txtStoreVMPath.Name = "txtStoreVMPath";
            this.txtStoreVMPath.Size = new System.Drawing.Size(360, 22);
            this.txtStoreVMPath.TabIndex = 5;
            // 
            // lStoreVMLocation
            // 
            this.lStoreVMLocation.AutoSize = true;
            this.lStoreVMLocation.Location = new System.Drawing.Point(50, 110);
            this.lStoreVMLocation.Name = "lStoreVMLocation";
            this.lStoreVMLocation.Size = new System.Drawing.Size(239, 17);
            this.lStoreVMLocation.TabIndex = 4;
            this.lStoreVMLocation.Text = "Store virtual machine in this location:";
            // 
            // lVMPathGroup
            // 
            this.lVMPathGroup.AutoSize = true;
            this.lVMPathGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lVMPathGroup.Location = new System.Drawing.Point(23, 85);
            this.lVMPathGroup.Name = "lVMPathGroup";
            this.lVMPathGroup.Size = new System.Drawing.Size(166, 17);
            this.lVMPathGroup.TabIndex = 3;
            this.lVMPathGroup.Text = "Virtual Machine Paths";
            // 
            // butBrowseVMLocation
            // 
            this.butBrowseVMLocation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butBrowseVMLocation.Location = new System.Drawing.Point(426, 126);
            this.butBrowseVMLocation.Name = "butBrowseVMLocation";
            this.butBrowseVMLocation.Size = new System.Drawing.Size(83, 32);
            this.butBrowseVMLocation.TabIndex = 6;
            this.butBrowseVMLocation.Text = "Browse...";
            this.butBrowseVMLocation.UseVisualStyleBackColor = true;
            // 
            // butBrowseVMDiskLocation
            // 
            this.butBrowseVMDiskLocation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butBrowseVMDiskLocation.Location = new System.Drawing.Point(426, 173);
            this.butBrowseVMDiskLocation.Name = "butBrowseVMDiskLocation";
            this.butBrowseVMDiskLocation.Size = new System.Drawing.Size(83, 32);
            this.butBrowseVMDiskLocation.TabIndex = 9;
            this.butBrowseVMDiskLocation.Text = "Browse...";
            this.butBrowseVMDiskLocation.UseVisualStyleBackColor = true;
            // 
            // txtStoreVMDiskPath
            // 
            this.txtStoreVMDiskPath.Location = new System.Drawing.Point(50, 178);
            this.txtStoreVMDiskPath.Name = "txtStoreVMDiskPath";
            this.txtStoreVMDiskPath.Size = new System.Drawing.Size(360, 22);
            this.txtStoreVMDiskPath.TabIndex = 8;
            // 
            // lStoreVMDiskLocation
            // 
            this.lStoreVMDiskLocation.AutoSize = true;
            this.lStoreVMDiskLocation.Location = new System.Drawing.Point(50, 157);
            this.lStoreVMDiskLocation.Name = "lStoreVMDiskLocation";
            this.lStoreVMDiskLocation.Size = new System.Drawing.Size(360, 17);
            this.lStoreVMDiskLocation.TabIndex = 7;
            this.lStoreVMDiskLocation.Text = "Store virtual machine virtual hard disk(s) in this location:";
            // 
            // lvNetworks
            // 
            this.lvNetworks.CheckBoxes = true;
            this.lvNetworks.FullRowSelect = true;
            this.lvNetworks.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvNetworks.HideSelection = false;
            this.lvNetworks.Location = new System.Drawing.Point(26, 258);
            this.lvNetworks.Name = "lvNetworks";
            this.lvNetworks.Size = new System.Drawing.Size(488, 124);
            this.lvNetworks.TabIndex = 12;
            this.lvNetworks.UseCompatibleStateImageBehavior = false;
            this.lvNetworks.View = System.Windows.Forms.View.Details;
            // 
            // lVirtualNetworks
            // 
            this.lVirtualNetworks.AutoSize = true;
            this.lVirtualNetworks.Location = new System.Drawing.Point(26, 237);
            this.lVirtualNetworks.Name = "lVirtualNetworks";
            this.lVirtualNetworks.Size = new System.Drawing.Size(396, 17);
            this.lVirtualNetworks.TabIndex = 11;
            this.lVirtualNetworks.Text = "Specify which virtual network(s) to use for the virtual machine:";
            // 
            // lVirtualNetworksGroup
            // 
            this.lVirtualNetworksGroup.AutoSize = true;
            this.lVirtualNetworksGroup.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lVirtualNetworksGroup.Location = new System.Drawing.Point(21, 212);
            this.lVirtualNetworksGroup.Name = "lVirtualNetworksGroup";
            this.lVirtualNetworksGroup.Size = new System.Drawing.Size(126, 17);
            this.lVirtualNetworksGroup.TabIndex = 10;
            this.lVirtualNetworksGroup.Text = "Virtual Networks";
            // 
            // HostResources
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(120F, 120F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.lVirtualNetworksGroup);
            this.Controls.Add(this.lvNetworks);
            this.Controls.Add(this.lVirtualNetworks);
            this.Controls.Add(this.butBrowseVMDiskLocation);
            this.Controls.Add(this.txtStoreVMDiskPath);
            this.Controls.Add(this.lStoreVMDiskLocation);
            this.Controls.Add(this.butBrowseVMLocation);
            this.Controls.Add(this.txtStoreVMPath);
            this.Controls.Add(this.lStoreVMLocation);
            this.Controls.Add(this.lVMPathGroup);
            this.Controls.Add(this.lSelectedHostName);
            this.Controls.Add(this.lSelectedHost);
            this.Controls.Add(this.lPrompt);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "HostResources";
            this.Size = new System.Drawing.Size(578, 423);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
