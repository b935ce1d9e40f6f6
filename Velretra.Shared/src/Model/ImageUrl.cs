using System;

namespace Velretra.Model
{
    /// <summary>
    /// The addresses of an uploaded item, made from the page URL the upload returned.
    /// </summary>
    public class ImageUrl
    {
        public ImageUrl(string velretraUrl, string token, string extension, bool isTeams, string teamName)
        {
            UrlForClipboard = velretraUrl;
            FileUrl = velretraUrl + "." + extension;
            // A personal upload opens with the device's session token, so the browser can show it
            // before the user signs in; a Teams upload is opened through the team.
            UrlForBrowser = isTeams || string.IsNullOrEmpty(token)
                ? velretraUrl
                : velretraUrl + (velretraUrl.Contains("?") ? "&" : "?") + "token=" + Uri.EscapeDataString(token);
            TeamName = teamName;
        }

        /// <summary>
        /// The item's page, as it is shared.
        /// </summary>
        public string UrlForClipboard { get; }

        public string UrlForBrowser { get; }

        /// <summary>
        /// The file itself: the page URL with the file's extension.
        /// </summary>
        public string FileUrl { get; }

        public string TeamName { get; }
    }
}
