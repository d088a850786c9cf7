/*
 * Renders a markdown string into a vertical stack of text blocks, rebuilding the whole stack
 * whenever the Markdown property changes. Render walks the text line by line. Fence lines toggle a
 * code block whose collected lines go to AddCode. Other non-blank lines become headings, bullets
 * or paragraphs through MakeText, which splits out bold and inline-code spans. Colors come from
 * application brush resources looked up by key.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ZalvaRel;

/// <summary>轻量 Markdown 渲染：段落 / 标题 / 列表 / 代码 / 行内样式（不支持表格与图片）。</summary>
public sealed class MdView : UserControl
{
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MdView),
            new PropertyMetadata("", (d, _) => ((MdView)d).Render()));

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    /// <summary>
    /// The non-greedy bold pattern makes "**a** and **b**" two bold spans rather than one. Backtick
    /// spans cannot be empty, and unpaired markers stay plain text.
    /// </summary>
    private static readonly Regex Inline = new(@"(\*\*.+?\*\*|`[^`]+`)", RegexOptions.Compiled);
    private readonly StackPanel _root = new() { Spacing = 6 };

    public MdView()
    {
        Content = _root;
    }

    private static Brush Res(string k) => (Brush)Application.Current.Resources[k];

    private void Render()
    {
        _root.Children.Clear();
        // Normalizing CRLF first keeps a stray \r out of the split lines, so it never reaches
        // rendered text or code.
        var text = (Markdown ?? "").Replace("\r\n", "\n");
        var inCode = false;
        var code = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            // Any line starting with three backticks after leading spaces toggles code mode, and
            // any language tag after the fence is dropped.
            if (line.TrimStart().StartsWith("```"))
            {
                if (inCode)
                {
                    AddCode(string.Join("\n", code));
                    code.Clear();
                }

                inCode = !inCode;
                continue;
            }

            if (inCode)
            {
                code.Add(line);
                continue;
            }

            // Blank lines are dropped, so the gap between paragraphs comes only from the stack's
            // spacing.
            if (line.Trim().Length == 0) continue;

            var display = line;
            var size = 15.0;
            var bold = false;
            // All six heading levels render the same, at 17 pt semibold against 15 pt body text.
            var m = Regex.Match(display, @"^(#{1,6})\s+(.*)$");
            if (m.Success)
            {
                display = m.Groups[2].Value;
                size = 17;
                bold = true;
            }
            else if (Regex.IsMatch(display, @"^\s*[-*]\s+"))
            {
                // Example: "  - item" becomes "• item".
                display = "• " + Regex.Replace(display, @"^\s*[-*]\s+", "");
            }

            _root.Children.Add(MakeText(display, size, bold));
        }

        // An unclosed fence still shows its collected lines as code rather than losing them.
        if (inCode && code.Count > 0) AddCode(string.Join("\n", code));
    }

    private TextBlock MakeText(string s, double size, bool bold)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = size,
            IsTextSelectionEnabled = true,
            Foreground = Res("InkBrush"),
        };
        if (bold) tb.FontWeight = FontWeights.SemiBold;
        var last = 0;
        foreach (Match mm in Inline.Matches(s))
        {
            // Text between tokens becomes a plain run. For example, "a **b** c" gives "a ", bold
            // "b", then " c".
            if (mm.Index > last) tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = s[last..mm.Index] });
            var tok = mm.Value;
            if (tok.StartsWith("**"))
            {
                // The ranges strip the two-character markers here and one backtick from each side
                // for inline code.
                tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = tok[2..^2], FontWeight = FontWeights.Bold });
            }
            else
            {
                tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = tok[1..^1],
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = Res("SkyDeepBrush"),
                });
            }

            last = mm.Index + mm.Length;
        }

        if (last < s.Length) tb.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = s[last..] });
        return tb;
    }

    private void AddCode(string c)
    {
        var tb = new TextBlock
        {
            Text = c,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            IsTextSelectionEnabled = true,
            Foreground = Res("InkBrush"),
        };
        // Horizontal scrolling keeps long code lines unwrapped inside the bubble.
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = tb };
        _root.Children.Add(new Border
        {
            Background = Res("SkyPaleBrush"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Child = sv,
        });
    }
}
