/*
 * Progress of sending an exception report; it is None until a send starts.
 */
namespace SolvoZa.ViewModel
{
	public enum ReportSendState
	{
		None,
		InProgress,
		Success,
		Failure
	}
}
