// Stand-in for the TeeChart ActiveX chart control (AxTeeChart.AxTChart), a licensed control that
// no registry serves and that cannot run here: a plain Windows Forms control with only the
// members the demo calls, drawing each series as a line with the titles as a legend.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TeeChart
{
    public enum ESeriesClass
    {
        scLine
    }
}

namespace AxTeeChart
{
    public class AxTChart : Control, ISupportInitialize
    {
        private static readonly Color[] palette = { Color.Red, Color.Blue, Color.Green, Color.DarkOrange, Color.Purple, Color.Teal };
        private readonly List<ChartSeries> series = new List<ChartSeries>();

        public AxTChart()
        {
            Panel = new ChartPanel();
            Walls = new ChartWalls();
            Legend = new ChartLegend();
            Aspect = new ChartAspect();
            DoubleBuffered = true;
        }

        /// <summary>
        /// Only stored here and never applied, whereas a real AxHost control restores its saved
        /// properties from OcxState.
        /// </summary>
        public AxHost.State OcxState { get; set; }
        public ChartPanel Panel { get; private set; }
        public ChartWalls Walls { get; private set; }
        public ChartLegend Legend { get; private set; }
        public ChartAspect Aspect { get; private set; }

        public void BeginInit() { }

        public void EndInit() { }

        public void RemoveAllSeries()
        {
            series.Clear();
            Invalidate();
        }

        public int AddSeries(TeeChart.ESeriesClass seriesClass)
        {
            series.Add(new ChartSeries(this));
            return series.Count - 1;
        }

        public ChartSeries Series(int index)
        {
            return series[index];
        }

        /// <summary>
        /// Painting ignores Panel.Gradient, Aspect.View3D and Legend.DividingLines and draws flat
        /// lines on the back wall colour, or on SystemColors.Control while the wall gradient is
        /// visible; TeeChart renders these settings, including a 3-D view when View3D is true.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Walls.Back.Gradient.Visible ? SystemColors.Control : toColor(Walls.Back.Color));
            List<PointF> all = series.SelectMany(s => s.Points).ToList();
            if (all.Count > 1)
            {
                float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
                RectangleF area = new RectangleF(10, 10, Width - 20, Height - 20);
                Func<PointF, PointF> place = p => new PointF(
                    area.Left + (maxX > minX ? (p.X - minX) / (maxX - minX) : 0.5f) * area.Width,
                    area.Bottom - (maxY > minY ? (p.Y - minY) / (maxY - minY) : 0.5f) * area.Height);
                for (int i = 0; i < series.Count; i++)
                    if (series[i].Points.Count > 1)
                        using (Pen pen = new Pen(palette[i % palette.Length]))
                            g.DrawLines(pen, series[i].Points.Select(place).ToArray());
            }
            using (Brush text = new SolidBrush(toColor(Legend.Color)))
                for (int i = 0; i < series.Count; i++)
                {
                    float top = 12 + 16 * i;
                    using (Brush swatch = new SolidBrush(palette[i % palette.Length]))
                        g.FillRectangle(swatch, Width - 150, top + 4, 12, 6);
                    g.DrawString(series[i].Title ?? "", Font, text, Width - 134, top);
                }
        }

        /// <summary>
        /// Colours come packed as 0x00BBGGRR.
        /// </summary>
        private static Color toColor(uint packed)
        {
            return Color.FromArgb((int)(packed & 0xFF), (int)(packed >> 8 & 0xFF), (int)(packed >> 16 & 0xFF));
        }
    }

    public class ChartSeries
    {
        private readonly Control chart;
        internal readonly List<PointF> Points = new List<PointF>();

        internal ChartSeries(Control chart)
        {
            this.chart = chart;
        }

        public string Title { get; set; }

        public void Clear()
        {
            Points.Clear();
            chart.Invalidate();
        }

        /// <summary>
        /// Adds count points, y and x given as double arrays.
        /// </summary>
        public void AddArray(int count, object yValues, object xValues)
        {
            double[] y = (double[])yValues, x = (double[])xValues;
            for (int i = 0; i < count; i++)
                Points.Add(new PointF((float)x[i], (float)y[i]));
            chart.Invalidate();
        }
    }

    public class Gradient
    {
        public bool Visible { get; set; } = true;
    }

    public class ChartPanel
    {
        public Gradient Gradient { get; } = new Gradient();
    }

    public class ChartWall
    {
        public Gradient Gradient { get; } = new Gradient();
        public uint Color { get; set; } = 0xFFFFFF;
    }

    public class ChartWalls
    {
        public ChartWall Back { get; } = new ChartWall();
    }

    public class ChartLine
    {
        public uint Color { get; set; }
    }

    public class ChartLegend
    {
        public uint Color { get; set; }
        public ChartLine DividingLines { get; } = new ChartLine();
    }

    public class ChartAspect
    {
        public bool View3D { get; set; } = true;
    }
}
