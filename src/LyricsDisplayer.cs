/*
 * Parses LRC-style lyrics with bracketed time tags into a sorted list of tick times and a map from
 * each time to its text, then paints them onto a chosen control. SetTimeline stores the playback
 * position and invalidates the control. The control's Paint handler finds the current line and
 * works out how much of that line's span has passed. It renders into an off-screen bitmap, either
 * as a row scrolling leftwards or a column scrolling upwards, and Karaoke mode also lights the
 * current line from the left. LoadLyrics must run before anything is drawn, and SetTimeline does
 * nothing until a display control is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace quateDex.Visual
{
    public class LyricsDisplayer
    {
        public enum LyricsDisplayModeEnum
        {
            Horizontal,
            Vertical,
            Karaoke,
        }

        /// <summary>
        /// 歌词及时间轴
        /// 指定时间轴，歌词文本
        /// </summary>
        private Dictionary<long, string> dictLyricsLines = new Dictionary<long, string>();

        /// <summary>
        /// 时间轴列表
        /// </summary>
        private List<long> lstLyricsTimeline = new List<long>();

        /// <summary>
        /// 当前时间线
        /// </summary>
        long CurrentTimeLine = 0;
        /// <summary>
        /// 当前时间轴序号
        /// </summary>
        int CurrentTimeLineIndex = 0;

        private Control _DisplayControl;
        public Control DisplayControl
        {
            get { return _DisplayControl; }
            // Moves the Paint subscription from the old control to the new one, so only the
            // control last assigned is painted on; assigning null just detaches.
            set
            {
                if (_DisplayControl != null)
                {
                    _DisplayControl.Paint -= value_Paint;
                }

                if (value != null)
                {
                    value.Paint += value_Paint;
                }

                _DisplayControl = value;
            }
        }

        private LyricsDisplayModeEnum _LyricsDisplayMode =  LyricsDisplayModeEnum.Vertical;
        public LyricsDisplayModeEnum LyricsDisplayMode
        {
            get { return _LyricsDisplayMode; }
            set { _LyricsDisplayMode = value; }
        }

        private Color _ActivatedLyricsColor = Color.LightGreen;
        public Color ActivatedLyricsColor
        {
            get { return _ActivatedLyricsColor; }
            set { _ActivatedLyricsColor = value; }
        }

        private Color _DeactivatedLyricsColor = Color.Green;
        public Color DeactivatedLyricsColor
        {
            get { return _DeactivatedLyricsColor; }
            set { _DeactivatedLyricsColor = value; }
        }

        /// <summary>
        /// When null, the off-screen bitmap is left as created and not filled before the lyrics are
        /// drawn.
        /// </summary>
        private Color? _BackgroundColor = null;
        public Color? BackgroundColor
        {
            get { return _BackgroundColor; }
            set { _BackgroundColor = value; }
        }

        void value_Paint(object sender, PaintEventArgs e)
        {
            // The list is empty only before the first LoadLyrics; afterwards it always holds the
            // two sentinel entries.
            if (lstLyricsTimeline.Count == 0) return;

            Graphics g = e.Graphics;

            int activeLineIndex = -1;
            // The search resumes near the last found line instead of the start, which works only
            // while time moves forward; SetTimeline resets the index to 0 otherwise. For timeline
            // [-1, 0, 5s, 10s, end] and time 7s, i=3 matches 5s <= 7s < 10s, so activeLineIndex is
            // 3 and CurrentTimeLineIndex becomes 2, the entry at 5s.
            int start = CurrentTimeLineIndex > 1 ? CurrentTimeLineIndex : 1;
            for (int i = start; i <= lstLyricsTimeline.Count - 1; i++)
            {
                if (CurrentTimeLine >= lstLyricsTimeline[i-1] && CurrentTimeLine < lstLyricsTimeline[i])
                {
                    activeLineIndex = i;
                    CurrentTimeLineIndex = activeLineIndex - 1;
                    break;
                }
            }

            // No span holds the time, so nothing is painted this time.
            if (activeLineIndex < 0) return;


            // Drawing into a bitmap sized to the control and copying it with one DrawImage keeps
            // the partly drawn frame off screen.
            Bitmap bmp = new Bitmap(DisplayControl.Width, DisplayControl.Height);
            Graphics gBmp = Graphics.FromImage(bmp);

            if (BackgroundColor != null)
            {
                gBmp.Clear((Color)BackgroundColor);
            }

            // The span runs from the current entry's time to the next entry's; for index 0, the -1
            // sentinel, it starts at 0 instead. With 5s and 10s and time 7s the fraction below is
            // 0.4.
            long tlCurrentLine = lstLyricsTimeline[CurrentTimeLineIndex + 1];
            long tlLastLine = 0;

            if (CurrentTimeLineIndex != 0)
            {
                tlLastLine = lstLyricsTimeline[CurrentTimeLineIndex];
            }

            // Share of the current line's span that has passed, from 0 to 1.
            float spanFraction = (CurrentTimeLine - tlLastLine) * 1.00f / (tlCurrentLine - tlLastLine);

            if (LyricsDisplayMode == LyricsDisplayModeEnum.Horizontal)
            {
                DrawHorizontalLyrics(gBmp, spanFraction);
            }
            else
            {
                // Vertical, and Karaoke, which is laid out the same way.
                SizeF lineSize = g.MeasureString("歌词行", DisplayControl.Font);
                // Enough lines to cover the height plus spares; for a 200 px control and 20 px
                // lines that is 12, so offsetLineIndex is 6 and entries CurrentTimeLineIndex-6 to
                // CurrentTimeLineIndex+6 are requested, the -1 in the loop turning active indices
                // into entry indices.
                int lineCountToShow = (int)(DisplayControl.Height / lineSize.Height) + 2;
                int offsetLineIndex = lineCountToShow / 2;

                // The current line starts one line height below centre and rises to the centre as
                // its span ends, where the next line takes over the same position, so scrolling is
                // continuous.
                float offsetLineHeight = lineSize.Height * (1 - spanFraction);
                List<int> lstLineIndex = new List<int>();
                for (int i=activeLineIndex - offsetLineIndex ;i<=activeLineIndex + offsetLineIndex;i++)
                {
                    lstLineIndex.Add(i - 1);
                }

                DrawVerticalLyrics(gBmp, lstLineIndex, offsetLineHeight, spanFraction);
            }

            g.DrawImage(bmp, 0, 0);
            gBmp.Dispose();
            bmp.Dispose();
        }

        /// <summary>
        /// Replaces all loaded lyrics. Each line may carry several leading [time] tags, and the
        /// text after the last tag is stored under each of their times. Lines without tags add
        /// nothing.
        /// </summary>
        public void LoadLyrics(string lrcStrs)
        {
            InitDisplayer();
            string[] lrcLines = lrcStrs.Split('\n');
            foreach (string lrcLine in lrcLines)
            {
                string lrc = lrcLine.Trim();
                List<long> lstLyricsTimeEntry = new List<long>();
                while (lrc.StartsWith("["))
                {
                    int indexEndOfTimeEntry = lrc.IndexOf("]");
                    // A tag without a closing bracket ends tag parsing, and the rest, bracket
                    // included, becomes the text.
                    if (indexEndOfTimeEntry < 0) break;
                    string strTimeEntry = lrc.Substring(1, indexEndOfTimeEntry - 1);
                    // An entry with one colon is a minutes:seconds form, with or without a fraction.
                    // Prefixing zero hours lets TimeSpan parse it as hours:minutes:seconds.
                    if (strTimeEntry.Split(':').Length == 2)
                    {
                        strTimeEntry = "00:" + strTimeEntry;
                    }
                    TimeSpan tp;
                    // Tags that don't parse as a time are still stripped but add no entry.
                    if (TimeSpan.TryParse(strTimeEntry, out tp))
                    {
                        lstLyricsTimeEntry.Add(tp.Ticks);
                    }
                    lrc = lrc.Substring(indexEndOfTimeEntry + 1).Trim();
                }
                foreach (long tl in lstLyricsTimeEntry)
                {
                    // When several lines share a time, the first one read is kept.
                    if (dictLyricsLines.ContainsKey(tl))
                    {
                        continue;
                    }
                    dictLyricsLines.Add(tl, lrc);
                    lstLyricsTimeline.Add(tl);
                }
            }
            // Sorting puts entries from multi-tag or out-of-order lines into time order; the -1
            // and end sentinels land first and last.
            lstLyricsTimeline.Sort();
        }

        public void SetTimeline(TimeSpan timeline)
        {
            if (DisplayControl == null) return;

            // Moving back or staying put resets the index, so Paint's forward search scans from
            // the start.
            if (timeline.Ticks <= CurrentTimeLine)
            {
                CurrentTimeLineIndex = 0;
            }

            CurrentTimeLine = timeline.Ticks;

            DisplayControl.Invalidate();
        }

        /// <summary>
        /// 清空当前的歌词（包括时间轴）。
        /// </summary>
        private void InitDisplayer()
        {

            CurrentTimeLine = 0;
            CurrentTimeLineIndex = 0;

            dictLyricsLines.Clear();
            lstLyricsTimeline.Clear();

            // The -1 entry makes index 0 a blank line before the first lyric, and the end entry
            // closes the last lyric's span, so every real line has a following entry.
            dictLyricsLines.Add(-1, "");
            lstLyricsTimeline.Add(-1);

            TimeSpan lastTimespan = new TimeSpan(23, 59, 59);
            dictLyricsLines.Add(lastTimespan.Ticks, "");
            lstLyricsTimeline.Add(lastTimespan.Ticks);
        }

        private void DrawVerticalLyrics(Graphics g, List<int> lstLineIndex, float offset, float spanFraction)
        {
            foreach (int lineIndex in lstLineIndex)
            {
                // The offset is truncated to whole pixels here.
                DrawVerticalLyrics(g, lineIndex, (int)offset, spanFraction);
            }
        }

        private void DrawVerticalLyrics(Graphics g, int lineIndex, float offset, float spanFraction)
        {
            // Requested indices outside the timeline are skipped, so fewer lines are drawn near
            // the start and end.
            if (lineIndex >= 0 && lineIndex <= lstLyricsTimeline.Count - 1)
            {
                string strLine = dictLyricsLines[lstLyricsTimeline[lineIndex]];
                SizeF lineSize = g.MeasureString(strLine, DisplayControl.Font);
                float leftPad = (DisplayControl.Width - lineSize.Width) / 2;
                // Lines stack one line height apart around the vertically centred current line,
                // each centred horizontally by its own width.
                float topPad = (DisplayControl.Height - lineSize.Height) / 2 + (lineIndex - CurrentTimeLineIndex) * lineSize.Height;
                topPad += offset;

                Brush brush;

                if (lineIndex == CurrentTimeLineIndex)
                {
                    brush = new SolidBrush(ActivatedLyricsColor);
                    if (LyricsDisplayMode == LyricsDisplayModeEnum.Karaoke)
                    {
                        // The passed share of the line, from the left, is lit; the rest is drawn dim.
                        RectangleF litPart = new RectangleF(leftPad, topPad, lineSize.Width * spanFraction, lineSize.Height);
                        // Example: a 100 px wide line at fraction 0.4 has its left 40 px drawn in
                        // the active colour and the rest dim.
                        g.SetClip(litPart, CombineMode.Exclude);
                        Brush dimBrush = new SolidBrush(DeactivatedLyricsColor);
                        g.DrawString(strLine, DisplayControl.Font, dimBrush, leftPad, topPad);
                        dimBrush.Dispose();
                        g.SetClip(litPart);
                    }
                }
                else
                {
                    brush = new SolidBrush(DeactivatedLyricsColor);
                }

                g.DrawString(strLine, DisplayControl.Font, brush, leftPad, topPad);
                brush.Dispose();
                // Clears any Karaoke clip so it doesn't cut the next line drawn.
                g.ResetClip();
            }
        }

        private void DrawHorizontalLyrics(Graphics g, float spanFraction)
        {
            // Neighbouring lines stand two characters apart so that they don't touch.
            float gap = g.MeasureString("歌词", DisplayControl.Font).Width;
            float currentWidth = LyricsLineWidth(g, CurrentTimeLineIndex);
            // The current line starts where it stood while the line before it was current, and its
            // centre reaches the control's centre as the next entry nears.
            float left = (DisplayControl.Width - currentWidth) / 2 + ((LyricsLineWidth(g, CurrentTimeLineIndex - 1) + currentWidth) / 2 + gap) * (1 - spanFraction);
            // Example for the formula above: a 300 px control, current width 100, previous 60, gap
            // 20 and fraction 0.5 give 100 + (80 + 20) * 0.5 = 150; at fraction 1 the line is
            // centred at 100.
            int lineIndex = CurrentTimeLineIndex;

            // Step back to the first line that may reach into the control.
            while (lineIndex > 0 && left > 0)
            {
                lineIndex--;
                left -= LyricsLineWidth(g, lineIndex) + gap;
            }

            // Lines are drawn left to right, each followed by the gap, until one would start past
            // the right edge or the timeline ends; sentinels draw as empty text but still add a
            // gap.
            for (; lineIndex < lstLyricsTimeline.Count && left < DisplayControl.Width; lineIndex++)
            {
                string strLine = dictLyricsLines[lstLyricsTimeline[lineIndex]];
                SizeF lineSize = g.MeasureString(strLine, DisplayControl.Font);
                Brush brush = new SolidBrush(lineIndex == CurrentTimeLineIndex ? ActivatedLyricsColor : DeactivatedLyricsColor);
                g.DrawString(strLine, DisplayControl.Font, brush, left, (DisplayControl.Height - lineSize.Height) / 2);
                brush.Dispose();
                left += lineSize.Width + gap;
            }
        }

        private float LyricsLineWidth(Graphics g, int lineIndex)
        {
            // A negative index, before the first sentinel, counts as zero width.
            return lineIndex < 0 ? 0 : g.MeasureString(dictLyricsLines[lstLyricsTimeline[lineIndex]], DisplayControl.Font).Width;
        }
    }
}
