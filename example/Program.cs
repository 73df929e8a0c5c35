/*
 * Builds a window whose panel fills it, hands the panel to a LyricsDisplayer loaded from the LRC
 * file named by the first argument, and optionally sets the display mode from the second. A 50 ms
 * timer then keeps pushing the stopwatch's elapsed time into the displayer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using quateDex.Visual;

// Plays an LRC file's lyrics against a clock started when the window is shown.
// Usage: Example.exe FILE.lrc [Horizontal|Vertical|Karaoke]
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "LyricsDisplayer example", ClientSize = new Size(480, 320) };
        Panel panel = new Panel { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 14) };
        form.Controls.Add(panel);

        LyricsDisplayer displayer = new LyricsDisplayer();
        displayer.DisplayControl = panel;
        // With no arguments, args[0] throws IndexOutOfRangeException before any window is created.
        displayer.LoadLyrics(File.ReadAllText(args[0]));
        if (args.Length > 1)
        {
            // Enum.Parse here is case-sensitive and throws ArgumentException for a name outside
            // the enum, so "karaoke" fails where "Karaoke" works.
            displayer.LyricsDisplayMode = (LyricsDisplayer.LyricsDisplayModeEnum)Enum.Parse(typeof(LyricsDisplayer.LyricsDisplayModeEnum), args[1]);
        }

        Stopwatch clock = new Stopwatch();
        Timer timer = new Timer { Interval = 50 };
        // Timer resolves to the Windows Forms timer, so ticks run on the UI thread where the panel
        // may be touched.
        timer.Tick += (sender, e) => displayer.SetTimeline(clock.Elapsed);
        form.Shown += (sender, e) => { clock.Start(); timer.Start(); };
        Application.Run(form);
    }
}
