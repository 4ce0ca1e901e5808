/*
 * Builds a fixed-size WinForms dialog with a slot-count spinner plus one name box and one offset
 * spinner per entry of common.fwNames, which gives eight rows with the arrays as declared. A
 * caller fills the controls with InitProperties before showing the form. OK copies the slot count
 * and every row back into the shared static fields of common and closes with DialogResult.OK.
 * Cancel closes without writing anything, so common keeps its previous values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.IXLATEC
{
    /// <summary>
    /// Setup dialog: the slot count, and a name and a focus offset for each slot.
    /// </summary>
    internal class SetupDialogForm : Form
    {
        #region Controls

        private NumericUpDown slotsNum = new NumericUpDown();
        private TextBox[] names = new TextBox[common.fwNames.Length];
        /// <summary>
        /// The loops index offsets with names.Length, so common.fwOffsets must be at least as long
        /// as common.fwNames.
        /// </summary>
        private NumericUpDown[] offsets = new NumericUpDown[common.fwOffsets.Length];

        #endregion

        public SetupDialogForm()
        {
            Text = "IXLATEC FilterWheel Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Rows start at 40 and are spaced 28 pixels apart, and the buttons sit 50 plus 28 per
            // row down; with 8 rows the buttons are at 274 and the height is 314.
            ClientSize = new Size(340, 90 + names.Length * 28);

            Controls.Add(new Label { Text = "Slots", Left = 10, Top = 12, Width = 100 });
            slotsNum.Name = "slotsNum";
            slotsNum.SetBounds(120, 10, 60, 20);
            slotsNum.Minimum = 1;
            slotsNum.Maximum = names.Length;
            Controls.Add(slotsNum);

            for (int i = 0; i < names.Length; ++i)
            {
                int top = 40 + i * 28;
                Controls.Add(new Label { Text = "Slot " + (i + 1) + " name, offset", Left = 10, Top = top + 2, Width = 110 });
                names[i] = new TextBox { Name = "name" + i, Left = 120, Top = top, Width = 120 };
                // The offset spinners span the whole int range, so the int cast in cmdOK_Click
                // cannot overflow.
                offsets[i] = new NumericUpDown { Name = "offset" + i, Left = 250, Top = top, Width = 80, Minimum = int.MinValue, Maximum = int.MaxValue };
                Controls.Add(names[i]);
                Controls.Add(offsets[i]);
            }

            Button cmdOK = new Button { Text = "OK", Left = 170, Top = 50 + names.Length * 28, Width = 75 };
            Button cmdCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 255, Top = cmdOK.Top, Width = 75 };
            cmdOK.Click += new EventHandler(cmdOK_Click);
            Controls.Add(cmdOK);
            Controls.Add(cmdCancel);
            AcceptButton = cmdOK;
            CancelButton = cmdCancel;
        }

        /// <summary>
        /// Fills the controls from the driver's settings.
        /// </summary>
        public void InitProperties()
        {
            Log.LogMessage("SetupDialogForm", "InitProperties, slots " + common.fwSlotsNum.ToString());
            // common.fwSlotsNum must already lie between 1 and names.Length, because
            // NumericUpDown's Value setter throws outside its Minimum and Maximum.
            slotsNum.Value = common.fwSlotsNum;
            for (int i = 0; i < names.Length; ++i)
            {
                names[i].Text = common.fwNames[i];
                offsets[i].Value = common.fwOffsets[i];
            }
        }

        /// <summary>
        /// Copies the controls back into the driver's settings and closes with OK.
        /// </summary>
        private void cmdOK_Click(object sender, EventArgs e)
        {
            // Every row is saved, including rows beyond the chosen slot count.
            common.fwSlotsNum = (int)slotsNum.Value;
            for (int i = 0; i < names.Length; ++i)
            {
                common.fwNames[i] = names[i].Text;
                common.fwOffsets[i] = (int)offsets[i].Value;
            }
            Log.LogMessage("SetupDialogForm", "OK, slots " + common.fwSlotsNum.ToString());
            DialogResult = DialogResult.OK;
        }
    }
}
