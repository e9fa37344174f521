/*
 * A date-picking dialog: choosing a date stores the selection's end date as dd/MM/yyyy text in
 * ClarionCalls.fecha and then closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace QRCoder
{
    public class Calendar : Form
    {
        private MonthCalendar monthCalendar1;
        private IContainer components = null;

        public Calendar()
        {
            InitializeComponent();
        }

        private void monthCalendar1_DateChanged(object sender, DateRangeEventArgs e)
        {
            // Get the end date of the selected range
            DateTime endDate = monthCalendar1.SelectionEnd;

            // Create a formatted string for the date
            ClarionCalls.fecha = $"{endDate:dd/MM/yyyy}";
            // Closing ends ShowDialog in ClarionCalls.calendar, which then reads fecha, so the
            // field has to be set before this line.
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.monthCalendar1 = new MonthCalendar();
            this.SuspendLayout();
            // 
            // monthCalendar1
            // 
            this.monthCalendar1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.monthCalendar1.Location = new Point(18, 18);
            this.monthCalendar1.Name = "monthCalendar1";
            this.monthCalendar1.TabIndex = 0;
            this.monthCalendar1.DateChanged += new DateRangeEventHandler(this.monthCalendar1_DateChanged);
            // 
            // Calendar
            // 
            this.AutoScaleDimensions = new SizeF(11F, 24F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(406, 320);
            this.Controls.Add(this.monthCalendar1);
            this.Name = "Calendar";
            this.Text = "claendar";
            this.ResumeLayout(false);
        }
    }
}
