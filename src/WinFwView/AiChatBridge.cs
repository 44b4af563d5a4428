using System.Runtime.InteropServices;

namespace WinFwView
{
    /// <summary>
    /// The object the Ask AI page sees as window.external. The WebBrowser control accepts only a
    /// public, COM-visible object there; the page calls nothing on it - copying and links go
    /// through the control's Navigating event (quametix-answer:, quametix-copy:, http(s)).
    /// </summary>
    [ComVisible(true)]
    public sealed class AiChatBridge
    {
    }
}
