/*
 * Brings a modal dialog in front of other windows when it opens behind them, for a few seconds
 * after Arm is called. Arm records the owner form and a deadline, then starts a 150 ms WinForms
 * timer whose ticks call Poll. Poll looks for a visible modal form other than the owner and lets
 * ChooseState decide whether to keep waiting, stop, or raise the dialog once through
 * ForceForeground. The timer and deadline are shared static state, so a new Arm call restarts the
 * window for the latest owner form.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Management;

namespace Firewall
{
	static class ForegroundDialogGuard
	{
		[DllImport("user32.dll")]
		static extern IntPtr GetForegroundWindow();
		[DllImport("user32.dll")]
		static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);
		[DllImport("kernel32.dll")]
		static extern uint GetCurrentThreadId();
		[DllImport("user32.dll")]
		static extern bool AttachThreadInput(uint attach, uint to, bool fAttach);
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("user32.dll")]
		static extern bool BringWindowToTop(IntPtr hWnd);

		/// <summary>
		/// Calling Arm again while armed replaces the owner form and pushes the deadline out to
		/// DelaySeconds from now.
		/// </summary>
		public static void Arm(System.Windows.Forms.Form form)
		{
			ownerForm = form;
			deadline = DateTime.UtcNow.AddSeconds(DelaySeconds);
			// The timer is created once and its Tick handler attached once, so repeated Arm calls
			// do not add duplicate handlers.
			if (timer == null)
			{
				timer = new System.Windows.Forms.Timer();
				timer.Interval = 150;
				timer.Tick += Timer_Tick;
			}
			timer.Start();
		}

		/// <summary>
		/// What the guard has to do now: wait for a modal dialog to show,
		/// bring it to the front, or stop.
		/// </summary>
		internal enum DialogState
		{
			Waiting,		// no dialog yet: keep waiting until the deadline
			BringToFront,	// dialog behind: bring it forward
			Stop			// deadline passed or dialog in front: stop, never pull it back
		}

		/// <summary>
		/// Deadline is checked first, so after DelaySeconds the guard stops even if a dialog sits
		/// behind.
		/// </summary>
		internal static DialogState ChooseState(bool deadlinePassed, bool dialogFound, bool dialogInFront)
		{
			if (deadlinePassed)
				return DialogState.Stop;
			if (!dialogFound)
				return DialogState.Waiting;
			return dialogInFront ? DialogState.Stop : DialogState.BringToFront;
		}

		static void Poll()
		{
			try
			{
				System.Windows.Forms.Form dialog = null;
				// If several modal forms qualify, the last one in OpenForms order is taken.
				foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
					if (f != ownerForm && f.Visible && !f.IsDisposed && f.Modal)
						dialog = f;
				IntPtr fg = GetForegroundWindow();
				switch (ChooseState(DateTime.UtcNow > deadline, dialog != null, dialog != null && fg == dialog.Handle))
				{
				case DialogState.Waiting:
					return;
				case DialogState.Stop:
					timer.Stop();
					return;
				case DialogState.BringToFront:
					// The timer stops before the dialog is raised, so it is pulled forward at most
					// once per Arm.
					timer.Stop();
					ForceForeground(dialog.Handle);
					return;
				}
			}
			catch
			{
				// Any failure, such as a handle on a closing form, ends polling instead of
				// retrying on every tick.
				try { timer.Stop(); }
				catch { }
			}
		}

		public static void ForceForeground(IntPtr hWnd)
		{
			IntPtr fg = GetForegroundWindow();
			uint self = GetCurrentThreadId();
			uint other = fg == IntPtr.Zero ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
			// Input is attached to the foreground window's thread only when that thread differs
			// from ours, so the foreground change is not refused.
			bool attached = other != 0 && other != self && AttachThreadInput(self, other, true);
			try
			{
				BringWindowToTop(hWnd);
				SetForegroundWindow(hWnd);
			}
			finally
			{
				// Detaching in finally keeps the two threads' input from staying joined if raising
				// the window throws.
				if (attached)
					AttachThreadInput(self, other, false);
			}
		}

		/// <summary>
		/// Returns a message for each ChooseState case giving the wrong answer; an empty list means
		/// all four cases pass.
		/// </summary>
		internal static List<string> SelfTest()
		{
			List<string> miss = new List<string>();
			if (ChooseState(false, false, false) != DialogState.Waiting)
				miss.Add("no dialog yet: must wait");
			if (ChooseState(false, true, false) != DialogState.BringToFront)
				miss.Add("dialog behind: must come to the front");
			if (ChooseState(false, true, true) != DialogState.Stop)
				miss.Add("dialog in front: must stop (never pull it back later)");
			if (ChooseState(true, true, false) != DialogState.Stop)
				miss.Add("after " + DelaySeconds + " s: must stop");
			return miss;
		}

		static void Timer_Tick(object sender, EventArgs e)
		{
			Poll();
		}

		internal const int DelaySeconds = 4;
		static System.Windows.Forms.Timer timer;
		static DateTime deadline;
		static System.Windows.Forms.Form ownerForm;
	}
}
