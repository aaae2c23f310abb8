/*
 * Log line with its list position; the file-link check is recomputed from Message on every read.
 */
using System;
using SolvoZa.Update;

namespace SolvoZa.ViewModel
{
	public class LogItem
	{
		public int Index { get; }
		public string Message { get; }
		public bool IsMessageWithFileLink { get => UpdateLog.IsMessageWithFileLink(Message); }

		public LogItem(int index, string message)
		{
			Index = index;
			Message = message;
		}

		public override string ToString() => Message;
	}
}
