/*
 * Holds the settings for a task-style dialog: plain entry classes for links, buttons that return a
 * DialogResult and buttons that run a callback, plus a builder that gathers them. Each Add method
 * wraps its arguments in a new entry, appends it to the matching list and returns the same
 * builder, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security.Principal;
using System.Linq.Expressions;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.SymbolStore;
using System.Drawing;
using System.Management;
using System.Drawing.Drawing2D;
using Microsoft.CSharp.RuntimeBinder;
using System.Security;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Firewall
{
	internal sealed class LinkEntry
	{
		public string Label;
		public string Target;
		public bool IsPrimary;

		public LinkEntry(string label, string target, bool isPrimary)
		{
			// Null label or target becomes an empty string, so readers of the entry never get null
			// text; IsPrimary is stored unchanged.
			this.Label = label ?? "";
			this.Target = target ?? "";
			this.IsPrimary = isPrimary;
		}
	}

	internal sealed class ResultButton
	{
		public string Caption;
		public DialogResult Result;
		public bool CloseOnClick;

		public ResultButton(string caption, DialogResult result, bool closeOnClick)
		{
			this.Caption = caption ?? "";
			this.Result = result;
			this.CloseOnClick = closeOnClick;
		}
	}

	internal sealed class ActionButton
	{
		public string Caption;
		public Action Callback;
		public bool KeepOpen;

		public ActionButton(string caption, Action callback, bool keepOpen)
		{
			// Only the caption is defaulted to empty; the callback is kept as given, null
			// included.
			this.Caption = caption ?? "";
			this.Callback = callback;
			this.KeepOpen = keepOpen;
		}
	}

	internal sealed class TaskDialogBuilder
	{
		public IWin32Window Owner;
		public TaskDialogBuilder()
		{
		}

		/// <summary>
		/// Shorthand for the three-argument overload with isPrimary set to false.
		/// </summary>
		public TaskDialogBuilder AddLink(string label, string target)
		{
			this.Links.Add(new LinkEntry(label, target, false));
			return this;
		}

		public TaskDialogBuilder AddLink(string label, string target, bool isPrimary)
		{
			this.Links.Add(new LinkEntry(label, target, isPrimary));
			return this;
		}

		public TaskDialogBuilder AddResultButton(string caption, DialogResult result, bool closeOnClick)
		{
			this.ResultButtons.Add(new ResultButton(caption, result, closeOnClick));
			return this;
		}

		public TaskDialogBuilder AddActionButton(string caption, Action callback, bool keepOpen)
		{
			this.ActionButtons.Add(new ActionButton(caption, callback, keepOpen));
			return this;
		}

		public ModeStatus Icon = ModeStatus.Off;
		public string Title = "";
		public string Content = "";
		public string Footer = "";
		public string Detail = "";
		/// <summary>
		/// The list objects are made once and never replaced; entries keep their call order and
		/// duplicates are kept.
		/// </summary>
		public readonly List<LinkEntry> Links = new List<LinkEntry>();
		public readonly List<ResultButton> ResultButtons = new List<ResultButton>();
		public readonly List<ActionButton> ActionButtons = new List<ActionButton>();
		/// <summary>
		/// Stays Cancel unless a caller assigns another value.
		/// </summary>
		public DialogResult DefaultResult = DialogResult.Cancel;
	}
}
