// Stand-in for the NotificationWindow pop-up control, which no registry serves: a borderless,
// top-most window that slides in at the bottom-right of the primary screen and closes Delay ms
// later. Only the members BrowserExtensionNotify uses are here.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace NotificationWindow
{
    public class PopupNotifier : Component
    {
        public int AnimationDuration { get; set; }
        public int AnimationInterval { get; set; } = 10;
        public int Delay { get; set; } = 3000;
        public int GradientPower { get; set; }
        public bool ShowOptionsButton { get; set; }
        public bool ShowGripText { get; set; }
        public bool Scroll { get; set; }
        public bool ShowCloseButton { get; set; }
        public ContextMenuStrip OptionsMenu { get; set; }
        public Color ButtonBorderColor { get; set; }

        public Color BodyColor { get; set; } = SystemColors.Control;
        public Color BorderColor { get; set; } = SystemColors.WindowFrame;
        public string HeaderText { get; set; }
        public Font HeaderFont { get; set; } = SystemFonts.DefaultFont;
        public Color HeaderColor { get; set; } = SystemColors.ActiveCaption;
        public int HeaderHeight { get; set; }
        public Padding HeaderPadding { get; set; }
        public string TitleText { get; set; }
        public Font TitleFont { get; set; } = SystemFonts.DefaultFont;
        public Color TitleColor { get; set; } = SystemColors.ControlText;
        public Padding TitlePadding { get; set; }
        public string ContentText { get; set; }
        public Font ContentFont { get; set; } = SystemFonts.DefaultFont;
        public Padding ContentPadding { get; set; }
        public Image Image { get; set; }
        public Size ImageSize { get; set; }
        public Padding ImagePadding { get; set; }
        public Size Size { get; set; } = new Size(250, 80);

        /// <summary>
        /// While false, an open pop-up does not close; once true again it closes Delay ms later.
        /// </summary>
        public bool forceTimerEnabled = true;

        private readonly PopupWindow m_window;
        private readonly Timer m_animationTimer = new Timer();
        private readonly Timer m_closeTimer = new Timer { Interval = 50 };
        private DateTime m_animationStart;
        private DateTime m_closeAt;
        private Point m_target;

        public PopupNotifier()
        {
            m_window = new PopupWindow(this);
            m_animationTimer.Tick += (s, e) => Animate();
            m_closeTimer.Tick += (s, e) => CloseWhenDue();
        }

        /// <summary>
        /// Shows title, content and image; the four numbers are the window's margins from the working
        /// area's left, top, right and bottom edges. A call while one shows restarts its Delay.
        /// </summary>
        public void popup(string title, string content, int left, int top, int right, int bottom, Image image)
        {
            TitleText = title;
            ContentText = content;
            Image = image;
            m_window.Size = Size;
            m_window.Invalidate();
            if (m_window.Visible)
            {
                m_closeAt = DateTime.Now.AddMilliseconds(Delay);
                return;
            }

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            m_target = new Point(Math.Max(area.Left + left, area.Right - right - Size.Width),
                                 Math.Max(area.Top + top, area.Bottom - bottom - Size.Height));
            m_window.Location = new Point(m_target.X, area.Bottom);
            m_window.Show();
            m_animationStart = DateTime.Now;
            m_animationTimer.Interval = Math.Max(1, AnimationInterval);
            m_animationTimer.Start();
            Animate();
        }

        private void Animate()
        {
            double elapsed = (DateTime.Now - m_animationStart).TotalMilliseconds;
            double done = AnimationDuration > 0 ? Math.Min(1, elapsed / AnimationDuration) : 1;
            int startY = Screen.PrimaryScreen.WorkingArea.Bottom;
            m_window.Location = new Point(m_target.X, startY - (int)((startY - m_target.Y) * done));
            if (done >= 1)
            {
                m_animationTimer.Stop();
                m_closeAt = DateTime.Now.AddMilliseconds(Delay);
                m_closeTimer.Start();
            }
        }

        private void CloseWhenDue()
        {
            if (!forceTimerEnabled)
            {
                m_closeAt = DateTime.Now.AddMilliseconds(Delay);
            }
            else if (DateTime.Now >= m_closeAt)
            {
                m_closeTimer.Stop();
                m_window.Hide();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_animationTimer.Dispose();
                m_closeTimer.Dispose();
                m_window.Dispose();
            }
            base.Dispose(disposing);
        }

        private class PopupWindow : Form
        {
            private readonly PopupNotifier m_notifier;

            public PopupWindow(PopupNotifier notifier)
            {
                m_notifier = notifier;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                DoubleBuffered = true;
            }

            protected override bool ShowWithoutActivation => true;

            protected override CreateParams CreateParams
            {
                get
                {
                    var ps = base.CreateParams;
                    // WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW: takes no focus and stays off the taskbar.
                    ps.ExStyle |= 0x08000000 | 0x80;
                    return ps;
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                PopupNotifier n = m_notifier;
                Graphics g = e.Graphics;
                g.Clear(n.BodyColor);
                using (var header = new SolidBrush(n.HeaderColor))
                {
                    g.FillRectangle(header, 0, 0, Width, n.HeaderHeight);
                }
                TextRenderer.DrawText(g, n.HeaderText, n.HeaderFont,
                    new Rectangle(n.HeaderPadding.Left, 0, Width - n.HeaderPadding.Horizontal, n.HeaderHeight),
                    Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                int textLeft = 0;
                if (n.Image != null)
                {
                    g.DrawImage(n.Image, new Rectangle(new Point(n.ImagePadding.Left, n.HeaderHeight + n.ImagePadding.Top), n.ImageSize));
                    textLeft = n.ImagePadding.Horizontal + n.ImageSize.Width;
                }
                int textWidth = Width - textLeft;
                TextRenderer.DrawText(g, n.TitleText, n.TitleFont,
                    new Rectangle(textLeft + n.TitlePadding.Left, n.HeaderHeight + n.TitlePadding.Top, textWidth - n.TitlePadding.Horizontal, n.TitleFont.Height),
                    n.TitleColor, TextFormatFlags.EndEllipsis);
                int contentTop = n.HeaderHeight + n.ContentPadding.Top;
                TextRenderer.DrawText(g, n.ContentText, n.ContentFont,
                    new Rectangle(textLeft + n.ContentPadding.Left, contentTop, textWidth - n.ContentPadding.Horizontal, Height - contentTop - n.ContentPadding.Bottom),
                    n.TitleColor, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                using (var border = new Pen(n.BorderColor))
                {
                    g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
            }
        }
    }
}
