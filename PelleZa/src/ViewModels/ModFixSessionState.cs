namespace PelleZa.ViewModels
{
    /// <summary>
    /// Internal state for the mod fix session
    /// </summary>
    public enum ModFixSessionState
    {
        /// <summary>
        /// Waiting for user confirmation to start the fix
        /// </summary>
        Prompt,

        /// <summary>
        /// Fix in progress
        /// </summary>
        Working,

        /// <summary>
        /// Fix completed - launch allowed
        /// </summary>
        Ready,

        /// <summary>
        /// Launching the game
        /// </summary>
        Launching,

        /// <summary>
        /// Fatal error - cannot proceed with launch
        /// </summary>
        Error
    }
}
