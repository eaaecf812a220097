/*
 * Shows how much of each ingredient a saved event needs and whether the stock covers it. The
 * constructor starts an unawaited load that reads the event, then its dish rows with each dish's
 * recipe and ingredients, and for each ingredient adds up recipe quantity times ordered quantity.
 * The totals fill a grid of IngredientCalculation rows, each marked as enough or not enough by
 * comparing stock with need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RestaurantManager.Data;
using RestaurantManager.Helpers;
using RestaurantManager.Models;

namespace RestaurantManager.Views
{
    public partial class EventIngredientsWindow : Window
    {
        private readonly int _eventId;

        /// <summary>
        /// Works from the Id alone and reads everything fresh from the database.
        /// </summary>
        public EventIngredientsWindow(int eventId)
        {
            InitializeComponent();
            _eventId = eventId;
            LoadIngredients();
        }

        /// <summary>
        /// Errors are caught and shown, since nothing awaits this async void method. If the event
        /// no longer exists, the window closes with a false dialog result.
        /// </summary>
        private async void LoadIngredients()
        {
            try
            {
                using var context = new AppDbContext();
                var evnt = await context.Events.FindAsync(_eventId);
                if (evnt == null)
                {
                    MessageBoxHelper.ShowCustom("Событие не найдено", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = false;
                    Close();
                    return;
                }

                lblEventTitle.Text = evnt.Title;
                // A null guest count prints as empty before the word for guests.
                lblEventInfo.Text = $"{evnt.EventDate:dd.MM.yyyy} • {evnt.EventTime:hh\\:mm} • {evnt.EventType} • {evnt.GuestCount} гостей";

                // The ThenInclude chain goes from event row to dish to recipe rows to ingredient,
                // so the loop below needs no further queries.
                var items = await context.EventItems
                    .Include(ei => ei.Dish)
                        .ThenInclude(d => d!.RecipeItems)
                        .ThenInclude(ri => ri.Ingredient)
                    .Where(ei => ei.EventId == _eventId)
                    .ToListAsync();

                // Keyed by ingredient Id, so an ingredient used by several dishes is added into
                // one entry.
                var ingredientCalculations = new Dictionary<int, IngredientCalculation>();

                foreach (var item in items)
                {
                    if (item.Dish?.RecipeItems != null)
                    {
                        foreach (var recipeItem in item.Dish.RecipeItems)
                        {
                            if (recipeItem.Ingredient != null)
                            {
                                var ingredientId = recipeItem.Ingredient.Id;
                                // For example, a recipe needing 0.2 per portion with 15 portions
                                // ordered gives 3. A second dish needing 1 per portion over 4
                                // portions adds 4, for 7 in all.
                                var totalNeeded = recipeItem.Quantity * item.Quantity;

                                if (ingredientCalculations.ContainsKey(ingredientId))
                                {
                                    ingredientCalculations[ingredientId].RequiredQuantity += totalNeeded;
                                }
                                else
                                {
                                    // Name, unit and stock come from the first recipe row that
                                    // brings this ingredient in.
                                    ingredientCalculations[ingredientId] = new IngredientCalculation
                                    {
                                        IngredientId = ingredientId,
                                        IngredientName = recipeItem.Ingredient.Name ?? string.Empty,
                                        Unit = recipeItem.Ingredient.Unit ?? string.Empty,
                                        RequiredQuantity = totalNeeded,
                                        StockQuantity = recipeItem.Ingredient.Stock
                                    };
                                }
                            }
                        }
                    }
                }

                var result = ingredientCalculations.Values.ToList();
                foreach (var calc in result)
                {
                    // Set only after all totals are complete. Stock equal to the need counts as
                    // enough.
                    calc.Status = calc.StockQuantity >= calc.RequiredQuantity ? "✅ Достаточно" : "⚠️ Недостаточно";
                }

                dgIngredients.ItemsSource = result;
                // Counts distinct ingredients, not dishes or rows.
                lblTotalCount.Text = result.Count.ToString();
            }
            catch (Exception ex)
            {
                MessageBoxHelper.ShowCustom($"Ошибка: {ex.Message}", "MsgError", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxHelper.ShowCustom("Функция печати в разработке", "MsgInfo", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes with true; this window saves nothing.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// One grid row per distinct ingredient. Status is text derived from comparing the two
    /// quantities.
    /// </summary>
    public class IngredientCalculation
    {
        public int IngredientId { get; set; }
        public string IngredientName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public decimal RequiredQuantity { get; set; }
        public decimal StockQuantity { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
