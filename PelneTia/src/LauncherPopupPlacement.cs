using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelneTia
{
    /// <summary>
    /// Keeps a combo box's drop-down under the combo box, also when the dialog is shown from the
    /// topmost overlay.
    /// </summary>
    public static class LauncherPopupPlacement
    {
        public static void AttachComboBoxDropDownFix(ComboBox comboBox)
        {
            if (comboBox == null) return;

            comboBox.DropDownOpened += (sender, e) =>
            {
                if (comboBox.Template?.FindName("PART_Popup", comboBox) is Popup popup)
                {
                    popup.PlacementTarget = comboBox;
                    popup.Placement = PlacementMode.Bottom;
                }
            };
        }
    }
}
