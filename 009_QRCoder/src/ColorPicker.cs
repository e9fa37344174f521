/*
 * A small Windows Forms window with one button that opens a colour dialog. An OK choice is stored
 * in ClarionCalls.color as a Win32 colour value, and then the window closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QRCoder
{
    public class ColorPicker : Form
    {
        private ColorDialog colorDialog1;
        private Button button1;
        private IContainer components = null;

        public ColorPicker()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {

            // Cancel leaves this form open and color unchanged. Only OK stores a choice and
            // closes.
            if (colorDialog1.ShowDialog() == DialogResult.OK) 
            {
                // ToWin32 packs the colour as 0x00BBGGRR and drops alpha.
                ClarionCalls.color = ColorTranslator.ToWin32(colorDialog1.Color);
                this.Close();
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The sizes are pixels at an 11x24 design font, and AutoScaleMode.Font rescales them when
        /// the running font differs.
        /// </summary>
        private void InitializeComponent()
        {
            this.colorDialog1 = new ColorDialog();
            this.button1 = new Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new Point(77, 79);
            this.button1.Name = "button1";
            this.button1.Size = new Size(238, 99);
            this.button1.TabIndex = 0;
            this.button1.Text = "Elegir color";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // ColorPicker
            // 
            this.AutoScaleDimensions = new SizeF(11F, 24F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(506, 321);
            this.Controls.Add(this.button1);
            this.Name = "ColorPicker";
            this.Text = "colorp";
            this.ResumeLayout(false);
        }
    }
}
