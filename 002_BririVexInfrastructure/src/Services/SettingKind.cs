/*
 * Lists the kinds of setting field, each of which selects an input control.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>The kind of a setting field: it picks the input control (a property edit, not a page layout).</summary>
public enum SettingKind
{
    Bool,
    Number,
    Select,
    Text,
    TextArea,
    Secret, // masked text with an eye: never shown, and left untouched unless its value changes
}
