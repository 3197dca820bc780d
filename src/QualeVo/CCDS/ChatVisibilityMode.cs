namespace QualeVo.CCDS
{
    /// <summary>
    /// When the chat panel is shown.
    /// </summary>
    public enum ChatVisibilityMode
    {
        // Always shown.
        AlwaysVisible,
        // Shown when a message arrives, hidden again after a while.
        ShowOnNewMessages,
        // Never shown unless opened.
        Hidden
    }
}
