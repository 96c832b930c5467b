using UnityEngine;

namespace PeakSkin
{
    /// <summary>
    /// While the model panel is open, checks after the game's own Update whether something locked
    /// or hid the cursor again, frees it again and says so once.
    /// </summary>
    internal sealed class FreeMouseProbe : MonoBehaviour
    {
        bool _logged;

        void LateUpdate()
        {
            if (SkinPanel.Instance == null || !SkinPanel.Instance.Visible) return;
            if (Cursor.lockState == CursorLockMode.None && Cursor.visible) return;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log("[free] the cursor was locked again (" + Cursor.lockState
                    + ", visible=" + Cursor.visible + ") while the panel is open; freeing it after every Update");
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
