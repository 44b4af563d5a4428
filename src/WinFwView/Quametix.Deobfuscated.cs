/*
 * Builds and shows the modal About dialog on the main form, summarising version, edition, user
 * role, license state and this machine's identity. A context object holds the host and the dialog
 * form and also serves as the close handler for the model, while the model collects the text lines
 * and owns the copy button. Controls are placed at fixed coordinates, then the buttons are handed
 * to the frame helper for placement before the dialog is shown modally. The finally block disposes
 * the form on every exit path.
 */
using System;
using System.Windows.Forms;
using App;
using App.Controls;
using Firewall;

namespace WinFwView
{
	public partial class MainForm : Form
	{
		private void ShowAboutDialog()
		{
			AboutContext context = new AboutContext();
			context.Host = this;
			context.DialogForm = new Form
			{
				Text = "About Quametix",
				ClientSize = new System.Drawing.Size(500, 370),
				StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
				FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
				MaximizeBox = false,
				MinimizeBox = false,
				ShowInTaskbar = false,
				BackColor = System.Drawing.Color.White
			};
			try
			{
				AboutModel model = new AboutModel();
				model.CloseHandler = context;
				// The frame is created before any control is added; it is only laid out at the
				// end, after every control and button has been placed.
				DialogFrame frame = DialogFrame.Create(context.DialogForm, "info", context.DialogForm.Text, "Which version and license this computer runs - and where to find help.");
				PictureBox logo = new PictureBox
				{
					Left = 24,
					Top = 0,
					Width = 48,
					Height = 48,
					SizeMode = PictureBoxSizeMode.Zoom,
					BackColor = System.Drawing.Color.Transparent
				};
				logo.Image = IconHelper.LoadLogo(64);
				// Falls back to the form's own icon at 64x64. Any exception in the conversion is
				// swallowed, and the picture box then stays empty.
				if (logo.Image == null)
				{
					try
					{
						using (System.Drawing.Icon icon = new System.Drawing.Icon(Icon, new System.Drawing.Size(64, 64)))
						{
							logo.Image = icon.ToBitmap();
						}
					}
					catch
					{
					}
				}
				context.DialogForm.Controls.Add(logo);
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 84,
					Top = 0,
					AutoSize = true,
					Text = "Quametix",
					ForeColor = DialogFrame.TextColor,
					BackColor = System.Drawing.Color.Transparent,
					Font = Theme.GetCachedFont(15f, System.Drawing.FontStyle.Bold)
				});
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 86,
					Top = 30,
					AutoSize = true,
					Text = "AI Security for Windows Servers and PCs",
					ForeColor = DialogFrame.MutedTextColor,
					BackColor = System.Drawing.Color.Transparent,
					Font = Theme.GetCachedFont(10f, System.Drawing.FontStyle.Regular)
				});
				// The plan name is appended only when a license is active and the name is
				// non-empty, e.g. AppVersion "2.1" and plan "X" give "Version 2.1   ·   X".
				string text = (LicenseManager.Active ? LicenseManager.PlanName : "");
				model.Version = "Version " + AppVersion + ((text.Length > 0) ? ("   ·   " + text) : "");
				model.Edition = BuildInfo();
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 24,
					Top = 64,
					AutoSize = true,
					Text = model.Version,
					Font = Theme.GetCachedFont(11f, System.Drawing.FontStyle.Bold)
				});
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 24,
					Top = 88,
					AutoSize = true,
					Text = model.Edition + "   ·   " + (isAdministrator ? "Administrator" : "Viewer (read-only)"),
					ForeColor = System.Drawing.Color.DimGray,
					Font = new System.Drawing.Font("Segoe UI", 9f)
				});
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 24,
					Top = 116,
					Width = 452,
					Height = 58,
					Font = new System.Drawing.Font("Segoe UI", 9.5f),
					Text = "Protects Windows Servers and PCs: live firewall view, automatic bans of port scanners, password and web attacks, outbound control, a one-click security check - and an AI security analyst that explains it all."
				});
				// This call comes before Active and Last are read again here. The plan name above
				// was read before it, so the version line and the banner may come from separate
				// reads.
				LicenseManager.InvalidateCache();
				bool active = LicenseManager.Active;
				LicenseManager.LicenseInfo last = LicenseManager.Last;
				if (active && last != null && last.IsUsable)
				{
					// This yields "Trial", "Licensed to <name>", or just "Licensed" when the
					// licensee name is empty.
					string holder = (last.IsTrial ? "Trial" : ("Licensed" + ((last.LicenseeName.Length > 0) ? (" to " + last.LicenseeName) : "")));
					string validity;
					if (!last.ExpiresOn.HasValue)
					{
						validity = "  -  no end date";
					}
					else
					{
						string[] parts = new string[5] { "  -  valid until ", null, null, null, null };
						DateTime? dateTime = last.ExpiresOn;
						parts[1] = dateTime.Value.ToString("yyyy-MM-dd");
						parts[2] = " (";
						DateTime value = last.ExpiresOn.Value;
						// The cast truncates toward zero. A date 10.9 days out shows 10, and an
						// expiry date already past gives a negative count.
						parts[3] = ((int)(value - DateTime.Today).TotalDays).ToString();
						parts[4] = " days left)";
						validity = string.Concat(parts);
					}
					model.LicenseText = holder + validity;
				}
				else
				{
					model.LicenseText = LicenseManager.StateText;
				}
				// Expiring applies only to an active license. It is true when there is no license
				// info or it is a trial, otherwise only when an end date is at most 30 days away:
				// 30 days left is amber, 31 is green, and no end date stays green.
				bool expiring = active && (!(last != null && !last.IsTrial) || (last.ExpiresOn.HasValue && (last.ExpiresOn.Value - DateTime.Today).TotalDays <= 30.0));
				string key = LicenseManager.Key;
				// The key suffix appears only for keys longer than 10 characters and shows just
				// their last five. Shorter keys are omitted entirely.
				model.Details = "This computer: " + Environment.MachineName + "   ·   fingerprint " + LicenseManager.Fingerprint + ((key.Length > 10) ? ("   ·   key ..." + key.Substring(key.Length - 5)) : "");
				// The background picks red for inactive, amber for expiring and green otherwise.
				// The label's text colour below follows the same three-way choice.
				Panel panel = new Panel
				{
					Left = 24,
					Top = 178,
					Width = 452,
					Height = 44,
					BackColor = (!active ? System.Drawing.Color.FromArgb(255, 241, 240) : (expiring ? System.Drawing.Color.FromArgb(255, 248, 230) : System.Drawing.Color.FromArgb(237, 247, 240)))
				};
				panel.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 10,
					Top = 5,
					Width = 334,
					Height = 34,
					Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f),
					Text = model.LicenseText,
					TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
					ForeColor = (!active ? System.Drawing.Color.FromArgb(200, 0, 0) : (expiring ? System.Drawing.Color.FromArgb(160, 90, 0) : System.Drawing.Color.FromArgb(0, 110, 50))),
					BackColor = System.Drawing.Color.Transparent
				});
				Button button;
				panel.Controls.Add(button = new Button
				{
					Text = "License...",
					Left = 352,
					Top = 8,
					Width = 90,
					Height = 28,
					BackColor = System.Drawing.SystemColors.Control,
					UseVisualStyleBackColor = true
				});
				button.Click += context.OnCloseClicked;
				context.DialogForm.Controls.Add(panel);
				context.DialogForm.Controls.Add(new System.Windows.Forms.Label
				{
					Left = 24,
					Top = 234,
					AutoSize = true,
					Text = GetCopyright(),
					ForeColor = System.Drawing.Color.DimGray,
					Font = new System.Drawing.Font("Segoe UI", 9f)
				});
				LinkLabel linkLabel = new LinkLabel
				{
					Left = 24,
					Top = 253,
					AutoSize = true,
					Text = "quametix.example",
					Font = new System.Drawing.Font("Segoe UI", 9f)
				};
				linkLabel.LinkClicked += OpenQuametixSite;
				context.DialogForm.Controls.Add(linkLabel);
				LinkLabel linkLabel2 = new LinkLabel
				{
					Left = 24,
					Top = 276,
					AutoSize = true,
					Text = "IP address data powered by IPinfo",
					Font = new System.Drawing.Font("Segoe UI", 9f),
					ForeColor = System.Drawing.Color.DimGray,
					LinkArea = new LinkArea("IP address data powered by IPinfo".Length - "IPinfo".Length, "IPinfo".Length)
				};
				linkLabel2.LinkClicked += OpenIpInfoSite;
				context.DialogForm.Controls.Add(linkLabel2);
				Button okButton = new Button
				{
					Text = "OK",
					Left = 396,
					Top = 328,
					Width = 84,
					Height = 28,
					DialogResult = DialogResult.OK
				};
				model.CopyButton = new Button
				{
					Text = "Copy version info",
					Left = 24,
					Top = 328,
					Width = 130,
					Height = 28
				};
				model.CopyButton.Click += model.OnCopyClicked;
				Button helpButton = new Button
				{
					Text = "Help",
					Left = 162,
					Top = 328,
					Width = 84,
					Height = 28
				};
				helpButton.Click += OnViewReload;
				context.DialogForm.Controls.AddRange(new Control[3] { okButton, model.CopyButton, helpButton });
				context.DialogForm.AcceptButton = okButton;
				// OK serves as both accept and cancel button, so Enter and Esc each close the
				// dialog with DialogResult.OK.
				context.DialogForm.CancelButton = okButton;
				// The copy and help buttons go in the leading group and OK in the trailing group.
				// IsBare is set before Layout, so the layout runs with it in effect.
				DialogFrame withLeading = frame.AddLeadingButtons(new Control[2] { model.CopyButton, helpButton });
				withLeading.AddTrailingButtons(new Control[1] { okButton });
				frame.IsBare = true;
				frame.Layout();
				// This handler is attached only after layout, so it reacts to later caption
				// changes and not to the initial placement.
				model.CopyButton.TextChanged += model.OnCopyButtonResized;
				context.DialogForm.ShowDialog(this);
			}
			finally
			{
				// ShowDialog does not dispose a modal form, so it is disposed here along with its
				// child controls, whether the dialog closed or building it threw.
				if (context.DialogForm != null)
				{
					context.DialogForm.Dispose();
				}
			}
		}
	}
}
