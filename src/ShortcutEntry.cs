/*
 * A value type holding a label, a target, and checked and visible flags.
 */
namespace App
{
    public struct ShortcutEntry
    {
        public string Label;
        public string Target;
        public bool IsChecked;
        public bool IsVisible;
    }
}
