/*
 * Tests a LyricsDisplayer by rendering its control to a bitmap and locating pixels drawn exactly
 * in the lit and dim colours, so every assertion checks drawn output rather than internal state.
 * Play attaches a control, loads lyrics and sets a time; Render snapshots the control; Find gives
 * the bounding box of one colour; LitLine turns the lit box's width into which of three lines of
 * different lengths is lit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using quateDex.Visual;
using Xunit;

public class LyricsDisplayerTests
{
    // Lines of different lengths, so that the width of the lit text tells which line is lit.
    const string ThreeLines = "[00:01.00]a\n[00:02.00]bbbbb\n[00:03.00]cccccccccc";
    /// <summary>
    /// The tests expect these exact colours for the current line and the other lines; Find compares
    /// ARGB values exactly, so blended edge pixels are not counted.
    /// </summary>
    static readonly Color Lit = Color.LightGreen, Dim = Color.Green;

    static Control NewControl()
    {
        // The fixed 400x300 size and 16pt font give the pixel widths that LitLine's thresholds and
        // the Vertical test's centre range depend on.
        return new Control { Width = 400, Height = 300, Font = new Font(FontFamily.GenericSansSerif, 16) };
    }

    static LyricsDisplayer Play(Control control, string lyrics, double seconds)
    {
        LyricsDisplayer displayer = new LyricsDisplayer { DisplayControl = control };
        displayer.LoadLyrics(lyrics);
        displayer.SetTimeline(TimeSpan.FromSeconds(seconds));
        return displayer;
    }

    static Bitmap Render(Control control)
    {
        Bitmap bmp = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
        return bmp;
    }

    // Bounds of the pixels drawn exactly in the colour between two rows; empty when there are none.
    static Rectangle Find(Bitmap bmp, Color color, int top = 0, int bottom = int.MaxValue)
    {
        // right stays -1 until a match is found, which is how the return tells "no pixels" apart.
        int left = int.MaxValue, right = -1, first = int.MaxValue, last = -1;
        for (int y = top; y < Math.Min(bottom, bmp.Height); y++)
            for (int x = 0; x < bmp.Width; x++)
                if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb())
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    first = Math.Min(first, y); last = Math.Max(last, y);
                }
        // Adding 1 makes right and bottom exclusive: a single match at (5,7) gives a 1x1 rectangle
        // at (5,7).
        return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, first, right + 1, last + 1);
    }

    // Which of the lines "a", "bbbbb" and "cccccccccc" is lit; "" when none is.
    static string LitLine(Control control)
    {
        int width = Find(Render(control), Lit).Width;
        // At 16pt the one-, five- and ten-character lines fall under 30, under 90 and at or above
        // 90 pixels wide.
        return width == 0 ? "" : width < 30 ? "a" : width < 90 ? "b" : "c";
    }

    [Fact]
    public void LoadAndPlayLightsEachLineInTimelineOrder()
    {
        Control control = NewControl();
        // Nothing is lit at 0.7 s, so the unclosed [00:00.50 line gives no timed line at 0.5 s; at
        // 2.5 s the line listed first among the two stamped 2.00 is expected, and the
        // double-stamped "a" lights again at 4 s.
        LyricsDisplayer displayer = Play(control, "[00:99.00]bbbbb\n[00:03.00]cccccccccc\n[ti:bbbbb]\r\n[00:01.00][00:04.00]a\n"
            + "[00:02.00]bbbbb\n[00:02.00]cccccccccc\nplain bbbbb\n[00:00.50bbbbb", 0.7);
        Assert.Equal("", LitLine(control));
        foreach (var step in new[] { Tuple.Create(1.5, "a"), Tuple.Create(2.5, "b"), Tuple.Create(3.5, "c"), Tuple.Create(4.5, "a") })
        {
            displayer.SetTimeline(TimeSpan.FromSeconds(step.Item1));
            Assert.Equal(step.Item2, LitLine(control));
        }

        // Loading again replaces the earlier lyrics: at 1.5 s only the one new line can be lit.
        displayer.LoadLyrics("[00:01.00]cccccccccc");
        displayer.SetTimeline(TimeSpan.FromSeconds(1.5));
        Assert.Equal("c", LitLine(control));
    }

    [Fact]
    public void ATimestampBelongsToItsOwnLine()
    {
        Control control = NewControl();
        LyricsDisplayer displayer = Play(control, ThreeLines, 1.5);
        Assert.Equal("a", LitLine(control));
        // At exactly 3 s the line stamped 3.00 is already lit, so a stamp is an inclusive start.
        displayer.SetTimeline(TimeSpan.FromSeconds(3));
        Assert.Equal("c", LitLine(control));

        Control startsAtZero = NewControl();
        Play(startsAtZero, "[00:00.00]a\n[00:02.00]bbbbb", 0);
        Assert.Equal("a", LitLine(startsAtZero));
    }

    [Fact]
    public void VerticalLightsTheCentreLineBetweenDimLinesOnTheBackground()
    {
        Control control = NewControl();
        // At 2.9 s the line stamped 2.00 is current; the background is set after the time, and the
        // whole 400x300 area is then expected black.
        Play(control, ThreeLines, 2.9).BackgroundColor = Color.Black;
        Bitmap bmp = Render(control);
        Rectangle lit = Find(bmp, Lit), dim = Find(bmp, Dim);
        // The lit line's vertical centre must lie near the middle of the 300-pixel height.
        Assert.InRange(lit.Top + lit.Height / 2, 130, 170);
        Assert.True(dim.Top < lit.Top && dim.Bottom > lit.Bottom);
        Assert.Equal(new Rectangle(0, 0, 400, 300), Find(bmp, Color.Black));
    }

    [Fact]
    public void SeekingBackwardsLightsTheEarlierLineAgain()
    {
        Control control = NewControl();
        LyricsDisplayer displayer = Play(control, ThreeLines, 3.5);
        Assert.Equal("c", LitLine(control));
        displayer.SetTimeline(TimeSpan.FromSeconds(1.5));
        Assert.Equal("a", LitLine(control));
    }

    [Fact]
    public void OnlyTheCurrentControlIsPainted()
    {
        Control first = NewControl(), second = NewControl();
        LyricsDisplayer displayer = Play(first, ThreeLines, 1.5);
        displayer.DisplayControl = second;
        Assert.Equal("", LitLine(first));
        Assert.Equal("a", LitLine(second));

        LyricsDisplayer unattached = new LyricsDisplayer();
        unattached.LoadLyrics(ThreeLines);
        unattached.SetTimeline(TimeSpan.FromSeconds(2.5));
        // Attaching a control after the time was set is expected not to paint the lit line.
        unattached.DisplayControl = first;
        Assert.Equal("", LitLine(first));
    }

    [Fact]
    public void HorizontalLightsTheLineBetweenDimOnesAndSlidesLeft()
    {
        Control control = NewControl();
        LyricsDisplayer displayer = Play(control, ThreeLines, 2.2);
        displayer.LyricsDisplayMode = LyricsDisplayer.LyricsDisplayModeEnum.Horizontal;
        Bitmap bmp = Render(control);
        // Dim pixels are searched only within the lit line's rows; the next assertion then
        // requires that no dim text lies outside them.
        Rectangle lit = Find(bmp, Lit), dim = Find(bmp, Dim, lit.Top, lit.Bottom);
        Assert.Equal("b", LitLine(control));
        Assert.True(dim.Left < lit.Left && dim.Right > lit.Right);
        Assert.Equal(dim, Find(bmp, Dim));

        displayer.SetTimeline(TimeSpan.FromSeconds(2.8));
        // Moving from 2.2 to 2.8 s inside the same line must shift the lit text more than 10
        // pixels left.
        Assert.True(Find(Render(control), Lit).Left < lit.Left - 10);
    }

    [Fact]
    public void KaraokeLightsThePassedShareOfTheLineFromTheLeft()
    {
        Control control = NewControl();
        // The long line runs from 1 s to 5 s, so share 0.25 is at 2 s and 0.75 at 4 s.
        LyricsDisplayer displayer = Play(control, "[00:01.00]cccccccccc\n[00:05.00]a", 2);
        displayer.LyricsDisplayMode = LyricsDisplayer.LyricsDisplayModeEnum.Karaoke;
        foreach (double share in new[] { 0.25, 0.75 })
        {
            displayer.SetTimeline(TimeSpan.FromSeconds(1 + 4 * share));
            Bitmap bmp = Render(control);
            Rectangle lit = Find(bmp, Lit), dim = Find(bmp, Dim, lit.Top, lit.Bottom);
            // The lit width divided by the span from the lit left edge to the dim right edge must
            // be within 0.1 of the share.
            Assert.InRange(lit.Width / (double)(dim.Right - lit.Left), share - 0.1, share + 0.1);
            Assert.True(dim.Left >= lit.Right - 3);
        }
    }
}
