using System.Collections.Generic;

namespace PelleZa.Services.Help
{
    /// <summary>
    /// Reads the how-to manuals out of Resources/Help: the <c>.md</c> bodies and
    /// <c>index.json</c> the launcher installs.
    /// </summary>
    public interface IHelpContentService
    {
        /// <summary>The topic list, in index order.</summary>
        IReadOnlyList<HelpTopic> GetTopics();

        /// <summary>The manual body of the given topic.</summary>
        string GetTopicBody(HelpTopic topic);
    }
}
