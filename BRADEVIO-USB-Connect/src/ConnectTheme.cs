/*
 * Applies a fixed color, font and sizing scheme to a WinForms control tree. Apply walks the tree
 * recursively and styles buttons, grids and text boxes by type, choosing accent colors for some
 * buttons by their exact caption. StyleNavigation restyles only the direct button children of one
 * side panel. Both methods set button colors and flat style, so whichever runs last on a
 * navigation button decides how it looks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlnoLix
{
    internal static class ConnectTheme
    {
        /// <summary>
        /// Each call colors its own root first and then its children; a child that has children is
        /// recursed into before it gets its own type-specific styling.
        /// </summary>
        internal static void Apply(Control root)
        {
            root.BackColor = Color.FromArgb(243, 248, 245);
            root.ForeColor = Color.FromArgb(24, 61, 49);
            foreach (Control control in root.Controls)
            {
                // Grids are not descended into, so their internal child controls keep the grid's
                // own look; the grid itself is still styled further down.
                if (control.HasChildren && !(control is DataGridView)) Apply(control);
                Button button = control as Button;
                if (button != null)
                {
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderColor = Color.FromArgb(210, 225, 216);
                    button.BackColor = Color.White;
                    button.ForeColor = Color.FromArgb(24, 61, 49);
                    button.Cursor = Cursors.Hand;
                    // Raises short buttons to 38 pixels and leaves taller ones alone: a height of
                    // 30 becomes 38, and 45 stays 45.
                    button.Height = Math.Max(38, button.Height);
                    button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                    // Captions are compared exactly and case-sensitively, so renaming or
                    // translating a button's text drops it back to the plain white style.
                    if (button.Text == "Sign in" || button.Text == "Remote access" || button.Text == "Share support code" || button.Text == "Activate this computer" || button.Text == "Approve this technician" || button.Text == "Connect to customer PC" || button.Text == "Request customer approval")
                    { button.BackColor = Color.FromArgb(18, 105, 80); button.ForeColor = Color.White; }
                    // Stop and end actions get a separate warning color so they stand apart from
                    // the primary actions.
                    if (button.Text == "STOP BRADEVIO ACCESS" || button.Text == "STOP ALL ACCESS" || button.Text == "End session")
                    { button.BackColor = Color.FromArgb(175, 38, 55); button.ForeColor = Color.White; }
                }
                DataGridView grid = control as DataGridView;
                if (grid != null)
                {
                    grid.EnableHeadersVisualStyles = false;
                    grid.BorderStyle = BorderStyle.None;
                    grid.BackgroundColor = Color.White;
                    grid.GridColor = Color.FromArgb(232, 237, 243);
                    grid.RowHeadersVisible = false;
                    grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    grid.MultiSelect = false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(233, 238, 245);
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(52, 66, 86);
                    grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
                    grid.ColumnHeadersHeight = 42;
                    grid.RowTemplate.Height = 36;
                    grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 239, 234);
                    grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(18, 70, 55);
                    grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
                }
                TextBox text = control as TextBox;
                if (text != null) { text.BorderStyle = BorderStyle.FixedSingle; text.BackColor = Color.White; }
            }
        }

        /// <summary>
        /// Not recursive: only buttons placed directly in the panel are touched. Each gets a fixed
        /// 218 by 43 size, a 7-pixel bottom gap, left-aligned padded text and no border.
        /// </summary>
        internal static void StyleNavigation(FlowLayoutPanel panel)
        {
            foreach (Control control in panel.Controls)
            {
                Button button = control as Button;
                if (button == null) continue;
                button.Width = 218;
                button.Height = 43;
                button.Margin = new Padding(0, 0, 0, 7);
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
                button.BackColor = Color.FromArgb(31, 44, 65);
                button.ForeColor = Color.FromArgb(228, 235, 245);
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.Padding = new Padding(12, 0, 0, 0);
                button.Cursor = Cursors.Hand;
                // Only this caption gets the primary color here; the other primary captions that
                // Apply recognises keep the panel's dark background.
                if (button.Text == "Remote access") button.BackColor = Color.FromArgb(18, 105, 80);
                if (button.Text == "STOP BRADEVIO ACCESS" || button.Text == "STOP ALL ACCESS" || button.Text == "End session") button.BackColor = Color.FromArgb(175, 38, 55);
            }
        }
    }
}
