/*
 * Backs one row of a stock count, setting an ingredient's recorded stock against the amount
 * counted by hand. The count arrives either as typed text through ActualStockInput or as a number
 * through ActualStock. Each setter updates both backing fields and raises change events for every
 * dependent property, so the difference, its text and its colour refresh together. These three are
 * computed on each read.
 */
using System;
using System.Linq;
using System.Globalization;

namespace RestaurantManager.Views
{
    public class InventoryItemViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public int IngredientId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal SystemStock { get; set; }
        public decimal Price { get; set; }
        public bool IsSelected { get; set; }

        private decimal _actualStock;
        /// <summary>
        /// Raw text as typed; while it is null the getter renders _actualStock instead, so a number
        /// set in code still shows.
        /// </summary>
        private string _actualStockInput;

        public InventoryItemViewModel()
        {
        }

        public string ActualStockInput
        {
            // With no typed text, 0 shows as "0" and other values show with three decimals and a
            // comma, e.g. 2.5 becomes "2,500".
            get => _actualStockInput ?? (_actualStock == 0 ? "0" : _actualStock.ToString("F3").Replace('.', ','));
            set
            {
                if (_actualStockInput != value)
                {
                    _actualStockInput = value;
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        _actualStock = 0;
                    }
                    // A dot is read as the decimal comma, so "1.5" and "1,5" give the same count.
                    else if (decimal.TryParse(value.Replace('.', ','), NumberStyles.Any, new System.Globalization.CultureInfo("ru-RU"), out decimal result))
                    {
                        _actualStock = result;
                    }
                    // Text that does not parse, such as "abc", is kept for display while
                    // _actualStock keeps its previous value; the events still fire.
                    OnPropertyChanged(nameof(ActualStockInput));
                    OnPropertyChanged(nameof(ActualStock));
                    OnPropertyChanged(nameof(Difference));
                    OnPropertyChanged(nameof(DifferenceFormatted));
                    OnPropertyChanged(nameof(DiffColor));
                }
            }
        }

        public decimal ActualStock
        {
            get => _actualStock;
            set
            {
                if (_actualStock != value)
                {
                    _actualStock = value;
                    // Replaces any typed text so the input shows the new number in the comma
                    // format.
                    _actualStockInput = value.ToString("F3").Replace('.', ',');
                    OnPropertyChanged(nameof(ActualStock));
                    OnPropertyChanged(nameof(ActualStockInput));
                    OnPropertyChanged(nameof(Difference));
                    OnPropertyChanged(nameof(DifferenceFormatted));
                    OnPropertyChanged(nameof(DiffColor));
                }
            }
        }

        /// <summary>
        /// SystemStock raises no change event, so bindings on the difference refresh only through
        /// the two stock setters.
        /// </summary>
        public decimal Difference => ActualStock - SystemStock;
        public string DifferenceFormatted
        {
            get
            {
                decimal diff = Difference;
                // E.g. counted 12.5 against 10 gives "+" and 2.5 with three decimals; a shortage
                // already carries its minus sign from the format.
                return diff == 0 ? "0" : diff > 0 ? $"+{diff:F3}" : $"{diff:F3}";
            }
        }
        public System.Windows.Media.Brush DiffColor
        {
            get
            {
                decimal diff = Difference;
                return diff == 0 ? System.Windows.Media.Brushes.White : diff < 0 ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.LightGreen;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
