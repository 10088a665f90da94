/*
 * Shows help topics in a landing list and a reader pane, and renders the view model's markdown
 * topic body into a rich text box. A topic click goes through HelpNavigator, and the control
 * switches to the reader whenever HelpNavigator raises TopicRequested while the control is loaded.
 * It watches whichever view model is its DataContext and re-renders when SelectedTopicBody
 * changes. Closing a topic returns to the landing list.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelleZa.Converters;
using PelleZa.Services.Help;
using PelleZa.ViewModels;

namespace PelleZa.Controls
{
    public partial class HelpControl : UserControl
    {
        public HelpControl()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The static event is attached only while the control is loaded and is removed in
            // OnUnloaded, so HelpNavigator neither holds nor switches an unloaded control.
            HelpNavigator.TopicRequested += OnTopicRequested;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            HelpNavigator.TopicRequested -= OnTopicRequested;
        }

        private void OnTopicRequested(string topicId)
        {
            ShowReader();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old view model first stops it from triggering renders into this
            // control.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;

            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnViewModelPropertyChanged;

            RenderTopic();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means all properties may have changed, so it also triggers a
            // render.
            if (e.PropertyName is nameof(HelpViewModel.SelectedTopicBody) or null)
                RenderTopic();
        }

        private void OpenTopic(object sender, RoutedEventArgs e)
        {
            // Panes are not switched here; the topic's Id goes to HelpNavigator.RequestTopic.
            if (sender is FrameworkElement fe && fe.DataContext is HelpTopic topic)
                HelpNavigator.RequestTopic(topic.Id);
        }

        private void CloseTopic(object sender, RoutedEventArgs e)
        {
            ShowLanding();
        }

        private void ShowReader()
        {
            if (LandingRoot != null)
                LandingRoot.Visibility = Visibility.Collapsed;

            if (ReaderRoot != null)
                ReaderRoot.Visibility = Visibility.Visible;
        }

        private void ShowLanding()
        {
            if (ReaderRoot != null)
                ReaderRoot.Visibility = Visibility.Collapsed;

            if (LandingRoot != null)
                LandingRoot.Visibility = Visibility.Visible;
        }

        private void RenderTopic()
        {
            // Named elements stay null until InitializeComponent connects them.
            if (TopicRichTextBox == null)
                return;

            var body = (DataContext as HelpViewModel)?.SelectedTopicBody;

            // A null, empty or whitespace-only body yields an empty document, and the converter is
            // not called.
            if (string.IsNullOrWhiteSpace(body))
            {
                TopicRichTextBox.Document = new System.Windows.Documents.FlowDocument();
            }
            else
            {
                var converter = new MarkdownToFlowDocumentConverter();

                // If the converter returns anything other than a FlowDocument, an empty document
                // is shown.
                TopicRichTextBox.Document =
                    converter.Convert(body,
                            typeof(System.Windows.Documents.FlowDocument),
                            false, CultureInfo.InvariantCulture) as System.Windows.Documents.FlowDocument
                    ?? new System.Windows.Documents.FlowDocument();
            }

            // Each newly rendered topic starts scrolled to its top.
            TopicScrollViewer?.ScrollToTop();
        }
    }
}
