// Stand-in for HtmlRenderer.WPF's HtmlPanel (that package is not served): a plain WPF control that
// shows the text of an HTML snippet, turns its <a href> elements into hyperlinks and raises
// LinkClicked for them. Only the members the approval windows use exist.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.WPF
{
    public class HtmlPanel : ContentControl
    {
        static readonly Regex Anchor = new Regex("<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex LineBreak = new Regex("<br\\s*/?>|</p>|</div>", RegexOptions.IgnoreCase);
        static readonly Regex Tag = new Regex("<[^>]+>");

        string _text;

        /// <summary>Raised when a link of the shown HTML is clicked.</summary>
        public event EventHandler<HtmlLinkClickedEventArgs> LinkClicked;

        /// <summary>The HTML shown.</summary>
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                var block = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
                var html = value ?? string.Empty;
                int at = 0;
                foreach (Match m in Anchor.Matches(html))
                {
                    AddText(block, html.Substring(at, m.Index - at));
                    var link = WebUtility.HtmlDecode(m.Groups[1].Value);
                    var hyperlink = new Hyperlink(new Run(PlainText(m.Groups[2].Value)));
                    hyperlink.Click += (s, e) => OnLinkClicked(link);
                    block.Inlines.Add(hyperlink);
                    at = m.Index + m.Length;
                }
                AddText(block, html.Substring(at));
                Content = block;
            }
        }

        void OnLinkClicked(string link)
        {
            LinkClicked?.Invoke(this, new HtmlLinkClickedEventArgs(link, new Dictionary<string, string> { { "href", link } }));
        }

        static void AddText(TextBlock block, string html)
        {
            var text = PlainText(LineBreak.Replace(html, "\n"));
            if (text.Length > 0) block.Inlines.Add(new Run(text));
        }

        static string PlainText(string html)
        {
            return WebUtility.HtmlDecode(Tag.Replace(html, string.Empty));
        }
    }
}
