/*
 * Exposes help topics and the selected topic's body to a WPF view through property-change
 * notifications. Reload fetches the topic list from the help content service and restores the
 * previous selection by id; it runs at construction and on every culture change. Setting
 * SelectedTopic is the only path that loads body text, so Reload and SelectTopic both end there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using PelleZa.Services.Help;
using PelleZa.Services.Localization;
using PelleZa.Commands;

namespace PelleZa.ViewModels
{
    /// <summary>
    /// Backs the in-app Help window; selecting a topic loads its body.
    /// </summary>
    public class HelpViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly IHelpContentService _helpContentService;
        private readonly ILogger<HelpViewModel> _logger;

        private IReadOnlyList<HelpTopic> _topics = Array.Empty<HelpTopic>();
        private HelpTopic? _selectedTopic;
        private string _selectedTopicBody = string.Empty;

        public HelpViewModel(IHelpContentService helpContentService, ILogger<HelpViewModel> logger, ILocalizationService? localizationService = null)
        {
            _helpContentService = helpContentService;
            _logger = logger;
            ShowTourCommand = new RelayCommand(() => HelpNavigator.RequestTour(), null);
            // Without a localization service, the list is loaded only once, in the constructor.
            if (localizationService != null)
                localizationService.CultureChanged += (_, _) => Reload();
            Reload();
        }

        public ICommand ShowTourCommand { get; }

        public IReadOnlyList<HelpTopic> Topics
        {
            get => _topics;
            private set { _topics = value; OnPropertyChanged(); }
        }

        public HelpTopic? SelectedTopic
        {
            get => _selectedTopic;
            set
            {
                // The comparison is by reference, so a topic with the same id from a rebuilt list
                // still counts as a change and gets its body reloaded.
                if (ReferenceEquals(_selectedTopic, value)) return;
                _selectedTopic = value;
                OnPropertyChanged();
                // A null selection, as happens with an empty topic list, clears the body instead
                // of calling the service.
                SelectedTopicBody = value == null ? string.Empty : _helpContentService.GetTopicBody(value);
            }
        }

        public string SelectedTopicBody
        {
            get => _selectedTopicBody;
            private set { _selectedTopicBody = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Rebuilds the topic list and reselects the current topic, falling back to the
        /// first topic. Called when the culture changes.
        /// </summary>
        public void Reload()
        {
            // This is captured before Topics is replaced. It is null when nothing was selected,
            // which matches no id and so falls through to the first topic.
            var selectedId = _selectedTopic?.Id;
            Topics = _helpContentService.GetTopics();
            SelectedTopic = Topics.FirstOrDefault(t => t.Id.Equals(selectedId, StringComparison.OrdinalIgnoreCase))
                            ?? Topics.FirstOrDefault();
        }

        /// <summary>
        /// Selects the topic with the given id, falling back to the first topic when the
        /// id is unknown.
        /// </summary>
        public void SelectTopic(string topicId)
        {
            // Ids match case-insensitively, so "Intro" finds a topic whose id is "intro".
            var target = Topics.FirstOrDefault(t => t.Id.Equals(topicId, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                _logger.LogWarning("Help topic '{TopicId}' not found; showing first topic", topicId);
                // This stays null when the list is empty, which clears the body.
                target = Topics.FirstOrDefault();
            }
            SelectedTopic = target;
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
