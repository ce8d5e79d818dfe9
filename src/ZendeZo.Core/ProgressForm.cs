/*
 * Runs an async job while a modal dialog shows its log lines and lets the user stop waiting. The
 * job starts in the Shown handler, once the dialog's message loop is running, and gets Add as its
 * logging callback. It may call Add from any thread, because lines only go into a concurrent
 * queue. A UI timer drains the queue into the text box every 150 ms. When the task finishes, the
 * timer stores its result or base exception and closes the dialog, which ends ShowDialog and lets
 * Run return.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;

namespace ZendeZo.Core;

/// <summary>Shows a log window while <paramref name="work"/> runs on a background task, keeps the UI
/// responsive (so the browser can complete the sign-in), and lets the user stop waiting.</summary>
public class ProgressForm : Form
{
    /// <summary>
    /// Filled from the worker's threads and emptied only on the UI thread by the timer tick.
    /// </summary>
    private readonly ConcurrentQueue<string> lines = new();
    private readonly TextBox log;
    private readonly Label status;

    public Exception? Error { get; private set; }
    public bool Stopped { get; private set; }

    public ProgressForm(string title)
    {
        this.Text = "ZendeZo";
        ClientSize = new Size(520, 300);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        Font = new Font("Segoe UI", 9F);
        Padding = new Padding(12);
        status = new Label { Dock = DockStyle.Top, Height = 28, Text = title, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill, BackColor = Color.White,
        };
        var stop = new Button { Text = "Stop waiting", Dock = DockStyle.Bottom, Height = 30 };
        stop.Click += (_, _) => { Stopped = true; Close(); };
        // The fill-docked log is added first so the later top and bottom controls claim their
        // edges before it takes the remaining space.
        Controls.Add(log); Controls.Add(status); Controls.Add(stop);
    }

    public void Add(string line) => lines.Enqueue(line);

    /// <summary>Runs the work; returns its result, or null if it failed or the user stopped.</summary>
    public T? Run<T>(Func<Action<string>, Task<T>> work) where T : class
    {
        T? result = null;
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        Task<T>? task = null;
        Shown += (_, _) =>
        {
            task = work(Add);
            timer.Tick += (_, __) =>
            {
                while (lines.TryDequeue(out var l)) log.AppendText(l + Environment.NewLine);
                if (task!.IsCompleted)
                {
                    timer.Stop();
                    if (task.Exception is { } ex) Error = ex.GetBaseException();
                    else result = task.Result;
                    Close();
                }
            };
            timer.Start();
        };
        ShowDialog();
        timer.Dispose();
        // A stop click forces null even if the task already produced a result; closing the window
        // from its title bar leaves Stopped false, and result stays null unless the task had
        // finished.
        return Stopped ? null : result;
    }
}
