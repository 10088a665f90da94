/*
 * A WPF editor panel that edits a RichTextBox FlowDocument and converts it to and from Markdown:
 * the MarkdownText setter parses Markdown into a fresh document, and the getter and the character
 * counter serialize the live document back. Block styles (headings, blockquote, code block, rule)
 * are marked by string Tags on Paragraphs, and inline code by the Consolas font or a "code" Tag on
 * a Run. After every caret move or toolbar action, SyncToolbarState reads the selection to reset
 * the toggle buttons and the style combo. Two flags stop programmatic updates from triggering the
 * style combo handler or the ContentChanged event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PelleZa.Converters;
using PelleZa.Services.Localization;

namespace PelleZa.Controls;

public partial class MarkdownEditorControl : UserControl
{
    /// <summary>
    /// Defaults to 4096. It is read only when UpdateCharCount runs, and nothing here stops typing
    /// past it; going over only turns the counter red.
    /// </summary>
    public static readonly DependencyProperty MaxLengthProperty =
        DependencyProperty.Register(nameof(MaxLength), typeof(int), typeof(MarkdownEditorControl),
            new PropertyMetadata(4096));

    public int MaxLength
    {
        get => (int)GetValue(MaxLengthProperty);
        set => SetValue(MaxLengthProperty, value);
    }

    public string MarkdownText
    {
        // Serializes the whole document on every read, so callers should not poll it in a tight
        // loop.
        get => FlowDocumentMarkdownSerializer.Serialize(EditorRtb.Document);
        // A null value loads as an empty document.
        set => LoadFromMarkdown(value ?? string.Empty);
    }

    /// <summary>
    /// Raised only for user edits; LoadFromMarkdown suppresses it while it swaps in a new document.
    /// </summary>
    public event Action? ContentChanged;

    // Re-entrancy guard: set while we are updating the combo programmatically.
    private bool _suppressStyleCombo;

    // Guard: prevents TextChanged from firing ContentChanged during a full doc replacement.
    private bool _suppressTextChanged;

    public MarkdownEditorControl()
    {
        InitializeComponent();
        // This is not done under _suppressStyleCombo, so the combo's SelectionChanged handler runs
        // once and applies body style to the caret's paragraph.
        ParagraphStyleCombo.SelectedIndex = 0;
    }

    // -----------------------------------------------------------------------
    // MarkdownText helpers

    private void LoadFromMarkdown(string markdown)
    {
        var doc = new FlowDocument
        {
            Background = Brushes.Transparent,
            Foreground = (Brush)FindResource("TextBrush"),
            FontSize = 14,
            PagePadding = new Thickness(0)
        };

        // Whitespace-only input skips the parser and leaves a document with no blocks.
        if (!string.IsNullOrWhiteSpace(markdown))
        {
            var parser = new MarkdownEditorParser(markdown);
            parser.Parse(doc);
        }

        // The document swap raises TextChanged; the flag keeps that from firing ContentChanged,
        // and the count is refreshed explicitly below instead.
        _suppressTextChanged = true;
        EditorRtb.Document = doc;
        _suppressTextChanged = false;
        UpdateCharCount();
    }

    // -----------------------------------------------------------------------
    // Toolbar command handlers

    private void Bold_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        EditingCommands.ToggleBold.Execute(null, EditorRtb);
        SyncToolbarState();
    }

    private void Italic_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        EditingCommands.ToggleItalic.Execute(null, EditorRtb);
        SyncToolbarState();
    }

    private void Strike_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        ToggleStrikethrough();
        SyncToolbarState();
    }

    private void Bullet_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        EditingCommands.ToggleBullets.Execute(null, EditorRtb);
        SyncToolbarState();
    }

    private void Number_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        EditingCommands.ToggleNumbering.Execute(null, EditorRtb);
        SyncToolbarState();
    }

    private void Blockquote_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        var para = GetContainingParagraph();
        if (para == null) return;

        // The Tag is what marks the paragraph as a quote; removing it resets margin, border,
        // padding and colour to plain body values, leaving BorderBrush set but with zero
        // thickness.
        if (para.Tag as string == "blockquote")
        {
            para.Tag = null;
            para.Margin = new Thickness(0);
            para.BorderThickness = new Thickness(0);
            para.Padding = new Thickness(0);
            para.Foreground = (Brush)FindResource("TextBrush");
        }
        else
        {
            para.Tag = "blockquote";
            para.Margin = new Thickness(20, 5, 0, 5);
            para.Foreground = Res("TextSecondaryBrush");
            para.BorderBrush = Res("AccentBrush");
            para.BorderThickness = new Thickness(3, 0, 0, 0);
            para.Padding = new Thickness(10, 0, 0, 0);
        }
    }

    private void InlineCode_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        ToggleInlineCode();
        SyncToolbarState();
    }

    private void CodeBlock_Click(object sender, RoutedEventArgs e)
    {
        EditorRtb.Focus();
        var para = GetContainingParagraph();
        if (para == null) return;

        // Toggles the "codeblock" Tag together with its monospace look. Turning it off needs the
        // "App.FontFamily" and "TextBrush" resources; FindResource throws if either is missing.
        if (para.Tag as string == "codeblock")
        {
            para.Tag = null;
            para.Background = null;
            para.Padding = new Thickness(0);
            para.FontFamily = (FontFamily)FindResource("App.FontFamily");
            para.FontSize = 14;
            para.Foreground = (Brush)FindResource("TextBrush");
        }
        else
        {
            para.Tag = "codeblock";
            para.Background = Res("SurfaceBrush");
            para.Padding = new Thickness(10);
            para.FontFamily = new FontFamily("Consolas");
            para.FontSize = 13;
            para.Foreground = Res("TextBrush");
        }
    }

    private void Image_Click(object sender, RoutedEventArgs e)
    {
        // Each prompt falls back to fixed English text when no localization service can be
        // resolved.
        var svc = GetLocalizationService();
        var urlPrompt = svc?.GetString("Editor_Toolbar_InsertImage_UrlPrompt") ?? "Image URL";
        var altPrompt = svc?.GetString("Editor_Toolbar_InsertImage_AltPrompt") ?? "Alt Text (optional)";
        var title     = svc?.GetString("Editor_Toolbar_InsertImage")             ?? "Insert Image";

        var dlg = new Dialogs.InputDialog(title, urlPrompt, "");
        if (dlg.ShowDialog() != true) return;

        var url = dlg.Answer?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(url)) return;
        // Only absolute https addresses are accepted; relative paths, http and other schemes show
        // a warning and insert nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUri)
            || parsedUri.Scheme != Uri.UriSchemeHttps)
        {
            Services.DialogHelper.ShowWarning("Message_Editor_ImageUrlInvalid", "Editor_Toolbar_InsertImage");
            return;
        }

        var altDlg = new Dialogs.InputDialog(title, altPrompt, "");
        // The alt dialog's result is not checked, so cancelling still continues and uses whatever
        // Answer holds, or an empty string if it is null.
        altDlg.ShowDialog();
        var alt = altDlg.Answer?.Trim() ?? string.Empty;

        InsertImage(url, alt);
    }

    private void Hr_Click(object sender, RoutedEventArgs e)
    {
        InsertHorizontalRule();
    }

    // -----------------------------------------------------------------------
    // Paragraph style combo

    private void ParagraphStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set by SyncToolbarState while it moves the combo to mirror the caret; without it, that
        // mirroring would reapply a style and wipe Tags such as "blockquote" or "codeblock".
        if (_suppressStyleCombo) return;
        if (EditorRtb == null) return;

        var item = ParagraphStyleCombo.SelectedItem as ComboBoxItem;
        if (item == null) return;

        var styleTag = item.Tag as string ?? "p";
        EditorRtb.Focus();

        var para = GetContainingParagraph();
        if (para == null) return;

        ApplyParagraphStyle(para, styleTag);
    }

    private void ApplyParagraphStyle(Paragraph para, string styleTag)
    {
        // Resets to body values first, so choosing "p" or any unknown tag clears heading, quote
        // and code-block Tags alike.
        para.Tag = null;
        para.FontSize = 14;
        para.FontWeight = FontWeights.Normal;
        para.Margin = new Thickness(0);
        para.ClearValue(Block.BorderThicknessProperty);
        para.ClearValue(Block.PaddingProperty);
        para.ClearValue(TextElement.BackgroundProperty);
        para.ClearValue(TextElement.ForegroundProperty);
        para.ClearValue(TextElement.FontFamilyProperty);

        if (styleTag == "p")
            return;

        // Accepts only "h" plus one digit; for "h7" level is 7 and the range check below leaves
        // the paragraph as plain body text.
        int level = styleTag.Length == 2 && styleTag[0] == 'h' && char.IsDigit(styleTag[1])
            ? styleTag[1] - '0'
            : 0;

        if (level < 1 || level > 6)
            return;

        ReadOnlySpan<int> sizes      = [24, 20, 18, 16, 14, 12];
        ReadOnlySpan<int> topMargins = [12, 10,  8,  6,  4,  3];
        int i = level - 1;

        para.Tag        = styleTag;
        para.FontSize   = sizes[i];
        para.FontWeight = FontWeights.Bold;
        // The bottom margin is half the top one, using integer division: h3 gives index 2, size
        // 18, margins 8 and 4; h6 gives size 12, margins 3 and 1.
        para.Margin     = new Thickness(0, topMargins[i], 0, topMargins[i] / 2);
    }

    // -----------------------------------------------------------------------
    // Enter key in a heading paragraph: revert new paragraph to body text

    private void EditorRtb_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;

        var para = GetContainingParagraph();
        if (para == null) return;

        var tag = para.Tag as string;
        // Any Tag whose first character is 'h' passes, which covers h1 to h6 and also "hr".
        if (tag == null || tag[0] != 'h')
            return;

        // Deferred so it runs after the RichTextBox has handled Enter and split the paragraph; by
        // then the caret sits in the new paragraph, which is reset to the same body values
        // ApplyParagraphStyle uses for "p".
        Dispatcher.BeginInvoke(() =>
        {
            var newPara = GetContainingParagraph();
            if (newPara != null && newPara != para)
            {
                newPara.Tag = null;
                newPara.FontSize = 14;
                newPara.FontWeight = FontWeights.Normal;
                newPara.Margin = new Thickness(0);
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // -----------------------------------------------------------------------
    // Selection changed: sync toolbar button state + paragraph style combo

    private void EditorRtb_SelectionChanged(object sender, RoutedEventArgs e)
        => SyncToolbarState();

    private void SyncToolbarState()
    {
        if (EditorRtb == null) return;
        var sel = EditorRtb.Selection;

        // ── Inline formatting ──────────────────────────────────────────────
        var fw = sel.GetPropertyValue(TextElement.FontWeightProperty);
        // A selection with mixed weights returns UnsetValue, so the button shows unchecked rather
        // than throwing on the cast.
        BoldButton.IsChecked = fw != DependencyProperty.UnsetValue && (FontWeight)fw == FontWeights.Bold;

        var fs = sel.GetPropertyValue(TextElement.FontStyleProperty);
        ItalicButton.IsChecked = fs != DependencyProperty.UnsetValue && (FontStyle)fs == FontStyles.Italic;

        var deco = sel.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        StrikeButton.IsChecked = deco != null &&
                                 deco.Any(d => d.Location == TextDecorationLocation.Strikethrough);

        // ── List formatting ────────────────────────────────────────────────
        var li = GetContainingListItem();
        if (li != null)
        {
            // Disc, Circle and Square count as bullets and only Decimal as numbering; other marker
            // styles leave both buttons unchecked.
            var list = li.Parent as List;
            BulletButton.IsChecked =
                list?.MarkerStyle is TextMarkerStyle.Disc or
                        TextMarkerStyle.Circle or
                        TextMarkerStyle.Square;
            NumberButton.IsChecked = list?.MarkerStyle == TextMarkerStyle.Decimal;
        }
        else
        {
            BulletButton.IsChecked = false;
            NumberButton.IsChecked = false;
        }

        // ── Paragraph style combo ──────────────────────────────────────────
        _suppressStyleCombo = true;
        var curTag = GetContainingParagraph()?.Tag as string ?? "p";
        int idx = 0;
        // Finds the combo item whose Tag matches the paragraph's. When nothing matches (for
        // "blockquote", "codeblock" or "hr"), idx ends equal to Items.Count and the combo falls
        // back to Paragraph.
        foreach (ComboBoxItem citem in ParagraphStyleCombo.Items)
        {
            if ((citem.Tag as string) == curTag) break;
            idx++;
        }

        ParagraphStyleCombo.SelectedIndex = idx < ParagraphStyleCombo.Items.Count ? idx : 0;
        _suppressStyleCombo = false;

        // ── Inline code button ─────────────────────────────────────────────
        var run = GetCaretRun();
        // Uses the same test as ToggleInlineCode, so the button matches what a click will do: any
        // Consolas run counts as code even without the Tag.
        InlineCodeButton.IsChecked =
            run != null &&
            (run.Tag as string == "code" || run.FontFamily?.Source == "Consolas");
    }

    // -----------------------------------------------------------------------
    // TextChanged → update char count

    private void EditorRtb_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged) return;
        UpdateCharCount();
        ContentChanged?.Invoke();
    }

    private void UpdateCharCount()
    {
        if (CharCountText == null) return;
        // Counts the length of the serialized Markdown, not the visible text, so any markup the
        // serializer emits counts toward the limit.
        var current = FlowDocumentMarkdownSerializer.Serialize(EditorRtb.Document).Length;
        var max     = MaxLength;

        var format = GetLocalizationService()?.GetString("Editor_CharCount");
        // Uses the default pattern when the service is missing, returns nothing, or returns the
        // key itself.
        if (string.IsNullOrEmpty(format) || format == "Editor_CharCount")
            format = "{0} / {1}";
        CharCountText.Text       = string.Format(format, current, max);
        // Turns red only when strictly over the limit; exactly MaxLength keeps the normal colour.
        CharCountText.Foreground = current > max
            ? Brushes.Red
            : (Brush?)TryFindResource("TextSecondaryBrush") ?? Brushes.Gray;
    }

    // -----------------------------------------------------------------------
    // Inline helpers

    private void ToggleStrikethrough()
    {
        var sel = EditorRtb.Selection;
        // With nothing selected this does nothing, unlike bold and italic, which EditingCommands
        // can apply at the caret.
        if (sel.IsEmpty) return;

        var deco     = sel.GetPropertyValue(Inline.TextDecorationsProperty) as TextDecorationCollection;
        bool hasStrike = deco != null &&
                         deco.Any(d => d.Location == TextDecorationLocation.Strikethrough);

        // A selection that is only partly struck returns a non-collection value, so hasStrike is
        // false and the whole range gets strikethrough; a second click removes it.
        sel.ApplyPropertyValue(Inline.TextDecorationsProperty,
            hasStrike ? null : TextDecorations.Strikethrough);
    }

    private void ToggleInlineCode()
    {
        var sel = EditorRtb.Selection;
        // Code status is judged by the run at the caret, not by the whole selection, and the
        // result is applied to the whole selection.
        var run = GetCaretRun();

        bool isCode = run != null &&
                      (run.Tag as string == "code" || run.FontFamily?.Source == "Consolas");

        if (isCode)
        {
            sel.ApplyPropertyValue(TextElement.FontFamilyProperty,
                FindResource("App.FontFamily") as FontFamily ?? new FontFamily("Segoe UI"));
            // Only this branch touches the Tag: adding code marks it by font and background alone,
            // while removal clears any "code" Tag as well.
            for (var p = sel.Start; p != null && p.CompareTo(sel.End) < 0;
                 p = p.GetNextContextPosition(LogicalDirection.Forward))
                if (p.Parent is Run r && r.Tag as string == "code")
                    r.ClearValue(FrameworkContentElement.TagProperty);
            sel.ApplyPropertyValue(TextElement.BackgroundProperty, null);
            sel.ApplyPropertyValue(TextElement.ForegroundProperty,
                FindResource("TextBrush") as Brush ?? Brushes.White);
        }
        else
        {
            sel.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily("Consolas"));
            sel.ApplyPropertyValue(TextElement.BackgroundProperty, Res("SurfaceBrush"));
            sel.ApplyPropertyValue(TextElement.ForegroundProperty, Res("TextBrush"));
        }
    }

    private void InsertImage(string url, string alt)
    {
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(url, UriKind.Absolute);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();

            var img = new System.Windows.Controls.Image
            {
                Source    = bmp,
                Tag       = alt,
                MaxWidth  = 600,
                MaxHeight = 400,
                Stretch   = Stretch.Uniform
            };
            // The InlineUIContainer constructor that takes a TextPointer places the image into the
            // document at the caret; the variable itself is not used again.
            var inlineContainer = new InlineUIContainer(img, EditorRtb.CaretPosition);
        }
        catch
        {
            // Fallback: insert raw markdown as a preserved Run.
            var para = EditorRtb.CaretPosition.Paragraph ?? new Paragraph();
            // When the caret is not inside a paragraph, a new one is created and appended to the
            // end of the document.
            if (!EditorRtb.Document.Blocks.Contains(para))
                EditorRtb.Document.Blocks.Add(para);

            var raw = new Run($"![{alt}]({url})")
            {
                Tag        = "rawmd",
                Foreground = new SolidColorBrush(Color.FromRgb(0x96, 0x96, 0xC8)),
                FontStyle  = FontStyles.Italic
            };
            para.Inlines.Add(raw);
        }
    }

    private void InsertHorizontalRule()
    {
        var caret = EditorRtb.CaretPosition;
        // Falls back to the block right after the caret when the caret is not inside a paragraph,
        // for example between blocks.
        var block = caret.Paragraph as Block ??
                    caret.GetAdjacentElement(LogicalDirection.Forward) as Block;

        var hrPara = new Paragraph { Tag = "hr" };
        hrPara.BorderBrush     = Res("BorderBrush");
        hrPara.BorderThickness = new Thickness(0, 1, 0, 0);
        hrPara.Margin          = new Thickness(0, 10, 0, 10);

        var doc = EditorRtb.Document;
        // Inserts after the located block only if it is a top-level block of the document; a
        // paragraph nested in a list or other container sends the rule to the end of the document.
        if (block != null && doc.Blocks.Contains(block))
            doc.Blocks.InsertAfter(block, hrPara);
        else
            doc.Blocks.Add(hrPara);

        // An empty paragraph is added after the rule so the caret has a body-text place to
        // continue typing.
        var afterPara = new Paragraph();
        doc.Blocks.InsertAfter(hrPara, afterPara);

        EditorRtb.CaretPosition = afterPara.ContentStart;
    }

    // -----------------------------------------------------------------------
    // Helpers

    private Paragraph? GetContainingParagraph()
    {
        try
        {
            var caret = EditorRtb.CaretPosition;
            // Falls back to the selection's start when the caret position has no paragraph; any
            // exception gives null, which every caller treats as "do nothing".
            return caret.Paragraph ??
                   ((TextRange)EditorRtb.Selection).Start.Paragraph;
        }
        catch { return null; }
    }

    private ListItem? GetContainingListItem()
    {
        try
        {
            var para = GetContainingParagraph();
            // Only a paragraph sitting directly inside a ListItem counts; a paragraph inside some
            // other element within the item returns null.
            return para?.Parent as ListItem;
        }
        catch { return null; }
    }

    private Run? GetCaretRun()
    {
        try
        {
            var pos = EditorRtb.CaretPosition;
            // Looks at the element after the caret first, then before, and finally at the caret's
            // own parent run.
            var adjacent = pos.GetAdjacentElement(LogicalDirection.Forward) ??
                           pos.GetAdjacentElement(LogicalDirection.Backward);
            return adjacent as Run ?? pos.Parent as Run;
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing brush resources fall back to gray instead of throwing as FindResource would.
    /// </summary>
    private Brush Res(string key)
        => (Brush?)TryFindResource(key) ?? Brushes.Gray;

    /// <summary>
    /// Returns null when the current Application is not App or the service is not registered, which
    /// triggers the English fallbacks above.
    /// </summary>
    private ILocalizationService? GetLocalizationService()
        => (System.Windows.Application.Current as App)
               ?.ServiceProvider?.GetService(typeof(ILocalizationService)) as ILocalizationService;
}
