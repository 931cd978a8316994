/*
 * Date picker control that shows the selected date as a day, month and year, each with the value
 * one step before and one step after, and lets the user step any of the three forward or back.
 * SelectedDate holds the state. The step commands and the constructor all pass through
 * UpdateDates, which writes SelectedDate and recomputes every display string, and each string
 * raises PropertyChanged so its binding refreshes. One shared field backs three toggle properties,
 * so at most one date part is active at a time. Unchecking the active part commits the date and
 * runs SelectCommand. The Loaded handler selects the day part once, using DayButton and the rows
 * that InitializeComponent creates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Interaction logic for DatePickerView.xaml
    /// </summary>
    public partial class DatePickerView : INotifyPropertyChanged
    {
        private string _day;
        private string _dayOfWeek;
        /// <summary>
        /// Set by the first Loaded event. It makes the default day selection happen once, not again
        /// when the control is unloaded and loaded back into the tree.
        /// </summary>
        private bool _initialized;
        private string _monthName;
        private string _monthNumber;
        private string _nextDay;
        private ICommand _nextDayCommand;
        private string _nextDayOfWeek;
        private ICommand _nextMonthCommand;
        private string _nextMonthName;
        private string _nextMonthNumber;
        private string _nextYear;
        private ICommand _nextYearCommand;
        private string _previousDay;
        private ICommand _previousDayCommand;
        private string _previousDayOfWeek;
        private ICommand _previousMonthCommand;
        private string _previousMonthName;
        private string _previousMonthNumber;
        private string _previousYear;
        private ICommand _previousYearCommand;
        /// <summary>
        /// The one active date part behind IsDayChecked, IsMonthChecked and IsYearChecked. None is
        /// the state before the control loads and after the active part is unchecked.
        /// </summary>
        private DateElement _selectedDateElement = DateElement.None;
        private string _year;
        private bool _hidePickerRows;

        #region Style
        /// <summary>
        /// When true, collapses the rows named TopRow and BottomRow to zero pixels; when false,
        /// gives each of them 0.9 star. The setter writes the row heights directly and raises no
        /// PropertyChanged. It rewrites both heights on every set, even when the value is
        /// unchanged.
        /// </summary>
        public bool HidePickerRows
        {
            get { return _hidePickerRows; }
            set
            {
                _hidePickerRows = value;
                if (value)
                {
                    TopRow.Height = new GridLength(0, GridUnitType.Pixel);
                    BottomRow.Height = new GridLength(0, GridUnitType.Pixel);
                }
                else
                {
                    TopRow.Height = new GridLength(0.9, GridUnitType.Star);
                    BottomRow.Height = new GridLength(0.9, GridUnitType.Star);
                }
            }
        }

        public enum ColorTheme { Dark, Light, LightDark, DarkLight, }

        #endregion

        public DatePickerView()
        {
            InitializeComponent();
            // SetCurrentValue does not create a local value, so a Background set by a caller or a
            // binding still takes precedence over this brush.
            SetCurrentValue(BackgroundProperty, Brushes.WhiteSmoke);
            Loaded += OnLoad;
            // Fills the display strings before first layout. The SelectedDate default was captured
            // when the type was first used, so this call usually changes the value, and the change
            // callback then recomputes the strings once more through the same method.
            UpdateDates(DateTimeOffset.Now);
        }

        #region NumPad Button Color

        /// <summary>
        ///     Identifies the <see cref="NumPadButtonBrush1" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty NumPadButtonBrush1Property =
            DependencyProperty.Register("NumPadButtonBrush1", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("FCFCFC".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the first <see cref="Brush" /> of the Check Button.
        /// </summary>
        /// <value>
        ///     The Background of the Check Button.
        /// </value>
        public Brush NumPadButtonBrush1
        {
            // Each appearance getter casts the effective value. That value is the metadata
            // default, shared by all instances, unless a local value, style or binding supplies
            // one.
            get { return (Brush)GetValue(NumPadButtonBrush1Property); }
            set { SetValue(NumPadButtonBrush1Property, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="NumPadButtonBrush2" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty NumPadButtonBrush2Property =
            DependencyProperty.Register("NumPadButtonBrush2", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(Brushes.GhostWhite));

        /// <summary>
        ///     Gets or sets the second color of the background's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The second color of the background's <see cref="Brush" />.
        /// </value>
        public Brush NumPadButtonBrush2
        {
            get { return (Brush)GetValue(NumPadButtonBrush2Property); }
            set { SetValue(NumPadButtonBrush2Property, value); }
        }
        #endregion NumPad Button Color

        #region Control Button Color

        /// <summary>
        ///     Identifies the <see cref="ControlButtonBrush2" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ControlButtonBrush2Property =
            DependencyProperty.Register("ControlButtonBrush2", typeof(Color), typeof(DatePickerView),
                new PropertyMetadata("D4D5D8".GetColorFromHexString()));

        /// <summary>
        ///     Gets or sets the second color of the background's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The second color of the background's <see cref="Brush" />.
        /// </value>
        public Color ControlButtonBrush2
        {
            // ControlButtonBrush1 and ControlButtonBrush2 are typed as Color, not Brush like the
            // other appearance properties, so a binding to them has to supply or consume a Color
            // value.
            get { return (Color)GetValue(ControlButtonBrush2Property); }
            set { SetValue(ControlButtonBrush2Property, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="ControlButtonBrush1" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ControlButtonBrush1Property =
            DependencyProperty.Register("ControlButtonBrush1", typeof(Color), typeof(DatePickerView),
                new PropertyMetadata("C2C5CA".GetColorFromHexString()));

        /// <summary>
        ///     Gets or sets the first color of the background's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The first color of the background's <see cref="Brush" />.
        /// </value>
        public Color ControlButtonBrush1
        {
            get { return (Color)GetValue(ControlButtonBrush1Property); }
            set { SetValue(ControlButtonBrush1Property, value); }
        }
        #endregion Control Button Color

        #region Text Color

        /// <summary>
        ///     Identifies the <see cref="TextColor" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty TextColorProperty =
            DependencyProperty.Register("TextColor", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("101010".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the color of the text's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The color of the text's <see cref="Brush" />.
        /// </value>
        public Brush TextColor
        {
            get { return (Brush)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="SubTextColor" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty SubTextColorProperty =
            DependencyProperty.Register("SubTextColor", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("302F37".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the subtext color of the text's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The subtext color of the text's <see cref="Brush" />.
        /// </value>
        public Brush SubTextColor
        {
            get { return (Brush)GetValue(SubTextColorProperty); }
            set { SetValue(SubTextColorProperty, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="TextColorPressed" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty TextColorPressedProperty =
            DependencyProperty.Register("TextColorPressed", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(Brushes.White));

        /// <summary>
        ///     Gets or sets the color of the text's <see cref="Brush" /> when
        ///     pressed.
        /// </summary>
        /// <value>
        ///     The color of the text's <see cref="Brush" />.
        /// </value>
        public Brush TextColorPressed
        {
            get { return (Brush)GetValue(TextColorPressedProperty); }
            set { SetValue(TextColorPressedProperty, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="PressedBackground" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.Register("PressedBackground", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("101010".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the background's <see cref="Brush" /> when pressed.
        /// </summary>
        /// <value>
        ///     The background <see cref="Brush" />.
        /// </value>
        public Brush PressedBackground
        {
            get { return (Brush)GetValue(PressedBackgroundProperty); }
            set { SetValue(PressedBackgroundProperty, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="HighlightColor" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty HighlightColorProperty =
            DependencyProperty.Register("HighlightColor", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("5790C5".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the highlight color.
        /// </summary>
        /// <value>
        ///     The color of the highlight <see cref="Brush" />.
        /// </value>
        public Brush HighlightColor
        {
            get { return (Brush)GetValue(HighlightColorProperty); }
            set { SetValue(HighlightColorProperty, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="SubTextColor2" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty SubTextColor2Property =
            DependencyProperty.Register("SubTextColor2", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("302F37".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the subtext color of the text's <see cref="Brush" />.
        /// </summary>
        /// <value>
        ///     The subtext color of the text's <see cref="Brush" />.
        /// </value>
        public Brush SubTextColor2
        {
            get { return (Brush)GetValue(SubTextColor2Property); }
            set { SetValue(SubTextColor2Property, value); }
        }

        /// <summary>
        ///     Identifies the <see cref="DimTextBrush2" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty DimTextBrush2Property =
            DependencyProperty.Register("DimTextBrush2", typeof(Brush), typeof(DatePickerView),
                new PropertyMetadata(new SolidColorBrush("45444C".GetColorFromHexString())));

        /// <summary>
        ///     Gets or sets the text's <see cref="Brush" /> when it is Disabled.
        /// </summary>
        /// <value>
        ///     The text <see cref="Brush" />.
        /// </value>
        public Brush DimTextBrush2
        {
            get { return (Brush)GetValue(DimTextBrush2Property); }
            set { SetValue(DimTextBrush2Property, value); }
        }
        #endregion Text Color

        #region Sample Values

        /// <summary>
        /// Only UpdateDates writes the display strings. Each setter raises PropertyChanged under
        /// its own name through CallerMemberName and has no equality check, so every UpdateDates
        /// call notifies all of them.
        /// </summary>
        public string MonthNumber
        {
            get
            {
                return _monthNumber;
            }
            set
            {
                _monthNumber = value;
                RaisePropertyChanged();
            }
        }

        public string MonthName
        {
            get
            {
                return _monthName;
            }
            set
            {
                _monthName = value;
                RaisePropertyChanged();
            }
        }

        public string Day
        {
            get
            {
                return _day;
            }
            set
            {
                _day = value;
                RaisePropertyChanged();
            }
        }

        public string DayOfWeek
        {
            get
            {
                return _dayOfWeek;
            }
            set
            {
                _dayOfWeek = value;
                RaisePropertyChanged();
            }
        }

        public string Year
        {
            get
            {
                return _year;
            }
            set
            {
                _year = value;
                RaisePropertyChanged();
            }
        }

        public string PreviousDayOfWeek
        {
            get
            {
                return _previousDayOfWeek;
            }
            set
            {
                _previousDayOfWeek = value;
                RaisePropertyChanged();
            }
        }

        public string PreviousYear
        {
            get
            {
                return _previousYear;
            }
            set
            {
                _previousYear = value;
                RaisePropertyChanged();
            }
        }

        public string PreviousMonthNumber
        {
            get
            {
                return _previousMonthNumber;
            }
            set
            {
                _previousMonthNumber = value;
                RaisePropertyChanged();
            }
        }

        public string PreviousMonthName
        {
            get
            {
                return _previousMonthName;
            }
            set
            {
                _previousMonthName = value;
                RaisePropertyChanged();
            }
        }

        public string PreviousDay
        {
            get
            {
                return _previousDay;
            }
            set
            {
                _previousDay = value;
                RaisePropertyChanged();
            }
        }

        public string NextDayOfWeek
        {
            get
            {
                return _nextDayOfWeek;
            }
            set
            {
                _nextDayOfWeek = value;
                RaisePropertyChanged();
            }
        }

        public string NextYear
        {
            get
            {
                return _nextYear;
            }
            set
            {
                _nextYear = value;
                RaisePropertyChanged();
            }
        }

        public string NextMonthNumber
        {
            get
            {
                return _nextMonthNumber;
            }
            set
            {
                _nextMonthNumber = value;
                RaisePropertyChanged();
            }
        }

        public string NextMonthName
        {
            get
            {
                return _nextMonthName;
            }
            set
            {
                _nextMonthName = value;
                RaisePropertyChanged();
            }
        }

        public string NextDay
        {
            get
            {
                return _nextDay;
            }
            set
            {
                _nextDay = value;
                RaisePropertyChanged();
            }
        }

        #endregion Sample Values

        /// <summary>
        /// Setting true makes month the active part and replaces day or year, because all three
        /// getters read the same field. Setting false acts only when month is the active part: it
        /// clears the selection and commits through OnSelect. A false for an inactive part changes
        /// nothing, but still raises the three notifications and moves focus.
        /// </summary>
        public bool IsMonthChecked
        {
            get
            {
                return _selectedDateElement == DateElement.Month;
            }
            set
            {
                if (value)
                {
                    _selectedDateElement = DateElement.Month;
                }
                else if (_selectedDateElement == DateElement.Month)
                {
                    _selectedDateElement = DateElement.None;
                    // The commit happens only when the active part is unchecked. For example,
                    // toggling month off after stepping through months runs SelectCommand once.
                    OnSelect();
                }

                // Raised in both branches so that the other two toggles, whose getters may now
                // return false, refresh in the view.
                InvalidateSelected();
            }
        }

        /// <summary>
        /// OnSelect executes this command with a null parameter after the active date part is
        /// unchecked. When it is null, nothing runs.
        /// </summary>
        public ICommand SelectCommand
        {
            get { return (ICommand)GetValue(SelectCommandProperty); }
            set { SetValue(SelectCommandProperty, value); }
        }

        #region SelectedDate
        /// <summary>
        /// The default is DateTimeOffset.Now, read once when the static field is initialised and
        /// shared by every instance until UpdateDates writes a date. BindsTwoWayByDefault makes a
        /// plain binding write changes back to its source. The callback keeps the display strings
        /// in step when the value comes from outside.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register("SelectedDate", typeof(DateTimeOffset), typeof(DatePickerView),
                new FrameworkPropertyMetadata(DateTimeOffset.Now,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender,
                OnSelectedDatePropertyChanged));

        #endregion

        #region SelectCommand
        /// <summary>
        /// Registered with no default command. The null check in OnSelect lets the picker work
        /// without one.
        /// </summary>
        public static readonly DependencyProperty SelectCommandProperty =
            DependencyProperty.Register("SelectCommand", typeof(ICommand), typeof(DatePickerView),
                new PropertyMetadata(null));

        #endregion

        /// <summary>
        /// Writes SelectedDate back with the value it already holds, then runs SelectCommand.
        /// </summary>
        private void OnSelect()
        {
            var date = (DateTimeOffset)GetValue(SelectedDateProperty);
            SetCurrentValue(SelectedDateProperty, date);
            // The command receives null rather than the date.
            if (SelectCommand != null) SelectCommand.Execute(null);
        }

        /// <summary>
        /// Follows the same rules as IsMonthChecked, for the day part. This is the part selected on
        /// first load.
        /// </summary>
        public bool IsDayChecked
        {
            get
            {
                return _selectedDateElement == DateElement.Day;
            }
            set
            {
                if (value)
                {
                    _selectedDateElement = DateElement.Day;
                }
                else if (_selectedDateElement == DateElement.Day)
                {
                    _selectedDateElement = DateElement.None;
                    OnSelect();
                }
                InvalidateSelected();
            }
        }

        /// <summary>
        /// Follows the same rules as IsMonthChecked, for the year part.
        /// </summary>
        public bool IsYearChecked
        {
            get
            {
                return _selectedDateElement == DateElement.Year;
            }
            set
            {
                if (value)
                {
                    _selectedDateElement = DateElement.Year;
                }
                else if (_selectedDateElement == DateElement.Year)
                {
                    _selectedDateElement = DateElement.None;
                    OnSelect();
                }
                InvalidateSelected();
            }
        }

        /// <summary>
        /// Each step command is created on first read and then cached, so bindings get the same
        /// instance. RelayCommand is built without a can-execute predicate, so it reports itself as
        /// always executable.
        /// </summary>
        public ICommand PreviousMonthCommand
        {
            get
            {
                return _previousMonthCommand ??
                       (_previousMonthCommand = new RelayCommand(MovePreviousMonth));
            }
        }

        public ICommand NextMonthCommand
        {
            get
            {
                return _nextMonthCommand ?? (_nextMonthCommand = new RelayCommand(MoveNextMonth));
            }
        }

        public ICommand PreviousDayCommand
        {
            get
            {
                return _previousDayCommand ?? (_previousDayCommand = new RelayCommand(MovePreviousDay));
            }
        }

        public ICommand NextDayCommand
        {
            get
            {
                return _nextDayCommand ?? (_nextDayCommand = new RelayCommand(MoveNextDay));
            }
        }

        public ICommand PreviousYearCommand
        {
            get
            {
                return _previousYearCommand ?? (_previousYearCommand = new RelayCommand(MovePreviousYear));
            }
        }

        public ICommand NextYearCommand
        {
            get
            {
                return _nextYearCommand ?? (_nextYearCommand = new RelayCommand(MoveNextYear));
            }
        }

        /// <summary>
        /// This wrapper uses SetValue, which sets a local value; the internal paths use
        /// SetCurrentValue instead. Either way, OnSelectedDatePropertyChanged runs whenever the
        /// value differs and recomputes the strings.
        /// </summary>
        public DateTimeOffset SelectedDate
        {
            get { return (DateTimeOffset)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Registered only on SelectedDateProperty, so the property test always passes. It routes
        /// outside changes, such as a bound source or the SelectedDate setter, into UpdateDates.
        /// </summary>
        private static void OnSelectedDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DatePickerView control = (DatePickerView)d;
            if (e.Property == SelectedDateProperty)
            {
                control.UpdateDates((DateTimeOffset)e.NewValue);
            }
        }

        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree. The flag stops a later
        /// load from resetting a chosen month or year part back to day.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            if (this._initialized) return;

            // Selecting day also runs InvalidateSelected, which gives DayButton keyboard focus
            // once the control is in the tree.
            IsDayChecked = true;
            this._initialized = true;
        }

        /// <summary>
        /// The names are passed explicitly because CallerMemberName would supply InvalidateSelected
        /// here. All three are raised because one field backs them.
        /// </summary>
        private void InvalidateSelected()
        {
            RaisePropertyChanged("IsDayChecked");
            RaisePropertyChanged("IsMonthChecked");
            RaisePropertyChanged("IsYearChecked");
            //Set focus to this so that it can continue to move dates using the keyboard.
            DayButton.Focus();
        }

        /// <summary>
        /// None is the starting value and the value after the active part is unchecked. The other
        /// three map one to one onto the toggle properties.
        /// </summary>
        internal enum DateElement { None, Month, Day, Year }


        /// <summary>
        /// With no subscribers the call does nothing. When called from a property setter,
        /// CallerMemberName supplies that property's own name.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each step starts from SelectedDate, not from the display strings, and hands the result
        /// to UpdateDates, which stores it and refreshes the strings.
        /// </summary>
        private void MoveNextYear()
        {
            UpdateDates(SelectedDate.AddYears(1));
        }

        /// <summary>
        /// AddYears keeps month and day, except that February 29 becomes February 28 when the
        /// target year is not a leap year.
        /// </summary>
        private void MovePreviousYear()
        {
            UpdateDates(SelectedDate.AddYears(-1));
        }

        private void MoveNextDay()
        {
            UpdateDates(SelectedDate.AddDays(1));
        }

        private void MovePreviousDay()
        {
            UpdateDates(SelectedDate.AddDays(-1));
        }

        /// <summary>
        /// AddMonths clamps the day to the target month's length. For example, day 31 plus one
        /// month into a 30-day month gives day 30, and stepping back afterwards gives 30, not 31.
        /// </summary>
        private void MoveNextMonth()
        {
            UpdateDates(SelectedDate.AddMonths(1));
        }

        private void MovePreviousMonth()
        {
            UpdateDates(SelectedDate.AddMonths(-1));
        }

        /// <summary>
        /// Normalises the date, stores it in SelectedDate, then derives a string for one step
        /// before, the date itself and one step after, for each of day, month and year. The
        /// neighbours use the same clamping arithmetic as the step commands, so the Next strings
        /// show what the Next commands would select.
        /// </summary>
        internal void UpdateDates(DateTimeOffset selectedDate)
        {
            // The Previous strings call AddYears(-1), AddMonths(-1) and AddDays(-1), which can
            // fall out of range in year 1, so such dates and the default value are replaced with
            // now. DateTime.Now converts using the local offset.
            if (selectedDate == default(DateTimeOffset) || selectedDate.Year < 2)
                selectedDate = DateTime.Now;

            // SetCurrentValue keeps any binding on SelectedDate, so a two-way binding receives the
            // date. An equal value raises no change callback. A date replaced by the guard above
            // re-enters this method once through OnSelectedDatePropertyChanged.
            SetCurrentValue(SelectedDateProperty, selectedDate);

            // The "00" format pads to two digits, so day 5 gives "05". On the first of a month
            // this shows the previous month's last day, such as "31" or "30".
            PreviousDay = selectedDate.AddDays(-1).Day.ToString("00", CultureInfo.CurrentCulture);
            // Weekday and month names come from the current culture, so they follow the thread
            // culture, for example Monday under English cultures.
            PreviousDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(selectedDate.AddDays(-1).DayOfWeek);

            // On a January date the previous month wraps to "12" and December's name. The day is
            // clamped too, but only the month is shown.
            PreviousMonthNumber = selectedDate.AddMonths(-1).Month.ToString("00", CultureInfo.CurrentCulture);
            PreviousMonthName = CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(selectedDate.AddMonths(-1).Month);

            // Years are formatted with no padding.
            PreviousYear =
                selectedDate.AddYears(-1)
                            .Year.ToString(CultureInfo.CurrentCulture);

            Day = selectedDate.Day.ToString("00", CultureInfo.CurrentCulture);
            DayOfWeek =
                CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(
                    selectedDate.DayOfWeek);

            MonthNumber = selectedDate.Month.ToString("00", CultureInfo.CurrentCulture);
            MonthName =
                CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(
                    selectedDate.Month);

            Year = selectedDate.Year.ToString(CultureInfo.CurrentCulture);

            // On the last day of a month, the next day shows "01".
            NextDay = selectedDate.AddDays(1).Day.ToString("00", CultureInfo.CurrentCulture);
            NextDayOfWeek =
                CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(
                    selectedDate.AddDays(1).DayOfWeek);

            // From December this wraps to "01" and January's name.
            NextMonthNumber = selectedDate.AddMonths(1).Month.ToString("00", CultureInfo.CurrentCulture);
            NextMonthName =
                CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(
                    selectedDate.AddMonths(1).Month);

            NextYear =
                selectedDate.AddYears(1)
                            .Year.ToString(CultureInfo.CurrentCulture);
        }
    }
}
