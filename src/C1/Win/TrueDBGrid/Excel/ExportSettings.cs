namespace C1.Win.TrueDBGrid.Excel
{
using System;

#region public enums ***********************************************

/// <summary>
/// Export mode settings.
/// </summary>
[Flags]
public enum ExportSettings
{
  /// <summary>
  /// Exports visible rows and columns only.
  /// </summary>
  None = 0x0,
  /// <summary>
  /// Includes hidden columns to the export.
  /// </summary>
  IncludeHiddenColumns = 0x1,
  /// <summary>
  /// Includes both hidden rows and columns.
  /// </summary>
  ShowHiddenColumns = 0x3,
  /// <summary>
  /// Includes the grid caption to the export.
  /// </summary>
  IncludeGridCaption = 0x4,
  /// <summary>
  /// Exports translated cell values.
  /// </summary>
  UseTranslateValues = 0x8
}
#endregion

}
