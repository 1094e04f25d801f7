/*
 * Lists the source host's machines when the page is shown, keeping each ManagedEntity in its
 * item's Tag. Check boxes are limited to convertible machines, and the count of checked items
 * switches Next on and off. On Next, both context lists are emptied and refilled from the checked
 * items in list order. Each machine's configuration is fetched from the engine along the way, so
 * SourceVms and TargetVmsConfiguration hold the same machine at every index.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Controls;
using LorreTro.Migration.ManagementModelV2;

namespace LorreTro.Migration.EasyConvertor.Wizard.MigrateFromHyperVToAwsMultiple
{
    /// <summary>
    /// Lists the virtual machines of the source Hyper-V host with their state and whether they can
    /// be converted; the checked ones become SourceVms and their configurations
    /// TargetVmsConfiguration, index by index.
    /// </summary>
    internal sealed class SelectVirtualMachine : WizardPage
    {
        private Label label1;
        private Label lPrompt;
        private Label lConvertibleMachines;
        private ListView lvVMs;
        private ListViewHeader vmHeader;

        public SelectVirtualMachine()
        {
            InitializeComponent();

            StepName = MultipleResource.ConvertWizardSelectVMHeader;
            lPrompt.Text = MultipleResource.ConvertWizardSelectVMPrompt;
            lConvertibleMachines.Text = MultipleResource.ConvertWizardSelectVMConvertibleMachines;

            // The name column title comes from resources, while "State" and "Convertible" are
            // fixed text.
            vmHeader = new ListViewHeader(lvVMs, new int[] { 4, 2, 2 },
                new string[] { MultipleResource.NameHeader, "State", "Convertible" });
            vmHeader.InitializeListViewHeader();

            lvVMs.ItemChecked += OnItemChecked;
        }

        public new V2VWizard Wizard
        {
            get { return base.Wizard as V2VWizard; }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // OnSizeChanged can run during InitializeComponent, before vmHeader is assigned.
            if (vmHeader != null)
            {
                vmHeader.AdjustColumnWidths();
            }
        }

        protected override void OnPageActivated()
        {
            if (Wizard == null)
            {
                return;
            }

            // Next is switched off and the list emptied on every activation, so a return visit
            // drops earlier checks. With no context, engine or session, the page stays empty with
            // Next off.
            Wizard.SetCanContinue(false, false);
            lvVMs.Items.Clear();

            MigrationContext context = Wizard.Context;
            if (context == null || context.Engine == null || context.SourceSession == null)
            {
                return;
            }

            // Repaints before the blocking enumeration below.
            Wizard.Update();
            Cursor cursor = Wizard.Cursor;
            Wizard.Cursor = Cursors.WaitCursor;
            try
            {
                // Every returned entity is listed, convertible or not. An exception here
                // propagates after the finally block runs.
                ReadOnlyCollection<ManagedEntity> entities = context.Engine.EnumManagementContainers(context.SourceSession);
                foreach (ManagedEntity entity in entities)
                {
                    object state;
                    // Only a boxed GuestState.Running shows as on. A missing state or any other
                    // value, such as a paused machine, shows the off text.
                    entity.Properties.TryGetValue("State", out state);
                    bool convertable = IsConvertable(entity);

                    lvVMs.Items.Add(new ListViewItem(new ListViewItem.ListViewSubItem[] {
                            new ListViewItem.ListViewSubItem(null, entity.Name),
                            new ListViewItem.ListViewSubItem(null, state is GuestState && (GuestState)state == GuestState.Running ?
                                MultipleResource.ConvertWizardSelectVMStatusOn : MultipleResource.ConvertWizardSelectVMStatusOff),
                            new ListViewItem.ListViewSubItem(null, convertable ? "Yes" : "No") }, 0)
                        {
                            // OnItemChecked and OnNextPage read the entity back from here.
                            Tag = entity,
                            ForeColor = convertable ? SystemColors.WindowText : SystemColors.GrayText
                        });
                }
            }
            finally
            {
                // The cursor is restored and the columns are fitted even when enumeration fails
                // partway.
                Wizard.Cursor = cursor;
                vmHeader.AdjustColumnWidths();
            }
        }

        protected override void OnNextPage(bool isCancelable, CancelEventArgs e)
        {
            MigrationContext context = Wizard == null ? null : Wizard.Context;
            // With nothing checked, the context lists are left untouched.
            if (context == null || lvVMs.CheckedItems.Count == 0)
            {
                e.Cancel = isCancelable;
                return;
            }

            // Clearing both lists together keeps them the same length, and a second Next replaces
            // the selection instead of appending to it.
            context.SourceVms.Clear();
            context.TargetVmsConfiguration.Clear();
            foreach (ListViewItem item in lvVMs.CheckedItems)
            {
                ManagedEntity entity = (ManagedEntity)item.Tag;
                // The configuration is cached on the machine, where the configuration pages look
                // for it.
                GuestConfiguration configuration = context.Engine.GetGuestConfiguration(context.SourceSession, entity.Id);
                // The entity's name overrides the name in the fetched configuration, and the
                // summary shows it as the new VM name.
                configuration.Name = entity.Name;
                entity.Properties["GuestConfiguration"] = configuration;

                context.SourceVms.Add(entity);
                context.TargetVmsConfiguration.Add(configuration);
            }
        }

        private static bool IsConvertable(ManagedEntity entity)
        {
            object convertable;
            // True only when the key exists and holds a boxed bool true. A missing key, null, or
            // the string "True" all count as not convertible.
            return entity.Properties.TryGetValue("convertable", out convertable) && convertable is bool && (bool)convertable;
        }

        /// <summary>
        /// A machine that can't be converted doesn't stay checked; Next is on while one is checked.
        /// </summary>
        private void OnItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Clearing the check raises ItemChecked again with Checked false, and that second call
            // updates Next.
            if (e.Item.Checked && !IsConvertable((ManagedEntity)e.Item.Tag))
            {
                e.Item.Checked = false;
                return;
            }

            if (Wizard != null)
            {
                // Next follows the number of checked items after this change.
                Wizard.SetCanContinue(lvVMs.CheckedItems.Count > 0, false);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.lPrompt = new Label();
            this.lConvertibleMachines = new Label();
            this.lvVMs = new ListView();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new Font("Segoe UI", 24F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.label1.ForeColor = Color.FromArgb(37, 37, 37);
            this.label1.Location = new Point(-6, 30);
            this.label1.Name = "label1";
            this.label1.Size = new Size(413, 37);
            this.label1.Text = "Select Virtual Machines";
            // 
            // lPrompt
            // 
            this.lPrompt.AutoSize = true;
            this.lPrompt.Font = new Font("Segoe UI", 15F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.lPrompt.ForeColor = Color.FromArgb(37, 37, 37);
            this.lPrompt.Location = new Point(-3, 75);
            this.lPrompt.Name = "lPrompt";
            // 
            // lConvertibleMachines
            // 
            this.lConvertibleMachines.AutoSize = true;
            this.lConvertibleMachines.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lConvertibleMachines.Location = new Point(-2, 115);
            this.lConvertibleMachines.Name = "lConvertibleMachines";
            // 
            // lvVMs
            // 
            this.lvVMs.CheckBoxes = true;
            this.lvVMs.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(204)));
            this.lvVMs.FullRowSelect = true;
            this.lvVMs.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvVMs.HideSelection = false;
            this.lvVMs.Location = new Point(0, 140);
            this.lvVMs.Name = "lvVMs";
            this.lvVMs.Size = new Size(480, 300);
            this.lvVMs.TabIndex = 1;
            this.lvVMs.UseCompatibleStateImageBehavior = false;
            this.lvVMs.View = View.Details;
            // 
            // SelectVirtualMachine
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = Color.White;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lPrompt);
            this.Controls.Add(this.lConvertibleMachines);
            this.Controls.Add(this.lvVMs);
            this.Margin = new Padding(0);
            this.Name = "SelectVirtualMachine";
            this.Size = new Size(480, 456);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
