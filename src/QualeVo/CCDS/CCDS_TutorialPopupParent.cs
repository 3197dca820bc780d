using QualeVo.CCDS;
using UnityEngine;

namespace QualeVo.CCDS
{

    [AddComponentMenu("ValvoLor Games/CCDS/Tutorial/CCDS Tutorial Popup Parent")]
    public class CCDS_TutorialPopupParent : MonoBehaviour
    {
        // This is a marker component that indicates this Canvas is suitable for placing tutorial popups.
        // Place this on MainMenu and Gameplay Canvas prefabs in your UI System folder.
        // The tutorial system will automatically detect the correct Canvas by looking for this component.
    }
}
