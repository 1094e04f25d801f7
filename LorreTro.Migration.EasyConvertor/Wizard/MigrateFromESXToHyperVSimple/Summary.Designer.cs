using System.ComponentModel;
using System.Windows.Forms;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromESXToHyperVSimple
{
	sealed partial class Summary
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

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

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			lSelectedSettingsSummary = new Label();
			lvSettings = new ListView();
			lPrompt = new Label();
			cbxStartAfterDeploying = new CheckBox();
			lNote = new Label();
			SuspendLayout();
			// 
			// lSelectedSettingsSummary
			// 
			lSelectedSettingsSummary.AutoSize = true;
			lSelectedSettingsSummary.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lSelectedSettingsSummary.Location = new System.Drawing.Point(13, 61);
			lSelectedSettingsSummary.Margin = new Padding(2, 0, 2, 0);
			lSelectedSettingsSummary.Name = "lSelectedSettingsSummary";
			lSelectedSettingsSummary.Size = new System.Drawing.Size(157, 13);
			lSelectedSettingsSummary.TabIndex = 1;
			lSelectedSettingsSummary.Text = "Selected settings summary";
			// 
			// lvSettings
			// 
			lvSettings.FullRowSelect = true;
			lvSettings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
			lvSettings.HideSelection = false;
			lvSettings.Location = new System.Drawing.Point(16, 76);
			lvSettings.Margin = new Padding(2);
			lvSettings.Name = "lvSettings";
			lvSettings.Size = new System.Drawing.Size(391, 170);
			lvSettings.TabIndex = 2;
			lvSettings.UseCompatibleStateImageBehavior = false;
			lvSettings.View = View.Details;
			// 
			// lPrompt
			// 
			lPrompt.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			lPrompt.ForeColor = System.Drawing.SystemColors.HotTrack;
			lPrompt.Location = new System.Drawing.Point(16, 16);
			lPrompt.Margin = new Padding(2, 0, 2, 0);
			lPrompt.Name = "lPrompt";
			lPrompt.Size = new System.Drawing.Size(413, 45);
			lPrompt.TabIndex = 0;
			lPrompt.Text = "Please review and confirm settings and actions for the virtual machine conversion";
			// 
			// cbxStartAfterDeploying
			// 
			cbxStartAfterDeploying.AutoSize = true;
			cbxStartAfterDeploying.Location = new System.Drawing.Point(16, 250);
			cbxStartAfterDeploying.Margin = new Padding(2);
			cbxStartAfterDeploying.Name = "cbxStartAfterDeploying";
			cbxStartAfterDeploying.Size = new System.Drawing.Size(330, 17);
			cbxStartAfterDeploying.TabIndex = 3;
			cbxStartAfterDeploying.Text = "Start the virtual machine after deploying it on the destination host";
			cbxStartAfterDeploying.UseVisualStyleBackColor = true;
			// 
			// lNote
			// 
			lNote.Location = new System.Drawing.Point(16, 278);
			lNote.Margin = new Padding(2, 0, 2, 0);
			lNote.Name = "lNote";
			lNote.Size = new System.Drawing.Size(393, 51);
			lNote.TabIndex = 4;
			lNote.Text = "Note: virtual machine will be shutdown on source host before the conversion.";
			// 
			// Summary
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			Controls.Add(lNote);
			Controls.Add(cbxStartAfterDeploying);
			Controls.Add(lSelectedSettingsSummary);
			Controls.Add(lvSettings);
			Controls.Add(lPrompt);
			Margin = new Padding(0);
			Name = "Summary";
			Size = new System.Drawing.Size(462, 338);
			ResumeLayout(false);
			PerformLayout();
		}

		private Label lSelectedSettingsSummary;
		private ListView lvSettings;
		private CheckBox cbxStartAfterDeploying;
		private Label lNote;
		private Label lPrompt;
		#endregion
	}
}
