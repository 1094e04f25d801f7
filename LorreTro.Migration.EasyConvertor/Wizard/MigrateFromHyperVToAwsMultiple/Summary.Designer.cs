using System.ComponentModel;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    partial class Summary
    {
        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.lSelectedSettingsSummary = new System.Windows.Forms.Label();
			this.lvSettings = new System.Windows.Forms.ListView();
			this.lPrompt = new System.Windows.Forms.Label();
			this.lNote = new System.Windows.Forms.Label();
			this.lSelectForReview = new System.Windows.Forms.Label();
			this.cbxSelectForReview = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lSelectedSettingsSummary
			// 
			this.lSelectedSettingsSummary.AutoSize = true;
			this.lSelectedSettingsSummary.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lSelectedSettingsSummary.Location = new System.Drawing.Point(-2, 160);
			this.lSelectedSettingsSummary.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lSelectedSettingsSummary.Name = "lSelectedSettingsSummary";
			this.lSelectedSettingsSummary.Size = new System.Drawing.Size(174, 17);
			this.lSelectedSettingsSummary.TabIndex = 1;
			this.lSelectedSettingsSummary.Text = "Selected settings summary";
			// 
			// lvSettings
			// 
			this.lvSettings.FullRowSelect = true;
			this.lvSettings.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lvSettings.HideSelection = false;
			this.lvSettings.Location = new System.Drawing.Point(0, 185);
			this.lvSettings.Margin = new System.Windows.Forms.Padding(2);
			this.lvSettings.Name = "lvSettings";
			this.lvSettings.Size = new System.Drawing.Size(480, 180);
			this.lvSettings.TabIndex = 2;
			this.lvSettings.UseCompatibleStateImageBehavior = false;
			this.lvSettings.View = System.Windows.Forms.View.Details;
			// 
			// lPrompt
			// 
			this.lPrompt.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lPrompt.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.lPrompt.Location = new System.Drawing.Point(-3, 65);
			this.lPrompt.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lPrompt.Name = "lPrompt";
			this.lPrompt.Size = new System.Drawing.Size(413, 45);
			this.lPrompt.TabIndex = 0;
			this.lPrompt.Text = "Please review and confirm settings and actions for the virtual machine conversion" +
    "";
			// 
			// lNote
			// 
			this.lNote.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.lNote.Location = new System.Drawing.Point(-2, 385);
			this.lNote.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lNote.Name = "lNote";
			this.lNote.Size = new System.Drawing.Size(423, 24);
			this.lNote.TabIndex = 4;
			this.lNote.Text = "Note: virtual machine will be shutdown on source host before the conversion.";
			// 
			// lSelectForReview
			// 
			this.lSelectForReview.AutoSize = true;
			this.lSelectForReview.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.lSelectForReview.Location = new System.Drawing.Point(-2, 125);
			this.lSelectForReview.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
			this.lSelectForReview.Name = "lSelectForReview";
			this.lSelectForReview.Size = new System.Drawing.Size(114, 17);
			this.lSelectForReview.TabIndex = 24;
			this.lSelectForReview.Text = "Select for review:";
			// 
			// cbxSelectForReview
			// 
			this.cbxSelectForReview.BackColor = System.Drawing.SystemColors.Window;
			this.cbxSelectForReview.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxSelectForReview.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
			this.cbxSelectForReview.FormattingEnabled = true;
			this.cbxSelectForReview.Location = new System.Drawing.Point(115, 120);
			this.cbxSelectForReview.Margin = new System.Windows.Forms.Padding(2);
			this.cbxSelectForReview.Name = "cbxSelectForReview";
			this.cbxSelectForReview.Size = new System.Drawing.Size(365, 28);
			this.cbxSelectForReview.TabIndex = 23;
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Segoe UI", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
			this.label1.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(37)))), ((int)(((byte)(37)))), ((int)(((byte)(37)))));
			this.label1.Location = new System.Drawing.Point(-3, 30);
			this.label1.Margin = new System.Windows.Forms.Padding(0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(413, 37);
			this.label1.TabIndex = 26;
			this.label1.Text = "Summary";
			// 
			// Summary
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lSelectForReview);
			this.Controls.Add(this.cbxSelectForReview);
			this.Controls.Add(this.lNote);
			this.Controls.Add(this.lSelectedSettingsSummary);
			this.Controls.Add(this.lvSettings);
			this.Controls.Add(this.lPrompt);
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "Summary";
			this.Size = new System.Drawing.Size(480, 456);
			this.ResumeLayout(false);
			this.PerformLayout();

        }
        #endregion

        private System.Windows.Forms.Label lSelectedSettingsSummary;
        private System.Windows.Forms.ListView lvSettings;
        private System.Windows.Forms.Label lNote;
        private System.Windows.Forms.Label lPrompt;
        private Controls.ListViewHeader header;
        private System.Windows.Forms.Label lSelectForReview;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbxSelectForReview;
    }
}
