/*
 * Shows a small fixed-size dialog that asks for a single folder name and exposes the typed text
 * through Directory. Pressing OK checks the name against the platform's invalid file-name
 * characters and closes with DialogResult.OK only if none are found. Cancel closes the dialog with
 * the result assigned in the designer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace LorreTro.Migration.EasyConvertor
{
    /// <summary>
    /// Class represents dialog for entering directory name.
    /// </summary>
    public class EnterFolderNameDlg : Form
    {
        private IContainer components;
        private Label lFolder;
        private TextBox txtFolder;
        private Button butOK;
        private Button butCancel;

        /// <summary>
        /// The name of the catalogue entered in dialog
        /// </summary>
        public string Directory { get { return txtFolder.Text; } }

        /// <summary>
        /// Dialog's constructor
        /// </summary>
        public EnterFolderNameDlg()
        {
            InitializeComponent();
            // Focus starts in the text box so the user can type at once, and Enter triggers OK
            // through AcceptButton.
            ActiveControl = txtFolder;
        }

        /// <summary>
        /// When clicked, accepts the changes and exit.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void butOK_Click(object sender, EventArgs e)
        {
            // Each invalid character is tested separately, so "a/b" fails on '/', while empty text
            // passes.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                if (Directory.Contains(invalidChar))
                {
                    MessageBox.Show("Invalid folder name.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning here leaves the dialog open so the name can be corrected.
                    return;
                } 
                    

            // An OK result tells the caller that Directory passed the character check.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lFolder = new System.Windows.Forms.Label();
            txtFolder = new System.Windows.Forms.TextBox();
            butOK = new System.Windows.Forms.Button();
            butCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // lFolder
            // 
            lFolder.AutoSize = true;
            lFolder.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            lFolder.Location = new System.Drawing.Point(11, 17);
            lFolder.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            lFolder.Name = "lFolder";
            lFolder.Size = new System.Drawing.Size(121, 19);
            lFolder.TabIndex = 2;
            lFolder.Text = "Enter folder name:";
            // 
            // txtFolder
            // 
            txtFolder.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            txtFolder.Location = new System.Drawing.Point(136, 14);
            txtFolder.Margin = new System.Windows.Forms.Padding(2);
            txtFolder.Name = "txtFolder";
            txtFolder.Size = new System.Drawing.Size(255, 26);
            txtFolder.TabIndex = 3;
            // 
            // butOK
            // 
            butOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
            butOK.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            butOK.Location = new System.Drawing.Point(243, 53);
            butOK.Margin = new System.Windows.Forms.Padding(2);
            butOK.Name = "butOK";
            butOK.Size = new System.Drawing.Size(72, 26);
            butOK.TabIndex = 0;
            butOK.Text = "OK";
            butOK.UseVisualStyleBackColor = true;
            butOK.Click += new System.EventHandler(butOK_Click);
            // 
            // butCancel
            // 
            butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            butCancel.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            butCancel.Location = new System.Drawing.Point(319, 53);
            butCancel.Margin = new System.Windows.Forms.Padding(2);
            butCancel.Name = "butCancel";
            butCancel.Size = new System.Drawing.Size(72, 26);
            butCancel.TabIndex = 1;
            butCancel.Text = "Cancel";
            butCancel.UseVisualStyleBackColor = true;
            // 
            // EnterFolderNameDlg
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.Window;
            AcceptButton = butOK;
            CancelButton = butCancel;
            ClientSize = new System.Drawing.Size(401, 90);
            Controls.Add(lFolder);
            Controls.Add(txtFolder);
            Controls.Add(butOK);
            Controls.Add(butCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Margin = new System.Windows.Forms.Padding(2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EnterFolderNameDlg";
            ShowInTaskbar = false;
            ShowIcon = false;
            Text = "Create new folder";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
