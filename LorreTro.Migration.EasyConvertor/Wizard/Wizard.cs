/*
 * Runs a Windows Forms wizard that steps through the WizardPage objects held in a
 * WizardDefinition's Steps array. A hidden ListView keeps one item per page, tagged with that
 * page. A column of panels built in code shows the step names and highlights the active one. The
 * Previous and Next buttons and list clicks all go through SetCurrentStep, which lets the outgoing
 * page react, swaps the page into pWizardPage and keeps the list selection and panel highlight in
 * step, with updatingSettings blocking re-entrant selection events. Finish runs the definition's
 * CompletionCallback and closes with OK when it returns true, while a rotating banner beside the
 * pages opens the link for the image being shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using System.Diagnostics;
using System.ComponentModel;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
    /// <summary>
    /// Serves as an IContextSelector by passing SelectionContextId through from the definition.
    /// </summary>
    public class Wizard : Form, IContextSelector
    {
        /// <summary>
        /// Parallel to bannersLink: the image at position i goes with the link at position i, so
        /// both arrays must keep the same length for pb_Click to pick the right link.
        /// </summary>
        Image[] banners = { LorreTro.Migration.EasyConvertor.AssemblyResources.Resource.banner_ZenbevelCloudManager,
                                    LorreTro.Migration.EasyConvertor.AssemblyResources.Resource.banner_ZenbevelCloudSecurity };
        String[] bannersLink = { "https://www.cloudvendor.example/cloud-manager-overview/",
                                        "https://www.cloudvendor.example/cloud-security-overview/" };

        /// <summary>
        /// The first two colors are for the highlighted step panel; the next two are for every
        /// other step panel.
        /// </summary>
        Color selected_item_back_color = Color.FromArgb(7, 19, 47);
        Color selected_item_text_color = Color.FromArgb(0xFF, 0x53, 0x00);
        Color item_back_color = Color.FromArgb(17, 33, 70);
        Color item_text_color = Color.FromArgb(124, 141, 181);
        Font item_font = new Font("Segoe UI Semibold", 16F, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>
        /// Step panels in creation order; a panel's position here equals both the value given to
        /// current_item and its vertical slot in pState.
        /// </summary>
        List<Panel> all_items = new List<Panel>();

        /// <summary>
        /// Makes AttachEvents and DetachEvents safe to call twice.
        /// </summary>
        bool eventsAttached;
        private WizardPage currentStep;
        /// <summary>
        /// True while this class changes the list selection itself, so OnSelectedIndexChanged
        /// ignores the event that follows and SetCurrentStep does not re-enter.
        /// </summary>
        private bool updatingSettings;
        /// <summary>
        /// One-shot 200 ms timer that undoes a forward jump picked in the list.
        /// </summary>
        readonly Timer timer;
        /// <summary>
        /// List index to reselect on the next timer tick; -1 means nothing is pending.
        /// </summary>
        int stepToRestore;
        object wizardResult;
        object transientData;
        /// <summary>
        /// currentBanner is the index of the next banner to show, not the one on screen; it wraps
        /// to 0.
        /// </summary>
        private int countOfBanners;
        private int currentBanner;

        private const int item_width = 230;
        private const int item_height = 47;
        /// <summary>
        /// Panels created since the last reset; it sets the next panel's y position.
        /// </summary>
        private int amount_of_items = 0;
        private int _current_item=0;

        private IContainer components;
        protected Panel pState;
        protected Panel pNavigation;
        protected ListView listSteps;
        protected ColumnHeader columnCategories;
        protected ColumnHeader columnP;
        protected Button butNext;
        protected Button butPrevious;
        protected Button butCancel;
        protected Button butFinish;
        protected Panel pWizardPage;
        private Timer bannerTimer;
        private ToolTip toolTipForBanner;
        private Panel pHeader;
        protected PictureBox pbHeaderImage;
        protected Label lHeader;
        protected PictureBox pictureBox1;
        public PictureBox pb;

        /// <summary>
        /// InitializeComponent must run before AdjustStateColumns and AttachEvents, because both
        /// use the designer's controls, and the timer must exist before AttachEvents hooks its Tick
        /// event.
        /// </summary>
        private Wizard()
        {
            stepToRestore = -1;

            timer = new Timer();
            timer.Interval = 200;

            InitializeComponent();

            AdjustStateColumns();
            AttachEvents();

            countOfBanners = banners.Length;

            toolTipForBanner.SetToolTip(pb, AssemblyResources.Resource.BannersClick);
        }

        /// <summary>
        /// Chains to the private constructor, so all controls exist before ChangeDefinition fills
        /// them.
        /// </summary>
        public Wizard(WizardDefinition definition)
            : this()
        {
            ChangeDefinition(definition);
        }

        public WizardDefinition Definition { get; private set; }

        /// <summary>
        /// Rebuilds the list and panels, shows the first step and only then calls
        /// InitializeCallback, so the callback sees a populated wizard.
        /// </summary>
        public void ChangeDefinition(WizardDefinition definition)
        {
            if (definition == null)
                ExceptionPolicy.RaiseException(new ArgumentNullException("definition"));

            Definition = definition;
            InitializeControls();

            butNext.NotifyDefault(true);
            AcceptButton = butNext;

            if (definition.InitializeCallback != null)
                definition.InitializeCallback(this);
        }

        /// <summary>
        /// Free slot that pages can use to pass data between each other; nothing in this class
        /// reads it.
        /// </summary>
        public object TransientData
        {
            get { return transientData; }
            set { transientData = value; }
        }

        /// <summary>
        /// Written by OnFinish through CompletionCallback's out parameter, even when the callback
        /// returns false.
        /// </summary>
        public object Result
        {
            get { return wizardResult; }
        } 

        /// <summary>
        /// Centers a dialog of the given size over pWizardPage, in screen coordinates. Example: the
        /// page panel at (230,69) with size 407x328 and a 200x100 dialog gives client point
        /// (230+103, 69+114) = (333,183), which is then converted to screen coordinates.
        /// </summary>
        public Point GetBackgroundMessageLocation(BackgroundHyperVMultipleActionDlg background)
        {
            return this.PointToScreen(
                new Point(
                    pWizardPage.Left + (pWizardPage.Width - background.Width) / 2,
                    pWizardPage.Top + (pWizardPage.Height - background.Height) / 2));
        }

        /// <summary>
        /// Leaves Finish enabled.
        /// </summary>
        public void SetCanContinue(bool canContinue)
        {
            SetCanContinue(canContinue, true);
        }

        /// <summary>
        /// Enter goes to Next when Next is enabled, else to Finish when Finish is enabled; with
        /// both disabled, AcceptButton keeps its old value.
        /// </summary>
        public void SetCanContinue(bool canContinue, bool canFinish)
        {
            butNext.Enabled = canContinue;
            butFinish.Enabled = canFinish;

            if (butNext.Enabled)
            {
                butNext.NotifyDefault(true);
                AcceptButton = butNext;
            }
            else
                if (butFinish.Enabled)
                {
                    butFinish.NotifyDefault(true);
                    AcceptButton = butFinish;
                }
        }

        /// <summary>
        /// Only enabling moves AcceptButton to Finish; disabling leaves AcceptButton as it was.
        /// </summary>
        public void SetCanFinish(bool canFinish)
        {
            butFinish.Enabled = canFinish;

            if (butFinish.Enabled)
            {
                butFinish.NotifyDefault(true);
                AcceptButton = butFinish;
            }
        }

        /// <summary>
        /// Appends each non-null page as a list item and a panel. Null entries do not advance
        /// index, so a page's Index counts only the non-null pages placed before it in the list.
        /// </summary>
        public void AddSteps(WizardPage[] steps)
        {
            int itemExistingIndex = -1;
            int index = listSteps.Items.Count;

            foreach (WizardPage step in steps)
            {
                if (step != null)
                {
                    step.Wizard = this;

                    ListViewItem item = GetListViewItemForPage(index++, step, out itemExistingIndex);
                    listSteps.Items.Add(item);

                    // Reaching the platform header step throws away the panels made so far and
                    // restarts the count, so the panel column begins with this step.
                    if (step.StepName == MultipleResource.ConvertWizardSelectePlatformHeader)
                    {
                        pState.Controls.Clear();
                        all_items.Clear();

                        amount_of_items = 0;
                        _current_item = 0;
                    }

                    // Added after the reset, so the header step's panel lands at slot 0 (y = 0).
                    pState.Controls.Add(CreatePanel(step.StepName));
                }
            }
        }

        /// <summary>
        /// The setter paints every panel in the normal colors and hides its arrow, then highlights
        /// the panel at value and shows its arrow. It finds the child controls by the names "label"
        /// and "pictureBox" given in CreatePanel.
        /// </summary>
        private int current_item
        {
            get { return _current_item; }
            set
            {
                _current_item = value;
                Label current_label;
                PictureBox current_picture;

                foreach (Panel panel in all_items)
                {
                    Label label = (Label)panel.Controls.Find("label", true)[0];
                    PictureBox picture = (PictureBox)panel.Controls.Find("pictureBox", true)[0];

                    panel.BackColor = item_back_color;

                    label.BackColor = item_back_color;
                    label.ForeColor = item_text_color;

                    picture.BackColor = item_back_color;
                    picture.Visible = false;
                }


                // A value outside all_items makes the list indexer throw.
                Panel curr_pnl = all_items[value];
                current_label = (Label)curr_pnl.Controls.Find("label", true)[0];
                current_picture = (PictureBox)curr_pnl.Controls.Find("pictureBox", true)[0];

                curr_pnl.BackColor = selected_item_back_color;

                current_label.BackColor = selected_item_back_color;
                current_label.ForeColor = selected_item_text_color;

                current_picture.BackColor = selected_item_back_color;
                current_picture.Visible = true;
            }
        }

        /// <summary>
        /// Builds a 230x47 panel holding a name label and a hidden arrow, stacked at y =
        /// amount_of_items * 47; for example, the third panel (count 2) sits at y = 94.
        /// </summary>
        private Panel CreatePanel(string item_name)
        {
            Label label = new Label();
            label.Location = new Point(25, 13);
            label.Text = item_name;
            label.Font = item_font;
            label.BackColor = item_back_color;
            label.ForeColor = item_text_color;
            label.Size = new Size(160, 21);
            label.Name = "label";

            PictureBox picture = new PictureBox();
            picture.Location = new Point(207, 19);
            picture.BackColor = item_back_color;
            picture.Size = new Size(8, 10);
            picture.Name = "pictureBox";
            picture.Image = Resource.arrow_right;
            picture.Visible = false;

            Panel panel = new Panel();
            panel.Location = new Point(0, amount_of_items * item_height);
            panel.Size = new Size(item_width, item_height);
            panel.BackColor = item_back_color;

            panel.Controls.Add(label);
            panel.Controls.Add(picture);
            
            this.all_items.Add(panel);

            // The panel is already in all_items, so selecting slot 0 finds it; the first panel
            // after a reset starts highlighted.
            if (amount_of_items == 0)
                current_item = 0;

            amount_of_items++;

            return panel;
        }

        public void RemoveSteps()
        {
        }

        /// <summary>
        /// Looks the page up by reference in Definition.Steps; returns -1 for a null page, an empty
        /// array or no match.
        /// </summary>
        public int GetStepIndex(WizardPage step)
        {
            if (Definition.Steps == null || Definition.Steps.Length == 0 || step == null)
                return -1;

            for (int index = 0; index < Definition.Steps.Length; index++)
            {
                if (Definition.Steps[index] == step)
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Returns null when there is no definition or steps; an index out of range goes to
        /// ExceptionPolicy.RaiseException before the array read.
        /// </summary>
        public WizardPage GetStep(int index)
        {
            if (Definition == null || Definition.Steps == null)
                return null;

            if (index < 0 || index >= Definition.Steps.Length)
                ExceptionPolicy.RaiseException(new ArgumentOutOfRangeException("index"));

            return Definition.Steps[index];
        }

        /// <summary>
        /// Replaces only a step after the current one and returns false for the current or an
        /// earlier index. It swaps the list item as well, then removes and disposes each later step
        /// whose ParentPageIndex equals index, setting that slot to null. The panel column is not
        /// changed here.
        /// </summary>
        public bool SetStep(int index, WizardPage page)
        {
            if (Definition == null || Definition.Steps == null ||
                index <= GetCurrentStepIndex() || index >= Definition.Steps.Length)
            {
                return false;
            }

            WizardPage previousPage = Definition.Steps[index];

            listSteps.SuspendLayout();
            try
            {
                if (pWizardPage.Controls.Contains(previousPage))
                {
                    pWizardPage.Controls.Remove(previousPage);
                }

                Definition.Steps[index] = page;

                if (page != null)
                    page.Wizard = this;

                int itemExistingIndex = -1;

                // existingIndex is the list item whose tagged page has Index equal to index; it is
                // reported even when page is null, so that item can still be removed.
                ListViewItem newListItem = GetListViewItemForPage(index, page, out itemExistingIndex);
                
                if (newListItem != null)
                {
                    // Replacing keeps the item count; inserting at index is used when no item
                    // carried that Index.
                    if (itemExistingIndex >= 0)
                        listSteps.Items[itemExistingIndex] = newListItem;
                    else
                        listSteps.Items.Insert(index, newListItem);
                }
                else
                {
                    if (itemExistingIndex >= 0)
                        listSteps.Items.RemoveAt(itemExistingIndex);
                }

                // Walks from the last slot down to index + 1, so only steps after the replaced one
                // are checked.
                for (int removeIndex = Definition.Steps.Length - 1; removeIndex > index; removeIndex--)
                {
                    page = Definition.Steps[removeIndex];
                    if (page == null || page.ParentPageIndex != index)
                        continue;

                    int ItemWithSubpageIndex = GetListItemIndex(page);
                    if (ItemWithSubpageIndex >= 0)
                        listSteps.Items.RemoveAt(ItemWithSubpageIndex);

                    if (pWizardPage.Controls.Contains(page))
                        pWizardPage.Controls.Remove(page);
                    
                    page.Dispose();
                    Definition.Steps[removeIndex] = null;
                }
            }
            finally
            {
                listSteps.ResumeLayout();
            }

            // The old page is disposed only after it has been taken out of the host panel and the
            // list.
            if (previousPage != null)
            {
                previousPage.Dispose();
            }

            return true;
        }

        public DialogResult ShowMessage(string message)
        {
            return ShowMessage(message, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Uses the form's Text as the caption and this form as the owner.
        /// </summary>
        public DialogResult ShowMessage(string message, MessageBoxButtons button, MessageBoxIcon icon)
        {
            return MessageBox.Show(this, message, Text, button, icon);
        } 

        public Guid SelectionContextId
        {
            get { return Definition.SelectionContextId; }
        }

        /// <summary>
        /// Clearing pWizardPage first detaches the pages from the control tree, so each step, shown
        /// or not, is disposed once through the loop over Definition.Steps.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timer != null)
                    timer.Dispose();

                DetachEvents();

                pWizardPage.Controls.Clear();

                if (Definition != null && Definition.Steps != null)
                {
                    foreach (WizardPage step in Definition.Steps)
                    {
                        if (step != null)
                            step.Dispose();
                    }
                }
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Private methods

        /// <summary>
        /// Needs exactly two columns: the first stays a 4-pixel strip and the second takes the
        /// rest, for example 230 - 4 = 226.
        /// </summary>
        private void AdjustStateColumns()
        {
            if (listSteps.Columns.Count != 2)
                return;

            listSteps.Columns[0].Width = 4;
            listSteps.Columns[1].Width = listSteps.ClientSize.Width - listSteps.Columns[0].Width;
            
        }

        /// <summary>
        /// When Steps is null it returns before clearing the list, so the items and panels already
        /// there stay.
        /// </summary>
        private void InitializeControls()
        {
            if (Definition.WizardIcon != null)
                Icon = Definition.WizardIcon;

            Text = Definition.Title;

            if (Definition.Steps == null)
                return;

            // Initialize the Wizard pages.
            listSteps.Items.Clear();
            AddSteps(Definition.Steps);

            // Display the first page.
            SetCurrentStep(0, false);

            // Puts the first banner on screen together with the first page.
            ShowNextBanner();
        }

        private void AttachEvents()
        {
            if (eventsAttached)
                return;

            eventsAttached = true;

            listSteps.SelectedIndexChanged += OnSelectedIndexChanged;
            butPrevious.Click += OnPrevious;
            butNext.Click += OnNext;
            butFinish.Click += OnFinish;
            butCancel.Click += OnCancel;
            timer.Tick += OnTick;
        }

        private void DetachEvents()
        {
            if (!eventsAttached)
                return;

            eventsAttached = false;

            timer.Tick -= OnTick;
            butFinish.Click -= OnFinish;
            butNext.Click -= OnNext;
            butPrevious.Click -= OnPrevious;
            butCancel.Click -= OnCancel;
            listSteps.SelectedIndexChanged -= OnSelectedIndexChanged;
        }

        /// <summary>
        /// DialogResult is set before Close so the code that showed the form reads that result.
        /// </summary>
        private void ExitWizard(DialogResult result)
        {
            DialogResult = result;
            Close();
        }

        /// <summary>
        /// Moving forward asks the current page NextPage(isCancelable); a false answer blocks the
        /// move only when isCancelable is true. Moving back calls PrevPage, which cannot block. The
        /// new page is then shown, the list and panel highlight are synced, and the page gets
        /// focus.
        /// </summary>
        private void SetCurrentStep(int index, bool isCancelable)
        {
            if (updatingSettings || currentStep!=null && currentStep.Index == index)
                return;

            updatingSettings = true;
            try
            {
                // These early returns sit inside the try, so finally still clears
                // updatingSettings.
                if (index < 0 || Definition.Steps == null || index >= Definition.Steps.Length)
                    return;

                if (Definition.Steps[index] == null)
                    return;

                if (currentStep != null)
                {
                    if (index > currentStep.Index)
                    {
                        if (!currentStep.NextPage(isCancelable))
                            if (isCancelable)
                                return;
                    }
                    else
                        currentStep.PrevPage();
                    currentStep.Visible = false;
                }

                currentStep = Definition.Steps[index];

                if (!pWizardPage.Controls.Contains(currentStep))
                    pWizardPage.Controls.Add(currentStep);

                lHeader.Text = currentStep.Header;

                // Next is disabled only on the last slot of Steps; Finish is left as it was.
                butPrevious.Enabled = index > 0;
                butNext.Enabled = index < Definition.Steps.Length - 1;
                
                // index now holds the list position of the page rather than its slot in Steps.
                index = GetListItemIndex(currentStep);
                if (index >= 0)
                {
                    // The selection is changed only when it differs, which avoids an extra
                    // SelectedIndexChanged event.
                    if (listSteps.SelectedIndices.Count == 0 || listSteps.SelectedIndices[0] != index)
                    {
                        listSteps.SelectedIndices.Clear();
                        listSteps.SelectedIndices.Add(index);
                    }
                }

                // Panels start at the platform header step (AddSteps clears the earlier ones), so a
                // step listed before it has no panel and the later ones sit that many places lower.
                index -= listSteps.Items.Count - all_items.Count;
                // Example: 5 list items and 3 panels gives an offset of 2, so list position 3
                // highlights panel 1, and list position 1 maps to -1 and leaves the highlight
                // unchanged.
                if (index >= 0)
                    this.current_item = index;

                // The page is activated before it is made visible and focused.
                currentStep.ActivatePage();
                currentStep.Visible = true;
                currentStep.Select();
                currentStep.Focus();
            }
            finally
            {
                updatingSettings = false;
            }
        }

        private int GetCurrentStepIndex()
        {
            return GetStepIndex(currentStep);
        }

        /// <summary>
        /// Matches on the item's Tag by reference; returns -1 when no item holds the page.
        /// </summary>
        private int GetListItemIndex(WizardPage page)
        {
            ListViewItem item = listSteps.Items.Cast<ListViewItem>().Where(i => i.Tag == page).FirstOrDefault();
            return item != null ? listSteps.Items.IndexOf(item) : -1;
        }

        /// <summary>
        /// Returns null for a null page. Otherwise it builds an item whose sub-item shows the step
        /// name, indented by four spaces for a child page (ParentPageIndex &gt;= 0), stamps index
        /// into page.Index and tags the item with the page.
        /// </summary>
        private ListViewItem GetListViewItemForPage(int index, WizardPage page, out int existingItemForIndex)
        {

            ListViewItem existingItem = listSteps.Items.Cast<ListViewItem>().Where(
                item => item.Tag is WizardPage && (item.Tag as WizardPage).Index == index).FirstOrDefault();
            existingItemForIndex = (existingItem != null) ? listSteps.Items.IndexOf(existingItem) : -1;

            if (page == null)
                return null;

            Color list_item_back_color = Color.FromArgb(17, 33, 70);
            Color list_item_text_color = Color.FromArgb(0xFF, 0x53, 0x00);
            Font list_item_font = new Font("Segoe UI Semibold", 16F, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);

            ListViewItem item;

            item = new ListViewItem();
            item.BackColor = list_item_back_color;
            item.Font = list_item_font;
            item.ForeColor = list_item_text_color;

            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem(item,
                (page.ParentPageIndex < 0) ? page.StepName : string.Format("    {0}", page.StepName));
            subItem.BackColor = list_item_back_color;
            subItem.Font = list_item_font;

            item.SubItems.Add(subItem);

            page.Index = index;
            item.Tag = page;

            return item;
        }

        #endregion Private methods
        #region Event handling

        /// <summary>
        /// Clicking the current step or an earlier one navigates directly. Clicking a later step is
        /// refused: the current index is saved and the timer reselects it 200 ms later. Example:
        /// current 1, click 3, so stepToRestore becomes 1.
        /// </summary>
        private void OnSelectedIndexChanged(Object sender, EventArgs e)
        {
            if (updatingSettings)
                return;

            if (listSteps.SelectedIndices.Count == 0)
                return;

            // Math.Max turns "no current step" (-1) into 0.
            int currentIndex = Math.Max(GetCurrentStepIndex(), 0);
            if (currentIndex < listSteps.SelectedIndices[0])
            {
                stepToRestore = currentIndex;
                timer.Start();
            }
            else
            {
                SetCurrentStep(listSteps.SelectedIndices[0], false);
            }
        }

        /// <summary>
        /// Skips null slots going back but never goes below 0. Example: Steps [A, null, C] with
        /// current 2 goes to 1, which is null, then to 0, so A is shown; from step 0 the index is
        /// -1 and nothing happens.
        /// </summary>
        private void OnPrevious(Object sender, EventArgs e)
        {
            ShowNextBanner();
            int newIndex = GetCurrentStepIndex() - 1;
            for (; newIndex > 0 && Definition.Steps != null && newIndex < Definition.Steps.Length &&
                   Definition.Steps[newIndex] == null; newIndex--);
            
            if (newIndex < 0)
                return;

            SetCurrentStep(newIndex, false);
        }

        /// <summary>
        /// PreparePage runs before the move, and null slots are skipped going forward. Passing true
        /// lets NextPage veto the move; past the last slot nothing happens.
        /// </summary>
        private void OnNext(Object sender, EventArgs e)
        {
            if (currentStep != null)
                currentStep.PreparePage();

            ShowNextBanner();
            int newIndex = GetCurrentStepIndex() + 1;
            for (; Definition.Steps != null && newIndex < Definition.Steps.Length &&
                 Definition.Steps[newIndex] == null; newIndex++) ;
            if (Definition.Steps != null && newIndex >= Definition.Steps.Length)
                return;

            SetCurrentStep(newIndex, true);
        }

        /// <summary>
        /// The current page must accept NextPage(true) first. With no CompletionCallback, or one
        /// that returns false, the wizard stays open.
        /// </summary>
        private void OnFinish(Object sender, EventArgs e)
        {
            if (currentStep != null && !currentStep.NextPage(true))
                return;

            if (Definition.CompletionCallback != null && Definition.CompletionCallback(this, out wizardResult))
                ExitWizard(DialogResult.OK);
        }

        /// <summary>
        /// Answering No returns without calling ExitWizard.
        /// </summary>
        private void OnCancel(Object sender, EventArgs e)
        {
            if (MessageBox.Show(this, AssemblyResources.Resource.ConfirmCancelWizard, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                ExitWizard(DialogResult.Cancel);
        }

        /// <summary>
        /// Stops first, so it fires once per Start. The restoring selection is made under
        /// updatingSettings, so it does not navigate.
        /// </summary>
        private void OnTick(Object sender, EventArgs e)
        {
            timer.Stop();

            NativeMethods.MessageBeep(-1);
            if (stepToRestore < 0)
                return;

            updatingSettings = true;

            listSteps.Items[stepToRestore].Selected = true;

            updatingSettings = false;

            stepToRestore = -1;
        }

        #endregion Event handling

        /// <summary>
        /// Shows the banner at currentBanner, then advances it. With two banners: show 0 (next 1),
        /// show 1 (next 2, wrapped to 0).
        /// </summary>
        private void ShowNextBanner()
        {
            pb.Image = banners[currentBanner++];

            if (currentBanner == countOfBanners)
                currentBanner = 0;
        }

        /// <summary>
        /// Fires every 10 seconds, as set in InitializeComponent; the Next and Previous buttons
        /// also advance the rotation.
        /// </summary>
        private void bannerTimer_Tick(object sender, EventArgs e)
        {
            ShowNextBanner();
        }

        /// <summary>
        /// The image on screen is the one just before currentBanner, with 0 meaning the last one;
        /// for two banners, currentBanner 0 picks link 1.
        /// </summary>
        private void pb_Click(object sender, EventArgs e)
        {
            String link = String.Empty;

            if(currentBanner==0)
                link = bannersLink[countOfBanners - 1];
            else link = bannersLink[currentBanner-1];

            // Mono on Unix hands no URL to the desktop's opener, so xdg-open gets it.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", link);
            else
                Process.Start(link);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out the fixed controls. listSteps is created hidden inside pState, where the step
        /// panels are added later, and bannerTimer starts enabled here, so banners rotate from
        /// construction.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pHeader = new System.Windows.Forms.Panel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lHeader = new System.Windows.Forms.Label();
            this.pbHeaderImage = new System.Windows.Forms.PictureBox();
            this.pState = new System.Windows.Forms.Panel();
            this.listSteps = new System.Windows.Forms.ListView();
            this.columnP = new System.Windows.Forms.ColumnHeader();
            this.columnCategories = new System.Windows.Forms.ColumnHeader();
            this.pb = new System.Windows.Forms.PictureBox();
            this.pNavigation = new System.Windows.Forms.Panel();
            this.butCancel = new System.Windows.Forms.Button();
            this.butFinish = new System.Windows.Forms.Button();
            this.butNext = new System.Windows.Forms.Button();
            this.butPrevious = new System.Windows.Forms.Button();
            this.pWizardPage = new System.Windows.Forms.Panel();
            this.bannerTimer = new System.Windows.Forms.Timer(this.components);
            this.toolTipForBanner = new System.Windows.Forms.ToolTip(this.components);
            this.pHeader.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbHeaderImage)).BeginInit();
            this.pState.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pb)).BeginInit();
            this.pNavigation.SuspendLayout();
            this.SuspendLayout();
            // 
            // pHeader
            // 
            this.pHeader.BackColor = System.Drawing.Color.FromArgb(17, 33, 70);
            this.pHeader.Controls.Add(this.pictureBox1);
            this.pHeader.Controls.Add(this.lHeader);
            this.pHeader.Controls.Add(this.pbHeaderImage);
            this.pHeader.Location = new System.Drawing.Point(0, 0);
            this.pHeader.Margin = new System.Windows.Forms.Padding(0);
            this.pHeader.Name = "pHeader";
            this.pHeader.Size = new System.Drawing.Size(926, 84);
            this.pHeader.TabIndex = 0;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = LorreTro.Migration.EasyConvertor.AssemblyResources.Resource.product_name;
            this.pictureBox1.Location = new System.Drawing.Point(27, 28);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(345, 37);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // lHeader
            // 
            this.lHeader.AutoEllipsis = true;
            this.lHeader.AutoSize = true;
            this.lHeader.Font = new System.Drawing.Font("Segoe UI Semilight", 30F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(0)));
            this.lHeader.ForeColor = System.Drawing.Color.White;
            this.lHeader.Location = new System.Drawing.Point(158, 22);
            this.lHeader.Margin = new System.Windows.Forms.Padding(0);
            this.lHeader.Name = "lHeader";
            this.lHeader.Size = new System.Drawing.Size(95, 41);
            this.lHeader.TabIndex = 1;
            this.lHeader.Text = "Cloud";
            this.lHeader.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            this.lHeader.Visible = false;
            // 
            // pbHeaderImage
            // 
            this.pbHeaderImage.Image = LorreTro.Migration.EasyConvertor.AssemblyResources.MultipleResource._5_Logo;
            this.pbHeaderImage.Location = new System.Drawing.Point(880, 26);
            this.pbHeaderImage.Margin = new System.Windows.Forms.Padding(2);
            this.pbHeaderImage.Name = "pbHeaderImage";
            this.pbHeaderImage.Size = new System.Drawing.Size(32, 32);
            this.pbHeaderImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbHeaderImage.TabIndex = 0;
            this.pbHeaderImage.TabStop = false;
            // 
            // pState
            // 
            this.pState.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.pState.BackColor = System.Drawing.Color.FromArgb(17, 33, 70);
            this.pState.Controls.Add(this.listSteps);
            this.pState.Location = new System.Drawing.Point(0, 84);
            this.pState.Margin = new System.Windows.Forms.Padding(0);
            this.pState.Name = "pState";
            this.pState.Size = new System.Drawing.Size(230, 537);
            this.pState.TabIndex = 1;
            // 
            // listSteps
            // 
            this.listSteps.Alignment = System.Windows.Forms.ListViewAlignment.Default;
            this.listSteps.AutoArrange = false;
            this.listSteps.BackColor = System.Drawing.Color.FromArgb(17, 33, 70);
            this.listSteps.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.listSteps.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnP,
            this.columnCategories});
            this.listSteps.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listSteps.FullRowSelect = true;
            this.listSteps.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listSteps.HideSelection = false;
            this.listSteps.LabelWrap = false;
            this.listSteps.Location = new System.Drawing.Point(0, 3);
            this.listSteps.Margin = new System.Windows.Forms.Padding(0);
            this.listSteps.MultiSelect = false;
            this.listSteps.Name = "listSteps";
            this.listSteps.Scrollable = false;
            this.listSteps.ShowGroups = false;
            this.listSteps.Size = new System.Drawing.Size(230, 522);
            this.listSteps.TabIndex = 0;
            this.listSteps.TileSize = new System.Drawing.Size(1, 1);
            this.listSteps.UseCompatibleStateImageBehavior = false;
            this.listSteps.View = System.Windows.Forms.View.Details;
            this.listSteps.Visible = false;
            // 
            // columnP
            // 
            this.columnP.Width = 4;
            // 
            // columnCategories
            // 
            this.columnCategories.Text = "";
            this.columnCategories.Width = 212;
            // 
            // pb
            // 
            this.pb.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pb.Location = new System.Drawing.Point(755, 110);
            this.pb.Margin = new System.Windows.Forms.Padding(0);
            this.pb.Name = "pb";
            this.pb.Size = new System.Drawing.Size(155, 488);
            this.pb.TabIndex = 1;
            this.pb.TabStop = false;
            this.pb.Click += new System.EventHandler(this.pb_Click);
            // 
            // pNavigation
            // 
            this.pNavigation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pNavigation.BackColor = System.Drawing.SystemColors.Control;
            this.pNavigation.Controls.Add(this.butCancel);
            this.pNavigation.Controls.Add(this.butFinish);
            this.pNavigation.Controls.Add(this.butNext);
            this.pNavigation.Controls.Add(this.butPrevious);
            this.pNavigation.Location = new System.Drawing.Point(176, 566);
            this.pNavigation.Margin = new System.Windows.Forms.Padding(1);
            this.pNavigation.Name = "pNavigation";
            this.pNavigation.Size = new System.Drawing.Size(550, 55);
            this.pNavigation.TabIndex = 3;
            // 
            // butCancel
            // 
            this.butCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.butCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butCancel.Location = new System.Drawing.Point(359, 13);
            this.butCancel.Margin = new System.Windows.Forms.Padding(2);
            this.butCancel.Name = "butCancel";
            this.butCancel.Size = new System.Drawing.Size(77, 26);
            this.butCancel.TabIndex = 3;
            this.butCancel.Text = "Cancel";
            this.butCancel.UseVisualStyleBackColor = true;
            // 
            // butFinish
            // 
            this.butFinish.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butFinish.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butFinish.Location = new System.Drawing.Point(270, 13);
            this.butFinish.Margin = new System.Windows.Forms.Padding(2);
            this.butFinish.Name = "butFinish";
            this.butFinish.Size = new System.Drawing.Size(77, 26);
            this.butFinish.TabIndex = 2;
            this.butFinish.Text = "Finish";
            this.butFinish.UseVisualStyleBackColor = true;
            // 
            // butNext
            // 
            this.butNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butNext.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butNext.Location = new System.Drawing.Point(182, 13);
            this.butNext.Margin = new System.Windows.Forms.Padding(2);
            this.butNext.Name = "butNext";
            this.butNext.Size = new System.Drawing.Size(77, 26);
            this.butNext.TabIndex = 1;
            this.butNext.Text = "Next >";
            this.butNext.UseVisualStyleBackColor = true;
            // 
            // butPrevious
            // 
            this.butPrevious.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.butPrevious.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butPrevious.Location = new System.Drawing.Point(100, 13);
            this.butPrevious.Margin = new System.Windows.Forms.Padding(2);
            this.butPrevious.Name = "butPrevious";
            this.butPrevious.Size = new System.Drawing.Size(77, 26);
            this.butPrevious.TabIndex = 0;
            this.butPrevious.Text = "< Previous";
            this.butPrevious.UseVisualStyleBackColor = true;
            // 
            // pWizardPage
            // 
            this.pWizardPage.BackColor = System.Drawing.SystemColors.Control;
            this.pWizardPage.Location = new System.Drawing.Point(230, 69);
            this.pWizardPage.Margin = new System.Windows.Forms.Padding(1);
            this.pWizardPage.Name = "pWizardPage";
            this.pWizardPage.Size = new System.Drawing.Size(407, 328);
            this.pWizardPage.TabIndex = 2;
            // 
            // bannerTimer
            // 
            this.bannerTimer.Enabled = true;
            this.bannerTimer.Interval = 10000;
            this.bannerTimer.Tick += new System.EventHandler(this.bannerTimer_Tick);
            // 
            // toolTipForBanner
            // 
            this.toolTipForBanner.ToolTipTitle = "Open link in browser";
            // 
            // Wizard
            // 
            this.AcceptButton = this.butFinish;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.butCancel;
            this.ClientSize = new System.Drawing.Size(924, 621);
            this.Controls.Add(this.pb);
            this.Controls.Add(this.pHeader);
            this.Controls.Add(this.pState);
            this.Controls.Add(this.pWizardPage);
            this.Controls.Add(this.pNavigation);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Wizard";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Wizard";
            this.pHeader.ResumeLayout(false);
            this.pHeader.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbHeaderImage)).EndInit();
            this.pState.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pb)).EndInit();
            this.pNavigation.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
