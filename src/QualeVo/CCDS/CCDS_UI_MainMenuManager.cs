namespace QualeVo.CCDS
{
    /// <summary>
    /// The main menu UI.
    /// </summary>
    public class CCDS_UI_MainMenuManager : ACCDS_Manager
    {
        private static CCDS_UI_MainMenuManager instance;

        /// <summary>
        /// The main menu UI in the scene, or null.
        /// </summary>
        public static CCDS_UI_MainMenuManager Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<CCDS_UI_MainMenuManager>();

                return instance;
            }
        }
    }
}
