/*
 * Holds fixed name and description text, hidden from designer property lists and editor
 * completion.
 */
using System.ComponentModel;

[EditorBrowsable(EditorBrowsableState.Never)]
[Browsable(false)]
static class ExcelExtensionInfo
{
    public const string ComponentName = "C1.Win.TrueDBGrid.Excel";
    public const string ExtensionDescription = ComponentName + " extension.";
}
