using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using LiveCharts;
using LiveCharts.Wpf;
using RestaurantManager.Data;
using RestaurantManager.Helpers;

namespace RestaurantManager.Views
{
    /// <summary>
    /// Row shown in the dashboard alerts list; only the display text is kept.
    /// </summary>
    public class AlertItem
    {
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Row of the top-selling dishes list; Sold is preformatted text, while Count stays numeric.
    /// </summary>
    public class TopDishItem
    {
        public int Count { get; set; }
        public string Icon { get; set; } = "";
        public string Name { get; set; } = "";
        public string Sold { get; set; } = "";
    }

    public class DashboardViewModel
    {
        public ChartValues<double> Values { get; set; } = new ChartValues<double>();
        public List<string> Labels { get; set; } = new List<string>();
        /// <summary>
        /// Default formatter prints the raw number with the current culture; replace it to add
        /// currency or units on the chart axis.
        /// </summary>
        public Func<double, string> Formatter { get; set; } = value => value.ToString();
    }
}
