/*
 * Static events let any screen request a help topic or tour; without subscribers a request does
 * nothing.
 */
using System;

namespace PelleZa.Services.Help
{
    public static class HelpNavigator
    {
        public static event Action<string>? TopicRequested;
        public static event Action? TourRequested;

        public static void RequestTopic(string topicId) => TopicRequested?.Invoke(topicId);
        public static void RequestTour() => TourRequested?.Invoke();
    }
}
