namespace PelleZa.Services.Steam
{
    /// <summary>
    /// Everything a mod removal can end as.
    /// </summary>
    public enum ModRemovalOutcome
    {
        /// <summary>The subscription is gone, or will be after the next shutdown.</summary>
        Unsubscribed,

        /// <summary>Nothing to remove — the id is already gone.</summary>
        NothingToDo,

        /// <summary>
        /// Gone from the subscribed list but its files remain on disk.
        /// </summary>
        Orphaned,

        /// <summary>
        /// Not subscribed here — owned by another account.
        /// </summary>
        OwnedByAnotherAccount,

        /// <summary>
        /// The owner of the item cannot be established.
        /// </summary>
        OwnerUnknown,

        /// <summary>
        /// The removal failed or timed out.
        /// </summary>
        Failed
    }
}
