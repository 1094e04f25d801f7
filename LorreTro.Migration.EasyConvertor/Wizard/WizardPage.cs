/*
 * Base class for wizard pages. The wizard calls the public ActivatePage, PreparePage, NextPage and
 * PrevPage methods, and each forwards to a protected virtual hook that does nothing until a page
 * overrides it. Attaching the page to a wizard also fires OnWizardChanged.
 */
using System;
using System.Windows.Forms;

using System.ComponentModel;
using System.Resources;
using LorreTro.Migration.EasyConvertor.AssemblyResources;

namespace LorreTro.Migration.EasyConvertor.Wizard
{
    public class WizardPage : UserControl
    {
        public string Header { get; set; } = MultipleResource.ConvertWizardHeader;

        /// <summary>
        /// Both indexes start at -1 and keep that value until they are assigned.
        /// </summary>
        public WizardPage()
        {
            Index = -1;
            ParentPageIndex = -1;
        }

        #region Properties

        public string StepName { get; set; }

        Wizard wizard;

        public Wizard Wizard
        {
            get { return wizard; }
            set
            {
                // The field is stored before the hook runs, so an override can already read
                // Wizard.
                wizard = value;
                OnWizardChanged();
            }
        }

        public int Index { get; set; }

        public int ParentPageIndex { get; set; }

        #endregion

        #region Methods

        public void ActivatePage()
        {
            OnPageActivated();
        }

        public void PreparePage()
        {
            OnPagePrepared();
        }

        /// <summary>
        /// An override blocks moving on by setting e.Cancel; the method then returns false, and it
        /// returns true when the hook leaves Cancel unset.
        /// </summary>
        public bool NextPage(bool isCancelable)
        {
            CancelEventArgs e = new CancelEventArgs();
            OnNextPage(isCancelable, e);
            return !e.Cancel;
        }

        public void PrevPage()
        {
            OnPrevPage();
        }

        public virtual string GetSetting()
        {
            return String.Empty;
        }

        #endregion

        #region Protected methods

        protected virtual void OnWizardChanged() { }

        protected virtual void OnPageActivated() { }

        protected virtual void OnPagePrepared() { }

        protected virtual void OnPrevPage() { }

        protected virtual void OnNextPage(bool isCancelable, CancelEventArgs e)
        {

        }

        #endregion

        #region Messages

        /// <summary>
        /// Without an attached wizard no box is shown and DialogResult.None comes back, so callers
        /// should not treat None as a user answer.
        /// </summary>
        protected DialogResult ShowMessage(string message)
        {
            if (this.Wizard == null)
            {
                return DialogResult.None;
            }
            return this.Wizard.ShowMessage(message);
        }

        public DialogResult ShowMessage(string message, MessageBoxButtons button, MessageBoxIcon icon)
        {
            if (this.Wizard == null)
            {
                return DialogResult.None;
            }
            return this.Wizard.ShowMessage(message, button, icon);
        }

        #endregion
    }

}
