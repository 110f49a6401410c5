using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;

namespace HudWorld
{
    // The "Basic" floating timer's own font: Noto Sans Bold, which ships as an
    // embedded resource, is written to the temp folder and registered with
    // Windows (AddFontResource). Where that does not work, the font is made
    // straight from the extracted file.
    internal static class BasicLook
    {
        /// <summary>
        /// Must match the embedded resource's manifest name. A mismatch yields a null stream and
        /// the "resource missing" warning.
        /// </summary>
        private const string Resource = "HudUiRepoWorld.Resources.NotoSansBold.ttf";
        private const string TempName = "HudUiRepoWorld_NotoSansBold.ttf";

        /// <summary>
        /// Set before any work, so loading is tried once per process. After a failure Font and
        /// TmpFont stay null for good.
        /// </summary>
        private static bool _tried;
        private static Font _font;
        private static TMP_FontAsset _tmpFont;
        private static Canvas _canvas;

        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int AddFontResource(string path);

        // The OS font, set only when registering it worked.
        public static Font Font { get { Load(); return _font; } }
        /// <summary>
        /// Set by either the OS-font path or the direct-file path, unlike Font.
        /// </summary>
        public static TMP_FontAsset TmpFont { get { Load(); return _tmpFont; } }

        // A plain screen-space overlay canvas: it has no GraphicRaycaster
        // component, so it can never eat a click.
        public static Canvas Canvas
        {
            get
            {
                if (_canvas != null) return _canvas;
                var go = new GameObject("HudUiRepoWorld.BasicOverlayCanvas", typeof(Canvas));
                // Kept across scene loads, so one canvas serves the menu, lobby, shop and levels.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _canvas = go.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Draws above overlay canvases with a lower sorting order.
                _canvas.sortingOrder = 500;
                return _canvas;
            }
        }

        public static void Destroy()
        {
            if (_canvas != null)
                UnityEngine.Object.Destroy(_canvas.gameObject);
            _canvas = null;
        }

        private static void Load()
        {
            if (_tried) return;
            _tried = true;
            try
            {
                byte[] bytes = ReadResource();
                if (bytes == null || bytes.Length == 0)
                {
                    HudWorldPlugin.Log.LogWarning(HudWorldPlugin.Name + ": embedded Noto Sans Bold resource missing.");
                    return;
                }

                // Uses a fixed file name, so the same temp file is reused across runs.
                string path = Path.Combine(Path.GetTempPath(), TempName);

                // Prefer real Windows GDI font (AddFontResource + OS font enumeration).
                bool systemRegistered = OpenThroughSystem(bytes, path, out Font systemFont);

                // On Linux/Proton, GDI fonts are invisible to Unity; create straight from the TTF.
                Font font = systemRegistered ? systemFont : new Font(path);

                // A null font leaves both _font and _tmpFont null.
                if (font == null) return;

                // A font made straight from the file only feeds the TMP asset and is never exposed
                // as Font.
                if (systemRegistered)
                    _font = font;

                // Fall back to the default font asset's material when the new asset has none.
                TMP_FontAsset tmpFont = TMP_FontAsset.CreateFontAsset(font);
                if (tmpFont != null)
                {
                    tmpFont.name = "NotoSansBold_BasicAsset";
                    Material material = tmpFont.material != null ? tmpFont.material
                            : TMP_Settings.defaultFontAsset != null ? TMP_Settings.defaultFontAsset.material : null;
                    if (material != null)
                        tmpFont.material = GameHud.Plain(material);
                    _tmpFont = tmpFont;
                }

                if (_tmpFont == null)
                    HudWorldPlugin.Log.LogWarning(
                        HudWorldPlugin.Name + ": Basic font asset could not be created from embedded Noto Sans Bold (dynamic=" + systemRegistered + ").");
            }
            catch (Exception e)
            {
                HudWorldPlugin.Log.LogWarning(HudWorldPlugin.Name + " failed to resolve Basic font: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static byte[] ReadResource()
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resource);
            if (stream == null)
                return null;

            var bytes = new byte[stream.Length];
            int total = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            while (total < bytes.Length)
            {
                int read = stream.Read(bytes, total, bytes.Length - total);
                if (read <= 0)
                    break;
                total += read;
            }

            return bytes;
        }

        private static bool OpenThroughSystem(byte[] bytes, string path, out Font font)
        {
            font = null;
            try
            {
                bool needWrite = true;
                // A file of the same length is taken as already extracted and is not rewritten.
                if (File.Exists(path))
                {
                    try { needWrite = new FileInfo(path).Length != bytes.Length; }
                    catch { }
                }

                if (needWrite)
                {
                    try { File.WriteAllBytes(path, bytes); }
                    catch (IOException) { }
                }

                // The return value is not checked. Success is judged only by the font appearing in
                // the OS font list below.
                AddFontResource(path);

                string name = null;
                try
                {
                    // The first OS font named Noto Sans Bold or Noto Sans is taken, so another Noto
                    // family, such as an emoji or serif one, does not match.
                    string[] osFonts = Font.GetOSInstalledFontNames() ?? Array.Empty<string>();
                    foreach (string installed in osFonts)
                        if (string.Equals(installed, "Noto Sans Bold", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(installed, "Noto Sans", StringComparison.OrdinalIgnoreCase))
                        {
                            name = installed;
                            break;
                        }
                }
                catch (Exception e)
                {
                    HudWorldPlugin.Log.LogWarning(HudWorldPlugin.Name + ": failed enumerating OS fonts for basic font: " + e.GetType().Name);
                }

                if (string.IsNullOrEmpty(name))
                {
                    HudWorldPlugin.Log.LogWarning(
                        HudWorldPlugin.Name + ": embedded Noto Sans Bold not found in OS font list after registration.");
                    return false;
                }

                font = Font.CreateDynamicFontFromOSFont(name, 90);
                if (font == null)
                {
                    HudWorldPlugin.Log.LogWarning(
                        HudWorldPlugin.Name + ": CreateDynamicFontFromOSFont returned null for '" + name + "'.");
                    return false;
                }

                font.name = "NotoSansBold_Dynamic";
                return true;
            }
            catch (Exception e)
            {
                HudWorldPlugin.Log.LogWarning(HudWorldPlugin.Name + ": failed to resolve dynamic basic font: " + e.GetType().Name);
                return false;
            }
        }
    }
}
