// Stand-in for the HtmlLabel control of the HtmlRenderer.WinForms package, which no registry here
// serves. It is not a renderer: it shows the HTML in Text as plain text without its tags (a line
// break for <br> and at the end of block elements, links drawn blue and underlined), grows or
// shrinks its height to the text when AutoSizeHeightOnly is set, and raises LinkClicked with the
// link's href when a link is clicked. HtmlLinkClickedEventArgs is the one of the HtmlRenderer.Core
// package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.Core.Entities;

namespace TheArtOfDev.HtmlRenderer.WinForms
{
  public class HtmlLabel : Control
  {
    private static readonly Regex Tag = new Regex(@"<(/?)\s*([a-zA-Z0-9]+)([^>]*)>|([^<]+)", RegexOptions.Singleline);
    private static readonly Regex Attribute = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");
    private static readonly HashSet<string> BreakTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "br", "p", "div", "li", "ul", "ol", "tr", "table", "h1", "h2", "h3", "h4", "h5", "h6"
    };

    private class Word
    {
      public string Text;
      public string Href;
      public Dictionary<string, string> Attributes;
      public bool LineBreak;
      public Rectangle Bounds;
    }

    private readonly List<Word> words = new List<Word>();
    private bool autoSizeHeightOnly;

    public event EventHandler<HtmlLinkClickedEventArgs> LinkClicked;

    public HtmlLabel()
    {
      SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// When set, the width stays and the height follows the text.
    /// </summary>
    public bool AutoSizeHeightOnly
    {
      get { return autoSizeHeightOnly; }
      set { autoSizeHeightOnly = value; LayoutWords(); }
    }

    public override string Text
    {
      get { return base.Text; }
      set
      {
        base.Text = value;
        Parse(value ?? "");
        LayoutWords();
        Invalidate();
      }
    }

    private void Parse(string html)
    {
      words.Clear();
      string href = null;
      Dictionary<string, string> attributes = null;
      foreach (Match m in Tag.Matches(html))
      {
        if (m.Groups[4].Success)
        {
          string text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[4].Value, @"\s+", " "));
          foreach (Match w in Regex.Matches(text, @"\S+|\s+"))
          {
            words.Add(new Word { Text = w.Value, Href = href, Attributes = attributes });
          }
          continue;
        }

        string name = m.Groups[2].Value;
        bool closing = m.Groups[1].Value == "/";
        if (string.Equals(name, "a", StringComparison.OrdinalIgnoreCase))
        {
          href = null;
          attributes = null;
          if (!closing)
          {
            attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match a in Attribute.Matches(m.Groups[3].Value))
            {
              attributes[a.Groups[1].Value] = WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value);
            }
            attributes.TryGetValue("href", out href);
          }
        }
        else if (BreakTags.Contains(name) && (closing || string.Equals(name, "br", StringComparison.OrdinalIgnoreCase)))
        {
          words.Add(new Word { LineBreak = true });
        }
      }
    }

    private Font LinkFont()
    {
      return new Font(Font, Font.Style | FontStyle.Underline);
    }

    private void LayoutWords()
    {
      const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
      int left = Padding.Left;
      int right = Math.Max(left + 1, Width - Padding.Right);
      int x = left, y = Padding.Top, lineHeight = Font.Height;
      using (Font linkFont = LinkFont())
      {
        foreach (Word word in words)
        {
          if (word.LineBreak)
          {
            x = left;
            y += lineHeight;
            continue;
          }
          int width;
          if (word.Text.Trim() == "")
          {
            // Measuring drops trailing blanks, so a space is the width it adds between two letters.
            width = x == left ? 0 : TextRenderer.MeasureText("x x", Font, Size.Empty, flags).Width - TextRenderer.MeasureText("xx", Font, Size.Empty, flags).Width;
          }
          else
          {
            width = TextRenderer.MeasureText(word.Text, word.Href != null ? linkFont : Font, Size.Empty, flags).Width;
            if (x > left && x + width > right)
            {
              x = left;
              y += lineHeight;
            }
          }
          word.Bounds = new Rectangle(x, y, width, lineHeight);
          x += width;
        }
      }

      if (autoSizeHeightOnly)
      {
        int height = words.Count == 0 ? Padding.Vertical : y + lineHeight + Padding.Bottom;
        if (height != Height)
        {
          Height = height;
        }
      }
    }

    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      LayoutWords();
    }

    protected override void OnPaddingChanged(EventArgs e)
    {
      base.OnPaddingChanged(e);
      LayoutWords();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
      LayoutWords();
      base.OnSizeChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      using (Font linkFont = LinkFont())
      {
        foreach (Word word in words)
        {
          if (!word.LineBreak)
          {
            TextRenderer.DrawText(e.Graphics, word.Text, word.Href != null ? linkFont : Font, word.Bounds.Location,
              word.Href != null ? Color.Blue : ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
          }
        }
      }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
      base.OnMouseClick(e);
      Word link = LinkAt(e.Location);
      if (link != null && e.Button == MouseButtons.Left)
      {
        LinkClicked?.Invoke(this, new HtmlLinkClickedEventArgs(link.Href, link.Attributes));
      }
    }

    private Word LinkAt(Point point)
    {
      foreach (Word word in words)
      {
        if (word.Href != null && !word.LineBreak && word.Bounds.Contains(point))
        {
          return word;
        }
      }
      return null;
    }
  }
}
