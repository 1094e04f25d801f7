using System;
using System.ServiceModel;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// <see cref="BackgroundHyperVMultipleActionDlg"/> for an action on a single context.
	/// </summary>
	public class BackgroundHyperVActionDlg : BackgroundHyperVMultipleActionDlg
	{
		/// <summary>
		/// False when the host refused the account (a SOAP fault from the sign-in) rather than
		/// not answering.
		/// </summary>
		public bool is_esxi_configured = true;

		public void SetAction(Func<object, bool> action, object context, string statusText)
		{
			SetAction((c, i) => action(c), context, 0, statusText);
		}

		protected override void OnActionFailed(Exception error)
		{
			is_esxi_configured = !(error is FaultException);
		}
	}
}
