// Stand-in for the LiveCharts.Wpf library, which no package registry here serves. Only the members
// that MainWindow calls: a series collection, observable point values, a line series and a
// cartesian chart that draws each line series as a polyline of its points, with a dot at each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LiveCharts.Defaults;
using LiveCharts.Wpf;

namespace LiveCharts
{
    /// <summary>
    /// Серии графика
    /// </summary>
    public class SeriesCollection : ObservableCollection<LineSeries>
    {
    }

    /// <summary>
    /// Значения серии; график перерисовывается при их изменении
    /// </summary>
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    /// <summary>
    /// Положение легенды
    /// </summary>
    public enum LegendLocation
    {
        None
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>
    /// Точка графика
    /// </summary>
    public class ObservablePoint
    {
        public ObservablePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Линия графика
    /// </summary>
    public class LineSeries
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        public double PointGeometrySize { get; set; }
    }

    /// <summary>
    /// Ось графика
    /// </summary>
    public class Axis
    {
        public string Title { get; set; }
    }

    /// <summary>
    /// Декартов график
    /// </summary>
    public class CartesianChart : FrameworkElement
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register("Series", typeof(SeriesCollection),
            typeof(CartesianChart), new FrameworkPropertyMetadata(null, (d, e) => ((CartesianChart)d).Watch()));

        /// <summary>
        /// Collections whose changes redraw the chart: the series collection and each series' values.
        /// </summary>
        readonly List<INotifyCollectionChanged> watched = new List<INotifyCollectionChanged>();
        readonly Pen axisPen = new Pen(Brushes.Gray, 1);
        readonly Pen linePen = new Pen(Brushes.SteelBlue, 2);

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }
        public LegendLocation LegendLocation { get; set; }
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();

        void Watch()
        {
            foreach (INotifyCollectionChanged collection in watched) collection.CollectionChanged -= Changed;
            watched.Clear();
            if (Series != null)
            {
                watched.Add(Series);
                watched.AddRange(Series.Select(s => s.Values).OfType<INotifyCollectionChanged>());
            }
            foreach (INotifyCollectionChanged collection in watched) collection.CollectionChanged += Changed;
            InvalidateVisual();
        }

        void Changed(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A series added or removed changes which values are watched.
            if (sender == Series) Watch();
            else InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Plot area with room for the axis titles on the left and at the bottom.
            Rect plot = new Rect(30, 10, Math.Max(0, ActualWidth - 40), Math.Max(0, ActualHeight - 40));
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            dc.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
            if (AxisX.Count > 0) DrawTitle(dc, AxisX[0].Title, new Point(plot.Left + plot.Width / 2, plot.Bottom + 5));
            if (AxisY.Count > 0)
            {
                Point centre = new Point(5, plot.Top + plot.Height / 2);
                dc.PushTransform(new RotateTransform(-90, centre.X, centre.Y));
                DrawTitle(dc, AxisY[0].Title, centre);
                dc.Pop();
            }

            List<LineSeries> lines = Series == null ? new List<LineSeries>() : Series.Where(s => s.Values != null).ToList();
            List<ObservablePoint> all = lines.SelectMany(s => s.Values.OfType<ObservablePoint>()).ToList();
            if (all.Count == 0) return;
            // Scale to the points shown; a flat range is widened so that it stays drawable.
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
            double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            if (maxX == minX) maxX = minX + 1;
            if (maxY == minY) maxY = minY + 1;
            foreach (LineSeries line in lines)
            {
                Point[] points = line.Values.OfType<ObservablePoint>()
                    .Select(p => new Point(plot.Left + (p.X - minX) / (maxX - minX) * plot.Width, plot.Bottom - (p.Y - minY) / (maxY - minY) * plot.Height))
                    .ToArray();
                for (int i = 1; i < points.Length; i++) dc.DrawLine(linePen, points[i - 1], points[i]);
                foreach (Point point in points) dc.DrawEllipse(Brushes.SteelBlue, null, point, line.PointGeometrySize / 2, line.PointGeometrySize / 2);
            }
        }

        void DrawTitle(DrawingContext dc, string title, Point topCentre)
        {
            FormattedText text = new FormattedText(title ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 12, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(topCentre.X - text.Width / 2, topCentre.Y));
        }
    }
}
