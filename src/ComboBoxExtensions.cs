/*
 * Sizes a combo box's drop-down list to fit its longest display text.
 */
using System.Data;
using Gizmox.WebGUI.Forms;

namespace PedidosJustificacaoFaltas
{
    public static class ComboBoxExtensions
    {
        public static void TrySetAutoDropDownWidth(this ComboBox cmb)
        {
            var dataTable = cmb.DataSource as DataTable;

            if (dataTable == null)
            {
                var dataView = cmb.DataSource as DataView;

                if (dataView != null)
                    dataTable = dataView.ToTable();
            }

            // Data sources other than a DataTable or DataView leave the drop-down width unchanged.
            if (dataTable == null) return;

            int maxStringSize = 0;

            foreach (DataRow row in dataTable.Rows)
            {
                string str = row[cmb.DisplayMember].ToString().Trim();
                if (str.Length > maxStringSize) maxStringSize = str.Length;

                // Past 170 characters the width would already exceed the 1000 cap, so scanning
                // stops.
                if (maxStringSize >= 170) break;
            }

            // Six units per character: a 40-character longest entry gives 240, and a 300-wide box
            // still uses 300.
            int width = maxStringSize * 6;

            if (width > 1000) width = 1000;

            if (width <= cmb.Width)
                cmb.DropDownWidth = cmb.Width;
            else
                cmb.DropDownWidth = width;
        }
    }
}
