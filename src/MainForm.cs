/*
 * Builds a window that reads a part's Drange, Arange and extended-linearization coefficients over
 * a serial port, then converts a raw reading with them. Connect opens the port named in the box,
 * calls GetPRange and then CheckExtLin, closes the port, and lists the results. Convert uses the
 * coefficients held in the shared Ops instance, which Connect fills, so it reflects the last
 * successful read.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace AUAVEval
{
    class MainForm : Form
    {
        /// <summary>
        /// One instance lives as long as the window, so the LinBlock values read by Connect stay
        /// available to later Convert clicks.
        /// </summary>
        private AUAV_Ops Ops = new AUAV_Ops();
        private TextBox PortBox = new TextBox();
        private TextBox PartBox = new TextBox();
        private TextBox PinBox = new TextBox();
        private TextBox TinBox = new TextBox();
        private ComboBox DABox = new ComboBox();
        private Label PoutLabel = new Label();
        private Label StatusLabel = new Label();

        public MainForm(string PortName)
        {
            Text = "AUAV Eval";
            ClientSize = new System.Drawing.Size(620, 330);
            PortBox.Text = PortName;
            PartBox.Multiline = true;
            PartBox.ReadOnly = true;
            PartBox.ScrollBars = ScrollBars.Vertical;
            DABox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Item order matters: SelectedIndex is passed as the block index, so D selects
            // LinBlock[0] and A selects LinBlock[1], matching the labels in Connect_Click.
            DABox.Items.AddRange(new object[] { "D", "A" });
            DABox.SelectedIndex = 0;
            Button ConnectButton = new Button();
            ConnectButton.Text = "Connect";
            ConnectButton.Click += Connect_Click;
            Button ConvertButton = new Button();
            ConvertButton.Text = "Convert";
            ConvertButton.Click += Convert_Click;

            Add(new Label(), "Port", 10, 12, 40);
            Add(PortBox, null, 50, 10, 200);
            Add(ConnectButton, null, 260, 9, 80);
            // Add returns the control, so the part box's height can be set after placement; every
            // other control keeps its default height.
            Add(PartBox, null, 10, 40, 600).Height = 200;
            Add(new Label(), "Pin", 10, 252, 30);
            Add(PinBox, null, 40, 250, 90);
            Add(new Label(), "Tin", 140, 252, 30);
            Add(TinBox, null, 170, 250, 90);
            Add(DABox, null, 270, 250, 50);
            Add(ConvertButton, null, 330, 249, 80);
            Add(PoutLabel, null, 420, 252, 190);
            Add(StatusLabel, null, 10, 290, 600);
        }

        /// <summary>
        /// Places c at x, y with the given width, keeps its current height, sets its text only when
        /// text is non-null, and adds it to the form.
        /// </summary>
        private Control Add(Control c, string text, int x, int y, int width)
        {
            if (text != null)
                c.Text = text;
            c.SetBounds(x, y, width, c.Height);
            Controls.Add(c);
            return c;
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            ushort Drange = 0, Arange = 0;
            Int32 TempUL = 0;
            SerialPort spt;
            try
            {
                spt = new SerialPort(PortBox.Text);
                // A one-second read timeout bounds each blocking read on this port, which runs on
                // the UI thread.
                spt.ReadTimeout = 1000;
                spt.Open();
            }
            catch (Exception ex)
            {
                StatusLabel.Text = "Cannot open port '" + PortBox.Text + "': " + ex.Message;
                return;
            }
            try
            {
                // A failed RID query stops before the DEXT/AEXT coefficients are requested. Either
                // failure leaves PartBox unchanged.
                if (!Ops.GetPRange(spt, ref Drange, ref Arange))
                {
                    StatusLabel.Text = "No answer to RID";
                    return;
                }
                if (!Ops.CheckExtLin(spt, ref TempUL))
                {
                    StatusLabel.Text = "No answer to DEXT/AEXT";
                    return;
                }
            }
            finally
            {
                // Runs on every path, including the early returns above, so the port is released
                // before the next Connect tries to open it.
                spt.Close();
            }

            // X2 shows each range as at least two hex digits, so 0x1A gives 1A and 5 gives 05.
            string text = "Drange " + Drange.ToString("X2") + "   Arange " + Arange.ToString("X2") + "\r\nTempUL " + TempUL;
            for (Int32 i = 0; i < 2; i++)
            {
                // "DA"[i] prints index 0 as D and index 1 as A.
                LinBlock_t lb = Ops.LinBlock[i];
                text += String.Format("\r\n\r\n{0}: A {1}   B {2}\r\n   C {3}   D {4}\r\n   TC50H {5}   TC50L {6}   Es {7}",
                    "DA"[i], lb.A, lb.B, lb.C, lb.D, lb.TC50H, lb.TC50L, lb.Es);
            }
            PartBox.Text = text;
            StatusLabel.Text = "Read from " + PortBox.Text;
        }

        private void Convert_Click(object sender, EventArgs e)
        {
            Int32 Pin, Tin, Pout = 0;
            // Because of short-circuiting, Tin is not parsed when Pin fails. Both must be plain
            // integers such as -5 or 1200, not 12.5.
            if (!Int32.TryParse(PinBox.Text, out Pin) || !Int32.TryParse(TinBox.Text, out Tin))
            {
                StatusLabel.Text = "Pin and Tin must be whole numbers";
                return;
            }
            Ops.ConvertExtLin(DABox.SelectedIndex, Pin, Tin, ref Pout);
            PoutLabel.Text = "Pout " + Pout;
            // Clears any earlier error or connection message.
            StatusLabel.Text = "";
        }
    }
}
