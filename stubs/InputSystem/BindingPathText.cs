// Stand-in helper for the Input System: turns a control path such as "<Keyboard>/leftShift" into "Left Shift".
using System.Text;

namespace UnityEngine.InputSystem
{
    internal static class BindingPathText
    {
        public static string ToDisplay(string path, out string deviceLayoutName, out string controlPath, bool includeDevice = false)
        {
            deviceLayoutName = null;
            controlPath = null;
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            string rest = path;
            if (rest.StartsWith("<"))
            {
                int close = rest.IndexOf('>');
                if (close > 0)
                {
                    deviceLayoutName = rest.Substring(1, close - 1);
                    rest = rest.Substring(close + 1);
                }
            }

            controlPath = rest.TrimStart('/');
            string shown = ToTitle(controlPath);
            return includeDevice && deviceLayoutName != null ? shown + " [" + deviceLayoutName + "]" : shown;
        }

        private static string ToTitle(string control)
        {
            var builder = new StringBuilder(control.Length + 4);
            bool upperNext = true;
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (c == '/')
                {
                    builder.Append('/');
                    upperNext = true;
                    continue;
                }

                if (char.IsUpper(c) && i > 0 && char.IsLower(control[i - 1]))
                {
                    builder.Append(' ');
                }

                builder.Append(upperNext ? char.ToUpperInvariant(c) : c);
                upperNext = false;
            }

            return builder.ToString();
        }
    }
}
