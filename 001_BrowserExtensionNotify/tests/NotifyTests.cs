using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NotificationWindow;
using Xunit;

namespace BrowserExtensionNotify.Tests
{
    /// <summary>
    /// Runs the program's own Main, which joins Form1 and SimpleServer on 127.0.0.1:9500.
    /// </summary>
    public sealed class RunningProgram
    {
        public readonly Form1 Form;
        readonly PopupNotifier m_notifier;

        public RunningProgram()
        {
            // The thread is background so the test host can exit while Main's message loop still
            // runs, and STA is what Windows Forms needs on its UI thread.
            var ui = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The form must have a handle before Form.Invoke can marshal calls onto it, so this
            // waits up to 10 s for one with IsHandleCreated.
            Form = WaitFor(() => Application.OpenForms.OfType<Form1>().FirstOrDefault(f => f.IsHandleCreated), 10000);
            Assert.NotNull(Form);
            // The field is looked up by name, so renaming popupNotifier1 in Form1 breaks this line
            // at runtime, not at compile time.
            m_notifier = (PopupNotifier)typeof(Form1).GetField("popupNotifier1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>
        /// Header, title and content of the open pop-up, or null when none is shown.
        /// </summary>
        public string[] Shown() => (string[])Form.Invoke(new Func<string[]>(() =>
            Application.OpenForms.Cast<Form>().Any(f => f != Form && f.Visible)
                ? new[] { m_notifier.HeaderText, m_notifier.TitleText, m_notifier.ContentText }
                : null));

        /// <summary>
        /// Polls every 50 ms until value gives non-null or the time runs out, and returns the last
        /// result, which is null on timeout. value is called at least once even when milliseconds
        /// is 0.
        /// </summary>
        public static T WaitFor<T>(Func<T> value, int milliseconds) where T : class
        {
            var watch = Stopwatch.StartNew();
            T result;
            while ((result = value()) == null && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }
            return result;
        }

        /// <summary>
        /// On timeout this reads Shown() once more, so a failing assert reports what is actually
        /// displayed, or null, instead of just null.
        /// </summary>
        public void AssertShown(int milliseconds, params string[] expected) =>
            Assert.Equal(expected, WaitFor(() => Shown() is string[] s && s.SequenceEqual(expected) ? s : null, milliseconds) ?? Shown());

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark ahead of the first line, "\n" ends each
        /// line, and AutoFlush puts each WriteLine on the socket at once.
        /// </summary>
        public static StreamWriter Connect() =>
            new StreamWriter(new TcpClient("127.0.0.1", 9500).GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        /// <summary>
        /// Disposing the writer closes the connection after the last line, which lets the program
        /// move on to the next client (see ClientsAreServedInOrderOneAtATime).
        /// </summary>
        public static void Send(params string[] lines)
        {
            using (var client = Connect())
            {
                foreach (string line in lines)
                {
                    client.WriteLine(line);
                }
            }
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one RunningProgram and pass it to every test of this class.
    /// </summary>
    public class NotifyTests : IClassFixture<RunningProgram>
    {
        readonly RunningProgram m_app;

        public NotifyTests(RunningProgram app)
        {
            m_app = app;
        }

        /// <summary>
        /// Fields are split on '#'. One field goes to the content under a fixed header and title,
        /// two give title and content, and three give header, title and content. With four or more,
        /// as "Four#Or#More#Fields", the fixed header returns and only the first two fields show.
        /// </summary>
        [Theory]
        [InlineData("Just a body", "Fabrikam Desk", "Notificação", "Just a body")]
        [InlineData("Two#Fields", "Fabrikam Desk", "Two", "Fields")]
        [InlineData("Head#Three#Fields", "Head", "Three", "Fields")]
        [InlineData("Four#Or#More#Fields", "Fabrikam Desk", "Four", "Or")]
        public void EachLineShowsItsFields(string line, string header, string title, string content)
        {
            RunningProgram.Send(line);
            m_app.AssertShown(3000, header, title, content);
        }

        [Fact]
        public void EmptyAndOneCharacterLinesAreIgnored()
        {
            RunningProgram.Send("H#Before#Short", "", "x");
            m_app.AssertShown(3000, "H", "Before", "Short");
            // Waiting 500 ms and checking again shows that neither the empty line nor "x" replaced
            // the pop-up.
            Thread.Sleep(500);
            Assert.Equal(new[] { "H", "Before", "Short" }, m_app.Shown());
        }

        [Fact]
        public void ClientsAreServedInOrderOneAtATime()
        {
            using (var first = RunningProgram.Connect())
            {
                first.WriteLine("First#1");
                m_app.AssertShown(3000, "Fabrikam Desk", "First", "1");
                // The second client connects while the first is still open. Its line must not show
                // until the first connection closes, while the first's later line does show.
                using (var second = RunningProgram.Connect())
                {
                    second.WriteLine("Second#1");
                    first.WriteLine("First#2");
                    m_app.AssertShown(3000, "Fabrikam Desk", "First", "2");
                    Thread.Sleep(500);
                    Assert.Equal(new[] { "Fabrikam Desk", "First", "2" }, m_app.Shown());
                    first.Close();
                    m_app.AssertShown(3000, "Fabrikam Desk", "Second", "1");
                }
            }
        }

        [Fact]
        public void TimerBreakKeepsThePopupUntilUnBreak()
        {
            RunningProgram.Send("Held#Open", "CmdTimerBreak");
            m_app.AssertShown(3000, "Fabrikam Desk", "Held", "Open");
            // Seven seconds, with the pop-up still showing, is taken as longer than it would
            // normally stay. After CmdTimerUnBreak it is still open a second later and then closes
            // within 8 s.
            Thread.Sleep(7000);
            Assert.Equal(new[] { "Fabrikam Desk", "Held", "Open" }, m_app.Shown());
            RunningProgram.Send("CmdTimerUnBreak");
            Thread.Sleep(1000);
            Assert.NotNull(m_app.Shown());
            Assert.NotNull(RunningProgram.WaitFor(() => m_app.Shown() == null ? "closed" : null, 8000));
        }
    }
}
