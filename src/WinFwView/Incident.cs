/*
 * Holds one incident record: classification flags, report timestamps and a timeline of entries.
 * Properties derived from these decide whether the incident counts as major, whether the service
 * closed it, and a chain of reporting deadlines where each due date runs from the previous
 * report's sent time, or from that report's due date while unsent. DateTime.MinValue means "not
 * yet" for the sent, classified and closed times.
 */
using System;
using System.Collections.Generic;
using WebFilter;

namespace WinFwView
{
	public sealed class Incident
	{
		public string Id = "";
		public string Title = "";
		public string Category = "";
		public string Status = "open";
		public string Source = "";
		public string Kind = "";
		public string Impact = "";
		public string RootCause = "";
		public string Measures = "";
		public string Owner = "";
		public DateTime Detected;						// discovery time
		public DateTime Classified;						// when declared a major incident (the 4h clock starts)
		public bool CriticalServices, MaliciousAccess, Clients, Reputation, Duration, Spread, DataLoss, Economic;
		public bool MajorDecided, Major;
		public DateTime InitialSent, IntermediateSent, FinalSent;
		public DateTime Closed;
		public List<Entry> Timeline = new List<Entry>();
		internal readonly Dictionary<string, string> ExtraFields = new Dictionary<string, string>();

		public sealed class Entry
		{
			public DateTime Time;
			public string Who = "";
			public string Text = "";
			public string Hash = "";
			public string Stamp = "";
		}

		// a candidate, not a verdict
		public bool SuggestMajor
		{
			get
			{
				// Counts the secondary flags. For example, Clients plus DataLoss gives 2, so with
				// CriticalServices the incident is suggested as major even without
				// MaliciousAccess.
				int extra = (Clients ? 1 : 0) + (Reputation ? 1 : 0) + (Duration ? 1 : 0)
							+ (Spread ? 1 : 0) + (DataLoss ? 1 : 0) + (Economic ? 1 : 0);
				return CriticalServices && (MaliciousAccess || extra >= 2);
			}
		}
		/// <summary>
		/// Once MajorDecided is set, the stored Major choice replaces the flag-based suggestion.
		/// </summary>
		public bool IsMajor { get { return MajorDecided ? Major : SuggestMajor; } }
		// closed automatically only if the latest entries up to the close note were all written by the service
		public bool AutoClosed
		{
			get
			{
				if (Status != "closed") return false;
				// Scans newest first. Any later note by someone else ends the scan before an
				// earlier auto-close note is reached.
				for (int t = Timeline.Count - 1; t >= 0; t--)
				{
					if (Timeline[t].Who != "Quametix") return false;                 // closed by hand, or never stamped
					if (Timeline[t].Text.StartsWith("Closed automatically: ", StringComparison.Ordinal)) return true;
				}
				return false;
			}
		}
		public string AutoCloseReason
		{
			get
			{
				if (!AutoClosed) return "";
				for (int t = Timeline.Count - 1; t >= 0; t--)
					if (Timeline[t].Text.StartsWith("Closed automatically: ", StringComparison.Ordinal))
						return Timeline[t].Text.Substring("Closed automatically: ".Length);
				return "";
			}
		}
		public bool NeedsReview { get { return Kind == "tamper" && Status != "closed"; } }
		public string StatusText
		{
			get
			{
				if (AutoClosed) return "closed (auto)";
				if (NeedsReview) return Status + " - needs review";
				return Status;
			}
		}
		/// <summary>
		/// Converts to UTC before adding hours, so every deadline is compared in UTC.
		/// </summary>
		static DateTime Ddl(DateTime t, int hours) { return DateTimeConvert.ToUtc(t).AddHours(hours); }
		public DateTime InitialDue
		{
			get
			{
				// Until Classified is set, the 4h clock runs from now, so this due time keeps
				// moving. Otherwise the earlier of the two wins: detected 10:00, classified 08:00
				// next day gives 12:00 versus 10:00, so 10:00.
				DateTime start = Classified > DateTime.MinValue ? Classified : DateTime.UtcNow;
				DateTime four = Ddl(start, 4), h24 = Ddl(Detected, 24);
				return four < h24 ? four : h24;
			}
		}
		public DateTime IntermediateDue { get { return Ddl(InitialSent > DateTime.MinValue ? InitialSent : InitialDue, 72); } }
		/// <summary>
		/// The month is added to the local-time value and the result is converted back to UTC.
		/// </summary>
		public DateTime FinalDue { get { return DateTimeConvert.ToUtc(DateTimeConvert.ToLocal(DateTimeConvert.ToUtc(IntermediateSent > DateTime.MinValue ? IntermediateSent : IntermediateDue)).AddMonths(1)); } }
		public string NextDue
		{
			get
			{
				if (!IsMajor || (Status == "closed" && FinalSent > DateTime.MinValue)) return "";
				if (InitialSent == DateTime.MinValue) return "initial notification by " + DateTimeConvert.ToLocal(InitialDue).ToString("yyyy-MM-dd HH:mm");
				if (IntermediateSent == DateTime.MinValue) return "intermediate report by " + DateTimeConvert.ToLocal(IntermediateDue).ToString("yyyy-MM-dd HH:mm");
				if (FinalSent == DateTime.MinValue) return "final report by " + DateTimeConvert.ToLocal(FinalDue).ToString("yyyy-MM-dd");
				return "";
			}
		}
		public bool Overdue
		{
			get
			{
				if (!IsMajor) return false;
				DateTime n = DateTime.UtcNow;
				// Each stage counts as overdue only while the report before it is sent and its own
				// report is not.
				return (InitialSent == DateTime.MinValue && n > InitialDue)
					|| (InitialSent > DateTime.MinValue && IntermediateSent == DateTime.MinValue && n > IntermediateDue)
					|| (IntermediateSent > DateTime.MinValue && FinalSent == DateTime.MinValue && n > FinalDue);
			}
		}
	}
}
