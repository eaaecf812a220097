// Заглушка (stand-in) для библиотеки графиков LiveCharts.Wpf, которая не доступна в этом окружении.
// Содержит только типы и члены, которые использует программа. Сама ничего не рисует:
// график остаётся пустой областью, а данные хранятся в свойствах для привязок.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LiveCharts
{
    /// <summary>Значения одной серии графика.</summary>
    public class ChartValues<T> : ObservableCollection<T>
    {
        public ChartValues() { }

        public ChartValues(IEnumerable<T> values) : base(values) { }
    }

    public enum LegendLocation { None, Top, Bottom, Left, Right }
}

namespace LiveCharts.Wpf
{
    /// <summary>Декартов график: серии и оси, без отрисовки.</summary>
    public class CartesianChart : Control
    {
        public List<LineSeries> Series { get; } = new List<LineSeries>();
        public List<Axis> AxisX { get; } = new List<Axis>();
        public List<Axis> AxisY { get; } = new List<Axis>();
        public LegendLocation LegendLocation { get; set; }
    }

    /// <summary>Линейная серия с названием и значениями.</summary>
    public class LineSeries : DependencyObject
    {
        public static readonly DependencyProperty ValuesProperty =
            DependencyProperty.Register(nameof(Values), typeof(object), typeof(LineSeries));

        public string Title { get; set; } = "";

        public object? Values
        {
            get => GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }
    }

    /// <summary>Ось с подписями и форматом значений.</summary>
    public class Axis : DependencyObject
    {
        public static readonly DependencyProperty LabelsProperty =
            DependencyProperty.Register(nameof(Labels), typeof(IList<string>), typeof(Axis));

        public static readonly DependencyProperty LabelFormatterProperty =
            DependencyProperty.Register(nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis));

        public IList<string>? Labels
        {
            get => (IList<string>?)GetValue(LabelsProperty);
            set => SetValue(LabelsProperty, value);
        }

        public Func<double, string>? LabelFormatter
        {
            get => (Func<double, string>?)GetValue(LabelFormatterProperty);
            set => SetValue(LabelFormatterProperty, value);
        }
    }
}
