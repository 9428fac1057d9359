/*
 * Shows toast-style popups from a hidden form, with the text arriving from another thread. The
 * constructor builds and styles one PopupNotifier. BreakTimer, UnBreakTimer and PopUpNotify are
 * meant to be called from a background thread, and each passes its Safe counterpart to Invoke so
 * that the notifier is only touched on the UI thread. PopUpNotify splits its text on '#' to pick
 * the header, title and body, while the two timer methods switch the notifier's forceTimerEnabled
 * flag.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using NotificationWindow;
using BrowserExtensionNotify.Properties;

namespace BrowserExtensionNotify
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Created in the constructor rather than by the designer, so it is not added to components
        /// and the designer's Dispose does not release it.
        /// </summary>
        private PopupNotifier popupNotifier1;
        public Form1()
        {
            InitializeComponent();
            popupNotifier1 = new PopupNotifier();
            // 
            // popupNotifier1
            // 
            popupNotifier1.AnimationDuration = 400;
            popupNotifier1.AnimationInterval = 1;
            popupNotifier1.Delay = 5000;
            popupNotifier1.GradientPower = 300;
            popupNotifier1.ShowOptionsButton = false;
            popupNotifier1.ShowGripText = true;
            popupNotifier1.Scroll = false;
            popupNotifier1.ShowCloseButton = false;
            popupNotifier1.BodyColor = System.Drawing.SystemColors.GradientActiveCaption;
            popupNotifier1.BorderColor = System.Drawing.Color.Aqua;
            popupNotifier1.ButtonBorderColor = System.Drawing.Color.FromArgb(192, 255, 255);
            popupNotifier1.ContentFont = new System.Drawing.Font("Segoe UI", 8F);
            popupNotifier1.ContentPadding = new System.Windows.Forms.Padding(0, 17, 0, 0);
            popupNotifier1.ContentText = "ContentText";
            popupNotifier1.HeaderColor = System.Drawing.Color.SteelBlue;
            popupNotifier1.HeaderFont = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            popupNotifier1.HeaderHeight = 20;
            popupNotifier1.HeaderPadding = new System.Windows.Forms.Padding(10);
            popupNotifier1.HeaderText = "HeaderText";
            popupNotifier1.ImagePadding = new System.Windows.Forms.Padding(10, 13, 0, 0);
            popupNotifier1.ImageSize = new System.Drawing.Size(30, 30);
            popupNotifier1.OptionsMenu = null;
            popupNotifier1.Size = new System.Drawing.Size(220, 75);
            popupNotifier1.TitleColor = System.Drawing.Color.Black;
            popupNotifier1.TitleFont = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            popupNotifier1.TitlePadding = new System.Windows.Forms.Padding(0, 2, 0, 0);
            popupNotifier1.TitleText = "TitleText";
            // Default image; SafePopUpNotify passes Resources._3 to each popup call.
            popupNotifier1.Image = Resources._2;

        }
        protected override CreateParams CreateParams {
            get {
                var ps = base.CreateParams;
                // Adding 0x80, the Win32 WS_EX_TOOLWINDOW extended style, makes this a tool
                // window, which keeps it out of the Alt+Tab list. Together with the taskbar and
                // visibility settings in Program, this leaves the form unseen.
                ps.ExStyle = ps.ExStyle | 0x80;
                return ps;
            }
        }

        public void BreakTimer()
        {
            SafeCallBreakTimer d = new SafeCallBreakTimer(SafeBreakTimer);
            // Invoke runs the delegate on the thread that owns the form's handle and blocks this
            // caller until it finishes. The empty string only fills the delegate's parameter,
            // which SafeBreakTimer ignores.
            this.Invoke(d, new object[] { "" });
        }

        public void SafeBreakTimer(string texte)
        {
            // Runs on the UI thread; SafeUnBreakTimer sets the same flag back to true.
            popupNotifier1.forceTimerEnabled = false;
        }


        public void UnBreakTimer()
        {
            SafeCallUnBreakTimer d = new SafeCallUnBreakTimer(SafeUnBreakTimer);
            this.Invoke(d, new object[] { "" });
        }

        public void SafeUnBreakTimer(string texte)
        {
            popupNotifier1.forceTimerEnabled = true;
        }
        
        public void PopUpNotify(string text)
        {
            SafeCallDelegate d = new SafeCallDelegate(SafePopUpNotify);
            // Because Invoke blocks, the server thread reads no further lines until this call
            // returns on the UI thread.
            this.Invoke(d, new object[] { text });
        }

        public void SafePopUpNotify(string text)
        {
            // With no '#' there is one field, used as the body under a fixed title. "A#B#C" sets
            // header A, title B and body C; with four or more fields, only the first
            // two are used and the header stays at the default.
            string[] res = text.Split('#');
            // Reset on every call so that a header taken from an earlier three-field message does
            // not carry over to the next one.
            popupNotifier1.HeaderText = "Fabrikam Desk";
            // Split always returns at least one element, so one of these four branches runs for
            // every input and every message produces a popup.
            if (res.Length > 3)
                popupNotifier1.popup(res[0], res[1], 10, 10, 10, 10, Resources._3);
            else if (res.Length == 3)
            {
                popupNotifier1.HeaderText = res[0];
                popupNotifier1.popup(res[1], res[2], 10, 10, 10, 10, Resources._3);
            }
            else if (res.Length == 2)
                popupNotifier1.popup(res[0], res[1], 10, 10, 10, 10, Resources._3);
            else if (res.Length == 1)
                popupNotifier1.popup("Notificação", res[0], 10, 10, 10, 10, Resources._3);
        }


        /// <summary>
        /// Delegate types that match the Safe methods' single string parameter, so those methods
        /// can be passed to Invoke.
        /// </summary>
        private delegate void SafeCallDelegate(string text);
        private delegate void SafeCallBreakTimer(string text);
        private delegate void SafeCallUnBreakTimer(string text);
    }
}
