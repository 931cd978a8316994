/*
 * Code-behind for a date trait editor. When a DateTimeTraitDataViewModel becomes the DataContext,
 * the calendar is moved to the existing value's local date. If there is no value, the control
 * waits for Loaded and then may choose a display mode from the metadata's minimum date. Dates the
 * user picks are copied back into the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Interaction logic for DateTraitDataView.xaml
    /// </summary>
    public partial class DateTraitDataView : UserControl
    {
        public DateTraitDataView()
        {
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is DateTimeTraitDataViewModel vm)
            {
                if(vm.Value.HasValue)
                    DateCalendar.DisplayDate = vm.Value.Value.LocalDateTime;
                else
                {
                    // The handler starts as null so the lambda can refer to itself and
                    // unsubscribe, which makes it run on the first Loaded only.
                    RoutedEventHandler onLoaded = null;
                    onLoaded = (o, args) =>
                    {
                        Loaded -= onLoaded;
                        if (vm.Meta != null)
                        {
                            // The mode changes only when future dates are not allowed and the
                            // trait data holds no value.
                            if (vm.Meta.AllowFutureDate == false && vm.TraitData?.Value == null)
                            {
                                // A MinDate more than 3650 days before now opens in Decade mode,
                                // and one between 365 and 3650 days back opens in Month mode.
                                // Otherwise the default mode is kept.
                                if (vm.Meta.MinDate < (DateTimeOffset) DateTime.Now.Subtract(TimeSpan.FromDays(3650)))
                                    DateCalendar.DisplayMode = CalendarMode.Decade;
                                else if (vm.Meta.MinDate < (DateTimeOffset) DateTime.Now.Subtract(TimeSpan.FromDays(365)))
                                    DateCalendar.DisplayMode = CalendarMode.Month;
                            }
                        }
                    };
                    Loaded += onLoaded;
                }
            }
        }

        /// <summary>
        /// A picked date goes to the view model's picker entry point. Calendar dates are DateTime,
        /// which a binding cannot turn into the view model's DateTimeOffset.
        /// </summary>
        private void OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection passes null through to the view model.
            if (DataContext is DateTimeTraitDataViewModel vm)
                vm.DateTimeValue = DateCalendar.SelectedDate;
        }
    }
}
