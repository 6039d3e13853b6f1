namespace VmomiSupport
{
    /// <summary>
    /// All user preferences in the client should go through this interface.
    /// </summary>
    public interface UserPreferences
    {
        /// <summary>
        /// Gets and sets the preference's value.
        /// </summary>
        /// <param name="key">The key for which the preference needs to be retrieved/saved.</param>
        /// <returns>Value of the preference.</returns>
        object this[string key]
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a new UserPreferences subset. Note this does not create a copy of this contextual store, rather it
        /// creates a store for the subcontext. When the sub-context changes, iff both the contexts are using the same base
        /// store, changes made by this context will also be reflected in the sub-context. 
        /// When creating a sub-context with the same name, the older sub-context gets superseded by the new one.
        /// </summary>
        /// <returns></returns>
        UserPreferences PreferencesForSubContext(string subContext);

        /// <summary>
        /// Invoked on when a change occures in user preferences.
        /// </summary>
        event UserPreferencesChangeListeners ChangeListeners;
    }

    /// <summary>
    /// This function gets invoked on a change to user preferences.
    /// It gets the updated user preferences interface reference and the name of the preference that got changed as params. 
    /// </summary>
    public delegate void UserPreferencesChangeListeners(UserPreferences sender, string key);
}
