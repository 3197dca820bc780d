namespace QualeVo.CCDS
{
    /// <summary>
    /// A component that can tell what is wrong with its setup.
    /// </summary>
    public interface ICCDS_CheckEditorError
    {
        /// <summary>
        /// The setup errors found; empty when there are none.
        /// </summary>
        string[] CheckErrors();
    }
}
