/*
 * Writes messages to the Windows event log under one source name, "Wave TCG Client Services" by
 * default. Each severity has a one-argument overload that passes event id 0 to its two-argument
 * form, which calls EventLog.WriteEntry with the matching entry type.
 */
using System.Diagnostics;

namespace Wave.TCG.ClientServices
{
	public class TcgEventLog
	{
		private readonly string logHeader;

		public TcgEventLog()
			: this("Wave TCG Client Services")
		{
		}

		public TcgEventLog(string header)
		{
			logHeader = header;
		}

		public void SetError(string message)
		{
			SetError(message, 0);
		}

		public void SetError(string message, int eventId)
		{
			EventLog.WriteEntry(logHeader, message, EventLogEntryType.Error, eventId);
		}

		public void SetSuccess(string message)
		{
			SetSuccess(message, 0);
		}

		public void SetSuccess(string message, int eventId)
		{
			// Success messages are recorded as SuccessAudit entries, not Information.
			EventLog.WriteEntry(logHeader, message, EventLogEntryType.SuccessAudit, eventId);
		}

		public void SetInformation(string message)
		{
			SetInformation(message, 0);
		}

		public void SetInformation(string message, int eventId)
		{
			EventLog.WriteEntry(logHeader, message, EventLogEntryType.Information, eventId);
		}
	}
}
