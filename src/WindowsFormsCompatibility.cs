using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace System.Windows.Forms
{
    /// <summary>
    /// The DPI mode that ApplicationConfiguration asks for; net48 has no such enum.
    /// </summary>
    enum HighDpiMode { SystemAware }
}

/// <summary>
/// The Windows Forms members of newer .NET that the window calls and net48 lacks.
/// </summary>
static class WindowsFormsCompatibility
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>
        /// net48 takes DPI awareness from the app manifest, so this changes nothing.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox textBox)
    {
        /// <summary>
        /// Kept per TextBox; net48 does not draw it.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(textBox, out var text) ? text : "";
            set { Placeholders.Remove(textBox); Placeholders.Add(textBox, value); }
        }
    }
}
