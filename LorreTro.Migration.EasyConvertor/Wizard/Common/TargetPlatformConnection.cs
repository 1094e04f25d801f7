/*
 * Base wizard page that opens a session on a target host for the platform a derived page reports.
 * Connect packs the host, user, password and MigrationContext into a ConnectionContext. It hands
 * StartSession to a modal background dialog, centred on the wizard, and returns true only when
 * that dialog closes with OK.
 */
using System;
using System.Windows.Forms;
using LorreTro.Migration.EasyConvertor.Dialogs;
using LorreTro.Migration.EasyConvertor.AssemblyResources;
using LorreTro.Migration.Diagnostic.ExceptionHandling;
using LorreTro.Migration.Diagnostic;

namespace LorreTro.Migration.EasyConvertor.Wizard.Common
{
    public class TargetPlatformConnection : WizardPage
    {
        /// <summary>
        /// Passed to StartTargetSession; the base page reports Unknown, so derived pages override
        /// it to choose the target platform.
        /// </summary>
        public virtual Platform Platform { get { return Platform.Unknown; } }

        protected bool Connect(MigrationContext context, string host, string user, string password)
        {
            bool result = false;

            try
            {
                BackgroundHyperVMultipleActionDlg dlg = new BackgroundHyperVMultipleActionDlg();

                ConnectionContext connectionContext = new ConnectionContext();
                connectionContext.MigrationContext = context;
                connectionContext.Host = host;
                connectionContext.User = user;
                connectionContext.Password = password;

                // The dialog calls StartSession with connectionContext as its state object and 0
                // as its index.
                dlg.SetAction(new HyperVMultipleActionDelegate(StartSession), connectionContext, 0, MultipleResource.BackgroundStatusConnectingVMWareHost);

                // The background dialog should be in the center of the main wizard
                dlg.Location = this.Wizard.GetBackgroundMessageLocation(dlg);
                dlg.StartPosition = FormStartPosition.Manual;
                // Only an OK result counts as connected; Cancel or any other result returns false.
                if (dlg.ShowDialog(this.Wizard) != DialogResult.OK)
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
                dlg.Dispose();
            }
            catch (Exception ex)
            {
                // Any exception raised while building or showing the dialog goes to
                // ExceptionPolicy and is reported as false.
                ExceptionPolicy.HandleException(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Recovers the ConnectionContext from the untyped state; the index argument is not used.
        /// </summary>
        protected bool StartSession(object context, int i)
        {
            ConnectionContext connectionContext = context as ConnectionContext;
            bool result;
            if (connectionContext == null
                || connectionContext.MigrationContext == null)
            {
                result = false;
            }
            else
            {
                result = connectionContext.MigrationContext.StartTargetSession(
                    this.Platform,
                    connectionContext.Host,
                    connectionContext.User,
                    connectionContext.Password);
            }

            // A missing context or a failed session is reported by raising an
            // InvalidOperationException through ExceptionPolicy; every path that reaches the end
            // returns true.
            if (!result)
            {
                ExceptionPolicy.RaiseException(new InvalidOperationException("Failed to connect to host"));
            }

            return true;
        }
    }
}
