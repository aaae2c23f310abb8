/*
 * Maps a ReportSendState to visibility, text and colour for display. None is hidden with empty
 * text; Success shows green and Failure red; InProgress uses the normal control text colour and
 * its own localized text.
 */
using System.Drawing;
using SolvoZa.Properties;

namespace SolvoZa.ViewModel
{
	public static class ReportSendStateConverter
	{
		public static bool ConvertToVisible(ReportSendState state)
		{
			return state != ReportSendState.None;
		}

		public static string ConvertToString(ReportSendState state)
		{
			switch (state)
			{
			case ReportSendState.InProgress:
				return Localization.ExceptionReportSendStateInProgress;
			case ReportSendState.Success:
				return Localization.ExceptionReportSendStateSuccess;
			case ReportSendState.Failure:
				return Localization.ExceptionReportSendStateFailure;
			default:
				return "";
			}
		}

		public static Color ConvertToColor(ReportSendState state)
		{
			switch (state)
			{
			case ReportSendState.Success:
				return Color.Green;
			case ReportSendState.Failure:
				return Color.Red;
			default:
				return SystemColors.ControlText;
			}
		}
	}
}
