/*
 * A WPF value converter that builds a new dark-themed FlowDocument from a bound markdown string.
 * Non-empty text is handed to MarkdownEditorParser together with a flag taken from the binding
 * parameter. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelleZa.Converters;

public class MarkdownToFlowDocumentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any non-string value, including null, gets a plain empty document without the white-text
        // styling.
        if (value is not string markdown)
            return new FlowDocument();

        var document = new FlowDocument
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
            FontSize = 14,
            LineHeight = 20,
            PagePadding = new Thickness(0)
        };

        if (string.IsNullOrWhiteSpace(markdown))
            return document;

        // Only a boxed true sets the flag; a string parameter such as "True" written in XAML gives
        // false.
        bool forEditor = parameter is bool b && b;
        var parser = new MarkdownEditorParser(markdown, forEditor);
        parser.Parse(document);
        return document;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
