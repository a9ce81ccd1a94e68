using System;
using System.Diagnostics;
using TalroNia;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace PelraRel
{
    /// <summary>
    /// Opens the links of the admin HTML messages shown in the WPF windows.
    /// </summary>
    public static class HtmlLinkHelper
    {
        /// <summary>
        /// Only absolute http, https and mailto links are opened, on the current session's
        /// desktop. Any other non-empty link is still marked handled.
        /// </summary>
        public static void OnLinkClicked(object sender, HtmlLinkClickedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Link))
            {
                Uri linkUri;
                if (Uri.TryCreate(e.Link, UriKind.Absolute, out linkUri) &&
                    (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps || linkUri.Scheme == Uri.UriSchemeMailto))
                {
                    ApplicationLoader.StartProcessOnUserDesktop(Process.GetCurrentProcess().SessionId, "rundll32.exe", "url.dll,FileProtocolHandler " + linkUri.AbsoluteUri);
                }
                e.Handled = true;
            }
        }
    }
}
