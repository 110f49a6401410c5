using TMPro;
using UnityEngine;

namespace HudWorld
{
    // Reads the game's own HUD canvas: its root, how many screen pixels one canvas unit covers,
    // and whether the HUD is showing.

    internal static class ScreenLayer
    {
        // Screen-height pixels per canvas unit. If the canvas cannot be read yet, the last known
        // value is reused, starting from 2.
        private static float _lastScale = 2f;

        public static RectTransform HudRoot()
        {
            TMP_Text sample = HudSample();
            // The sample label's canvas comes first; otherwise the canvas above HUDCanvas is used.
            Canvas c = sample != null ? sample.canvas : (HUDCanvas.instance != null ? HUDCanvas.instance.GetComponentInParent<Canvas>() : null);
            // The root canvas is used, so nested canvases still give the top-level scale.
            Canvas root = c != null ? c.rootCanvas : null;
            return root == null ? null : root.transform as RectTransform;
        }

        public static float Scale()
        {
            RectTransform root = HudRoot();
            // The height check avoids dividing by zero. A 1080 px screen over a 540-unit canvas
            // gives 2.
            if (root != null && root.rect.height > 1f && Screen.height > 0)
            {
                _lastScale = Screen.height / root.rect.height;
            }

            return _lastScale;
        }

        // Whether the game's own HUD canvas is visible right now, judged by a label the game
        // maintains. When no such label or canvas exists, the caller's fallback is returned.
        public static bool HudShowing(bool unknown)
        {
            TMP_Text sample = HudSample();
            if (sample == null || sample.canvas == null)
            {
                return unknown;
            }

            // The canvas, its root and the label itself must all be active.
            return sample.canvas.isActiveAndEnabled && sample.canvas.rootCanvas.isActiveAndEnabled
                   && sample.gameObject.activeInHierarchy;
        }

        // A label the game itself maintains, used as the sample: the goal text, then the haul
        // counter, then the stored haul text. Null before any HUD exists.
        private static TMP_Text HudSample()
        {
            TMP_Text sample = GoalUI.instance != null ? GoalUI.instance.GetComponent<TextMeshProUGUI>() : null;
            if (sample == null && HaulUI.instance != null)
            {
                sample = HaulUI.instance.GetComponent<TextMeshProUGUI>();
            }

            // Unity's null check treats a destroyed label as missing, so the search falls through
            // to the stored text.
            return sample != null ? sample : GameHud.HaulText;
        }
    }
}
