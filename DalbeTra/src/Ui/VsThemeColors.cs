/*
 * Gives the Windows Forms pop-up the host's theme colours for its background, borders, inputs and
 * selected rows. Each property looks the colour up again on every read, so it returns the theme
 * active at that moment, while a control that copied a colour earlier keeps the old value.
 */
using System.Drawing;
using Microsoft.VisualStudio.PlatformUI;

namespace DalbeTra.Ui
{
    public static class VsThemeColors
    {
        public static Color ToolWindowBackground => VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
        public static Color ToolWindowBorder => VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBorderColorKey);
        public static Color ToolWindowText => VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowTextColorKey);
        public static Color InputBackground => VSColorTheme.GetThemedColor(CommonControlsColors.TextBoxBackgroundColorKey);
        public static Color InputBorder => VSColorTheme.GetThemedColor(CommonControlsColors.TextBoxBorderColorKey);
        public static Color SelectionBackground => VSColorTheme.GetThemedColor(TreeViewColors.SelectedItemActiveColorKey);
        public static Color SelectionText => VSColorTheme.GetThemedColor(TreeViewColors.SelectedItemActiveTextColorKey);
    }
}
