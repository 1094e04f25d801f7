using System.ComponentModel;
using BackgroundJob = LorreTro.Migration.HyperV.BackgroundJob;

namespace LorreTro.Migration.EasyConvertor.Dialogs
{
	/// <summary>
	/// An action run by <see cref="BackgroundHyperVMultipleActionDlg"/> for the item at index of its
	/// context; it reports failure by returning false or throwing.
	/// </summary>
	public delegate bool HyperVMultipleActionDelegate(object context, int index);

	/// <summary>
	/// A context that follows its background action: the dialog hands it the worker and the job,
	/// and its Cancel button calls CancelAsynch when CanCancel.
	/// </summary>
	public interface IBackgroundJobTracker
	{
		BackgroundWorker Worker { get; set; }

		BackgroundJob BackgroundJob { get; set; }

		bool CanCancel { get; set; }

		void CancelAsynch();
	}
}
