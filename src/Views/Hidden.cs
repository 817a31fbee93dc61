namespace Zalnenia.Views
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A form that is never seen. Once it has been shown inside the message loop it raises
    /// Loaded, where the Windows Forms synchronization context is available.
    /// </summary>
    public class Hidden : Form
    {
        public event EventHandler Loaded;

        public Hidden()
        {
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(-32000, -32000);
            this.Size = new Size(1, 1);
            this.Opacity = 0;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            this.Hide();
            if (Loaded != null)
            {
                Loaded(this, e);
            }
        }
    }
}
