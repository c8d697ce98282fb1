using System;

namespace ZenlaLor.Visor.App
{
    /// <summary>
    /// Spelling of the bindable mouse buttons in app-keys.json: the middle button and the two side
    /// buttons. The left and right buttons are never bound.
    /// </summary>
    internal static class ButtonText
    {
        public const string Middle = "MouseMiddle", X1 = "MouseX1", X2 = "MouseX2";

        /// <summary>Exact spelling only, so a stored button is always in the form Normalize keeps.</summary>
        public static bool IsButton(string text)
        {
            return string.Equals(text, Middle, StringComparison.Ordinal)
                || string.Equals(text, X1, StringComparison.Ordinal)
                || string.Equals(text, X2, StringComparison.Ordinal);
        }
    }
}
