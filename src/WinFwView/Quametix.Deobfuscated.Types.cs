using System;
using System.Windows.Forms;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		private sealed class AboutContext
		{
			public MainForm Host;
			public Form DialogForm;

			// License...: this window closes and the license window opens.
			public void OnCloseClicked(object sender, EventArgs e)
			{
				DialogForm.Close();
				Host.BeginInvoke(new Action(Host.ShowLicenseDialog));
			}
		}

		/// <summary>The About window's texts; Copy version info puts them on the clipboard.</summary>
		private sealed class AboutModel
		{
			public AboutContext CloseHandler;
			public string Version;
			public string Edition;
			public string LicenseText;
			public string Details;
			public Button CopyButton;

			public void OnCopyClicked(object sender, EventArgs e)
			{
				try
				{
					Clipboard.SetText("Quametix AI Security\r\n" + Version + "\r\n" + Edition + "\r\n" + LicenseText + "\r\n" + Details + "\r\nWindows: " + Environment.OSVersion.VersionString);
					CopyButton.Text = "Copied";
				}
				catch
				{
					CopyButton.Text = "Copy failed";
				}
			}

			// The button grows with its text, keeping its right edge.
			public void OnCopyButtonResized(object sender, EventArgs e)
			{
				int width = Math.Max(CopyButton.Width, TextRenderer.MeasureText(CopyButton.Text, CopyButton.Font).Width + 24);
				if (width != CopyButton.Width) CopyButton.Width = width;
			}
		}
	}
}
