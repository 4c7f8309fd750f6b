// WPF-only: uses System.Windows (TextBlock); the Linux test project leaves this file out.
using System.Globalization;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CommunityPack.Installer.Helpers;

/// <summary>
/// Module titles start with an emoji ("🚗 Автозапуск"). The tiles and dialog headers show it
/// apart from the text, in the emoji font, so it renders as a symbol instead of a missing glyph
/// in the text font.
/// </summary>
public static class ModuleTitleHelper
{
    private static readonly FontFamily EmojiFont = new("Segoe UI Emoji");

    /// <summary>
    /// The leading run of emoji/symbol clusters (whole grapheme clusters, so flags, keycaps and
    /// ZWJ sequences stay intact) and the rest with its leading spaces removed. A title with no
    /// leading emoji gives an empty Emoji and the trimmed title.
    /// </summary>
    public static (string Emoji, string Text) Split(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return ("", "");
        }

        var trimmed = title.Trim();
        var emoji = new StringBuilder();
        var enumerator = StringInfo.GetTextElementEnumerator(trimmed);
        var end = 0;
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (!IsEmojiCluster(element))
            {
                break;
            }

            emoji.Append(element);
            end = enumerator.ElementIndex + element.Length;
        }

        return (emoji.ToString(), trimmed[end..].TrimStart());
    }

    /// <summary>
    /// Shows the title in <paramref name="target"/>: the emoji as its own run in the emoji font,
    /// then a space and the text. TextBlock.Text still returns the whole title, which the dialogs
    /// use as their message box caption.
    /// </summary>
    public static void ApplyTo(TextBlock target, string? title)
    {
        var (emoji, text) = Split(title);
        if (string.IsNullOrEmpty(emoji))
        {
            target.Text = text;
            return;
        }

        target.Inlines.Clear();
        target.Inlines.Add(new Run(emoji) { FontFamily = EmojiFont });
        target.Inlines.Add(new Run(string.IsNullOrEmpty(text) ? "" : " " + text));
    }

    /// <summary>
    /// A cluster counts as an emoji when its first code point is a symbol (So: pictographs,
    /// dingbats, regional indicators) or when it carries the emoji presentation selector or a
    /// keycap ("1️⃣").
    /// </summary>
    private static bool IsEmojiCluster(string element)
    {
        if (element.Contains('\uFE0F') || element.Contains('\u20E3'))
        {
            return true;
        }

        return Rune.TryGetRuneAt(element, 0, out var first)
               && Rune.GetUnicodeCategory(first) == UnicodeCategory.OtherSymbol;
    }
}
