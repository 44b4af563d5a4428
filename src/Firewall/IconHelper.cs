/*
 * Supplies the window imagery. GetProgramIcon copies the small icon at index 0 out of the running
 * executable through ExtractIconEx. LoadLogo scales an embedded PNG resource to a square bitmap of
 * the requested size. Both swallow every exception and fall back to the caller's icon or to null,
 * so callers must handle those results.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Firewall;

/// <summary>
/// The application icon and the logo image for the windows.
/// </summary>
internal static class IconHelper
{
    /// <summary>
    /// With a null large-icon array, only small icons are written into the handle array passed in.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "ExtractIconEx", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string fileName, int iconIndex, IntPtr[] largeIcons, IntPtr[] smallIcons, uint count);

    /// <summary>
    /// Frees a native icon handle that ExtractIconEx created; each extracted handle needs exactly
    /// one call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// The icon embedded in the running executable, or the given fallback when it cannot
    /// be read.
    /// </summary>
    public static Icon GetProgramIcon(Icon fallback)
    {
        try
        {
            IntPtr[] handles = new IntPtr[1];
            // Asks for one small icon at index 0; a zero count or a zero handle means nothing was
            // extracted, so control falls through to the fallback.
            if (ExtractIconEx(Application.ExecutablePath, 0, null, handles, 1u) > 0u && handles[0] != IntPtr.Zero)
            {
                try
                {
                    using Icon icon = Icon.FromHandle(handles[0]);
                    // Icon.FromHandle does not own the native handle, so a clone is returned
                    // before the finally block destroys it; returning the wrapper itself would
                    // leave it pointing at a destroyed icon.
                    return (Icon)icon.Clone();
                }
                finally
                {
                    DestroyIcon(handles[0]);
                }
            }
        }
        catch
        {
        }
        return fallback;
    }

    /// <summary>
    /// The caller owns the returned bitmap and must dispose it; null means the resource is missing
    /// or a step threw, including a size of zero or less.
    /// </summary>
    public static Bitmap LoadLogo(int size)
    {
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo256.png");
            if (stream == null)
            {
                return null;
            }
            using var source = new Bitmap(stream);
            var result = new Bitmap(size, size);
            Graphics graphics = Graphics.FromImage(result);
            try
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.DrawImage(source, 0, 0, size, size);
            }
            finally
            {
                graphics?.Dispose();
            }
            return result;
        }
        catch
        {
            return null;
        }
    }
}
