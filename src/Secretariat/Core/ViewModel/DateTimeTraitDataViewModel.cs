/*
 * Edits a date trait either as three text parts (month, day, year) or as one slash-separated
 * display string, and keeps both in step with the nullable Value. Setting Month, Day or Year runs
 * InvalidateDate, which parses the parts, checks them against MinDate and MaxDate, and writes
 * Value only when they form a date in range. SetValue goes the other way, filling the part fields
 * straight from a date. The _editedFromDisplay flag is raised around internal writes so the Value
 * setter does not wipe DisplayValue. Numpad digits fill the selected part and move selection from
 * month to day to year, and the static Create picks the view model for each date value type.
 */
using System;
using System.Linq;
using Secretariat.Core.Ioc;
using Secretariat.Core.Model;
using Mvvm;
using Mvvm.Core.Notification;

namespace Secretariat.Core.ViewModel
{
    public class DateTimeTraitDataViewModel : TraitDataViewModel<DateTimeTraitData>
    {
        private string _day;
        private bool _dayInvalid;
        private bool _displayTimeAgo;
        private bool _editedFromDisplay;
        private bool _isDaySelected;
        private bool _isMonthSelected;
        private bool _isYearSelected;
        private DateTimeOffset? _maxDate;
        private DateTimeOffset? _minDate;
        private string _month;
        private bool _monthInvalid;
        private bool _offsetDateFromValue;
        private DateTimeOffset? _value;
        private string _year;
        private bool _yearInvalid;

        /// <summary>
        /// Applies the metadata limits before loading the initial value, so the value is checked
        /// against them. A date that is already stored wins; otherwise the Today default type sets
        /// midnight today.
        /// </summary>
        public DateTimeTraitDataViewModel(ITraitDataHost parent, Trait trait, DateTimeTraitData traitData)
            : base(parent, trait, traitData)
        {
            Meta = trait.GetDateMetaData();
            if (Meta != null)
            {
                if (Meta.MaxDate != null)
                {
                    MaxDate = Meta.MaxDate.Value;
                }

                if (Meta.MinDate != null)
                {
                    MinDate = Meta.MinDate.Value;
                }

                // When future dates are disallowed, this replaces any MaxDate the metadata
                // supplied, with the time of construction.
                if (Meta.AllowFutureDate == false)
                {
                    MaxDate = DateTimeOffset.Now;
                }

                // The twelve hour allowance before the start of today lets a date entered as
                // midnight today still pass the strict greater-than check in InvalidateDate. At any
                // time of day the minimum becomes 12:00 yesterday, which is earlier than today at 00:00.
                if (Meta.PreventPastDate == true)
                {
                    MinDate = new DateTimeOffset(DateTime.Today).Subtract(TimeSpan.FromHours(12));
                }
            }

            if (traitData.Id != null)
            {
                SetValue(traitData);
            }
            else if (Meta?.DefaultDateType != null)
            {
                if (Meta.DefaultDateType == DateTraitDefaultType.Today)
                {
                    DateTimeOffset defaultDate = new DateTimeOffset(DateTime.Today);
                    SetValue(defaultDate);
                }
            }

            // Adding and removing items means nothing for a single date, so those keys are turned
            // off.
            DisabledKeys.Add(NumPadKey.Add);
            DisabledKeys.Add(NumPadKey.Remove);
            LoadCustomKeys(new[]
            {
                new CustomNumericKey
                {
                    Action = KeyAction.Alias,
                    DisplayKey = "/",
                    NumericAlias = -1
                },
                new CustomNumericKey
                {
                    Action = KeyAction.Alias,
                    DisplayKey = " ",
                    NumericAlias = -1
                }
            });

            if (Meta?.DisplayAsTimeAgo == true)
            {
                DisplayTimeAgo = true;
            }

            AllowRawEdit = true;
        }

        public DateTraitMetaData Meta { get; }

        /// <summary>
        /// The getter stores DateTimeOffset.MinValue on first read, so once it has been read it
        /// never returns null. Setting it to null resets it to that default on the next read.
        /// </summary>
        public DateTimeOffset? MinDate
        {
            get { return _minDate ?? (_minDate = DateTimeOffset.MinValue); }
            set { Set(ref _minDate, value); }
        }

        public DateTimeOffset? MaxDate
        {
            get { return _maxDate; }
            set { Set(ref _maxDate, value); }
        }

        /// <summary>
        /// A null Value clears DisplayValue only when the change did not come from the display text
        /// or another internal write, so a half-typed string is not wiped. Every real change
        /// notifies all properties derived from the date.
        /// </summary>
        public DateTimeOffset? Value
        {
            get { return _value; }
            set
            {
                if (Set(ref _value, value))
                {
                    if (value == null && _editedFromDisplay == false)
                    {
                        DisplayValue = null;
                    }
                    RaisePropertyChanged("DisplayDay");
                    RaisePropertyChanged("DisplayMonth");
                    RaisePropertyChanged("DisplayYear");
                    RaisePropertyChanged("TimeAgo");
                    RaisePropertyChanged("DisplayValue");
                    RaisePropertyChanged("DateTimeValue");
                }
            }
        }

        /// <summary>
        /// Elapsed time from Value to now. Under 1.1 years of 365 days it is shown in whole days,
        /// for example 400 days gives 1.096 years and "400d". Beyond that it is years to one
        /// decimal, for example 500 days gives "1.4 years".
        /// </summary>
        public string TimeAgo
        {
            get
            {
                if (Value == null)
                {
                    return null;
                }

                TimeSpan timespan = DateTimeOffset.Now - Value.Value;
                double years = timespan.TotalDays / 365;
                if (years < 1.1)
                {
                    return timespan.TotalDays.ToString("N0") + "d";
                }

                return $"{years:0.#} years";
            }
        }

        public string DisplayMonth
        {
            get { return Value?.ToString("MMMM") ?? "month"; }
        }

        public string DisplayDay
        {
            get { return Value?.ToString("dddd") ?? "day"; }
        }

        /// <summary>
        /// Returns null when the formatted year equals the typed Year text, so the year is only
        /// shown here when it differs from what was entered.
        /// </summary>
        public string DisplayYear
        {
            get
            {
                string year = Value?.ToString("yyyy") ?? "year";
                return year == Year ? null : year;
            }
        }

        public string Month
        {
            get { return _month ?? string.Empty; }
            set
            {
                if (Set(ref _month, value))
                {
                    InvalidateDate();
                }
            }
        }

        public string Day
        {
            get { return _day ?? string.Empty; }
            set
            {
                if (Set(ref _day, value))
                {
                    InvalidateDate();
                }
            }
        }

        /// <summary>
        /// Unlike Month and Day, a Year change that completes a valid date moves focus to the next
        /// field unless PreventAutoAdvance is set, because the year is the last part entered.
        /// </summary>
        public string Year
        {
            get { return _year ?? string.Empty; }
            set
            {
                if (Set(ref _year, value))
                {
                    if (InvalidateDate() && !PreventAutoAdvance)
                    {
                        GoNext();
                    }
                }
            }
        }

        public bool PreventAutoAdvance { get; set; }

        public bool YearInvalid
        {
            get { return _yearInvalid; }
            set { Set(ref _yearInvalid, value); }
        }

        public bool MonthInvalid
        {
            get { return _monthInvalid; }
            set { Set(ref _monthInvalid, value); }
        }

        public bool DayInvalid
        {
            get { return _dayInvalid; }
            set { Set(ref _dayInvalid, value); }
        }

        public bool IsMonthSelected
        {
            get { return _isMonthSelected; }
            set { Set(ref _isMonthSelected, value); }
        }

        public bool IsDaySelected
        {
            get { return _isDaySelected; }
            set { Set(ref _isDaySelected, value); }
        }

        public bool IsYearSelected
        {
            get { return _isYearSelected; }
            set { Set(ref _isYearSelected, value); }
        }

        public bool DisplayTimeAgo
        {
            get { return _displayTimeAgo; }
            set { Set(ref _displayTimeAgo, value); }
        }

        public bool HasDateComponentSelected => IsDaySelected || IsMonthSelected || IsYearSelected;

        /// <summary>
        /// Entry point for a picker control. It stores the date and its parts, then reruns
        /// validation so that out-of-range picks set IsValid to false.
        /// </summary>
        public DateTimeOffset? DateTimeValue
        {
            get { return Value; }
            set
            {
                SetValue(value);
                InvalidateDate();
                if (IsValid && !PreventAutoAdvance)
                {
                    GoNext();
                }
            }
        }

        /// <summary>
        /// Parses typed text such as "12/25/2024" into the three parts. Text under eight characters
        /// is treated as incomplete and clears everything, and any parse failure marks all parts
        /// invalid.
        /// </summary>
        protected override void OnDisplayValueChanged(string previous, string value)
        {
            try
            {
                // Set by GetAge while it builds the age suffix; while it is set, display changes
                // are not parsed back into the date.
                if (_offsetDateFromValue)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(value) || value.Length < 8)
                {
                    _editedFromDisplay = true;
                    Month = "";
                    Year = "";
                    Day = "";
                    Value = null;
                    _editedFromDisplay = false;
                    IsValid = false;
                    return;
                }

                // Convert.ToDateTime uses the current culture, so the order of month and day in
                // the text follows it.
                DateTime valueDate = Convert.ToDateTime(value);
                int numslash = value.Count(c => c == '/');

                Month = valueDate.Month.ToString();
                Day = valueDate.Day.ToString();
                // The year part is taken only when there are two slashes, and the text after the
                // slash found at or beyond index 3 must be exactly four characters. For "1/2/2024"
                // that slash is at 3 and 8-1-3 is 4, so it is accepted. For "12/25/24" it is at 5
                // and 8-1-5 is 2, so everything is cleared and the year is flagged.
                if (numslash > 1)
                {
                    int firstSlash = value.IndexOf('/', 3);
                    if (value.Length - 1 - firstSlash == 4)
                    {
                        string year = valueDate.Year.ToString();
                        _editedFromDisplay = true;
                        Year = year;
                        _editedFromDisplay = false;
                    }
                    else
                    {
                        _editedFromDisplay = true;
                        Month = "";
                        Year = "";
                        Day = "";
                        Value = null;
                        _editedFromDisplay = false;
                        YearInvalid = true;
                        IsValid = false;
                    }
                }

                InvalidateDate();
            }
            catch (Exception)
            {
                DayInvalid = true;
                MonthInvalid = true;
                YearInvalid = true;
                IsValid = false;
                _editedFromDisplay = true;
                Value = null;
                _editedFromDisplay = false;
            }
        }

        private void SetValue(DateTimeTraitData traitData)
        {
            this.SetValue(traitData.Value);
        }

        /// <summary>
        /// Writes the part fields directly instead of through their setters, so a complete date
        /// does not run InvalidateDate or auto-advance once per part; notifications are raised
        /// afterwards. A null value leaves the parts as they were.
        /// </summary>
        protected internal void SetValue(DateTimeOffset? value)
        {
            _editedFromDisplay = true;
            Value = value;
            _editedFromDisplay = false;
            if (!value.HasValue)
            {
                return;
            }

            _day = value.Value.Day.ToString();
            _month = value.Value.Month.ToString();
            _year = value.Value.Year.ToString();
            RaisePropertyChanged("Day");
            RaisePropertyChanged("Month");
            RaisePropertyChanged("Year");
        }

        /// <summary>
        /// With no display text yet, data-entry hosts show the raw parts as "M/D/Y", and null when
        /// all three are empty. Other hosts show the stored date, followed by "-" and the age when
        /// GetAge returns one.
        /// </summary>
        protected override string GetCustomDisplayValue()
        {
            if (string.IsNullOrEmpty(CurrentDisplayValue))
            {
                if (Parent.SupportsDataEntry)
                {
                    string displayValue = $"{Month}/{Day}/{Year}";
                    if (displayValue == "//" || displayValue.Length < 3)
                    {
                        return null;
                    }

                    return displayValue;
                }
                else
                {
                    string age = GetAge(Value);
                    if (Value != null)
                    {
                        string date = $"{Value.Value.Month}/{Value.Value.Day}/{Value.Value.Year}";
                        if (string.IsNullOrEmpty(age))
                        {
                            return date;
                        }

                        return date + "-" + age;
                    }
                }
            }

            return base.GetCustomDisplayValue();
        }

        /// <summary>
        /// Returns an age suffix only when the metadata asks for time-ago display; otherwise it
        /// returns an empty string. Under 1.1 years it gives days, such as "400d"; above that it
        /// gives TimeAgo without the brackets, such as " 1.4 years".
        /// </summary>
        private string GetAge(DateTimeOffset? dateTimeOffset)
        {
            if (dateTimeOffset == null)
            {
                return null;
            }

            TimeSpan timespan = DateTimeOffset.Now - dateTimeOffset.Value;
            double years = timespan.TotalDays / 365;
            string age;

            if (Meta?.DisplayAsTimeAgo == true && years < 1.1)
            {
                _offsetDateFromValue = true;
                age = timespan.TotalDays.ToString("N0") + "d";
                _offsetDateFromValue = false;
            }
            else
            {
                string yearString = years > .5 ? $" ({TimeAgo})" : string.Empty;
                if (Meta?.DisplayAsTimeAgo == true)
                {
                    _offsetDateFromValue = true;
                    age = yearString.Replace("(", string.Empty).Replace(")", string.Empty);
                    _offsetDateFromValue = false;
                }
                else
                {
                    return string.Empty;
                }
            }

            return age;
        }

        /// <summary>
        /// Checks the three parts and returns true only when they form a real date strictly between
        /// MinDate and MaxDate, and only then writes Value. An unparseable part falls back to
        /// today's value for that part but stays flagged invalid. The year range check compares
        /// years alone; the later date comparison is exact.
        /// </summary>
        private bool InvalidateDate()
        {
            int year;
            if (!int.TryParse(Year, out year))
            {
                year = DateTime.Now.Year;
                YearInvalid = true;
            }
            else if (Year != null)
            {
                YearInvalid = false;
            }

            int month;
            if (!int.TryParse(Month, out month))
            {
                month = DateTime.Now.Month;
                MonthInvalid = true;
            }
            else
            {
                MonthInvalid = false;
            }

            int day;
            if (!int.TryParse(Day, out day))
            {
                day = DateTime.Now.Day;
                DayInvalid = true;
            }
            else
            {
                DayInvalid = false;
            }

            // When MaxDate is null this comparison is false, so only the lower bound applies.
            if (year > MaxDate?.Year || year < MinDate?.Year)
            {
                YearInvalid = true;
            }

            if (month > 12 || month < 1)
            {
                MonthInvalid = true;
            }

            // A day of up to 31 passes here even in shorter months. For example 2/30/2024 passes
            // this check, then the DateTimeOffset constructor throws; the exception is logged and
            // all three parts are flagged invalid below.
            if (day < 1 || day > 31)
            {
                DayInvalid = true;
            }
            RaisePropertyChanged("DisplayValue");
            if (!YearInvalid && !MonthInvalid && !DayInvalid)
            {
                try
                {
                    // The date is built at midnight using the machine's current UTC offset.
                    var offset = DateTimeOffset.Now.Offset;

                    var result = new DateTimeOffset(year, month, day, 0, 0, 0, offset);
                    if (result > (MinDate ?? DateTimeOffset.MinValue) && result < (MaxDate ?? DateTimeOffset.MaxValue))
                    {
                        this.Value = result;
                        IsValid = true;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e.Message);
                }

                // Reached when construction failed or the date lies outside the bounds; all three
                // parts are flagged because no single one can be blamed.
                DayInvalid = true;
                MonthInvalid = true;
                YearInvalid = true;
            }
            IsValid = false;
            return false;
        }

        /// <summary>
        /// The first custom key inserts a slash as typed text. Delete clears the selected part, or
        /// the whole value when none is selected, and Backspace trims the selected part. Digits
        /// fill the selected part, and with nothing selected they are typed as text.
        /// </summary>
        public override bool HandleNumPadKey(NumPadKey key)
        {
            if (key == NumPadKey.Custom1)
            {
                App.Ioc.Get<IInputSimulator>()
                    .SimulateTextEntry("/");
                return true;
            }

            switch (key)
            {
                case NumPadKey.Delete:
                    if (IsDaySelected)
                    {
                        Day = null;
                    }
                    else if (IsMonthSelected)
                    {
                        Month = null;
                    }
                    else if (IsYearSelected)
                    {
                        Year = null;
                    }
                    else
                    {
                        Value = null;
                    }

                    return true;

                case NumPadKey.BackSpace:
                    if (IsDaySelected)
                    {
                        if (!string.IsNullOrEmpty(Day))
                        {
                            Day = Day.Substring(0, Day.Length - 1);
                            return true;
                        }
                    }
                    else if (IsMonthSelected)
                    {
                        if (!string.IsNullOrEmpty(Month))
                        {
                            Month = Month.Substring(0, Month.Length - 1);
                            return true;
                        }
                    }
                    else if (IsYearSelected)
                    {
                        if (!string.IsNullOrEmpty(Year))
                        {
                            Year = Year.Substring(0, Year.Length - 1);
                            return true;
                        }
                    }

                    // Backspace with no part selected, or with the selected part already empty, is
                    // reported as unhandled.
                    return false;

                default:
                    // The base handler goes first, so only keys it does not handle and that cast
                    // to 0 through 9 reach the digit logic.
                    if (base.HandleNumPadKey(key))
                    {
                        return true;
                    }

                    int enteredValue = (int)key;
                    if (enteredValue < 0 || enteredValue > 9)
                    {
                        return false;
                    }

                    // A third digit restarts the day with that digit, for example "31" then 5
                    // gives "5". Exactly two digits that form a valid day move selection to the
                    // year.
                    if (IsDaySelected)
                    {
                        Day += enteredValue;
                        if (Day?.Length > 2)
                        {
                            Day = enteredValue.ToString();
                        }
                        else if (Day?.Length == 2 && DayInvalid == false)
                        {
                            IsDaySelected = false;
                            IsYearSelected = true;
                        }

                        return true;
                    }

                    // Once the month has two valid digits, selection moves on to the day, for
                    // example "1" then 2 gives "12".
                    if (IsMonthSelected)
                    {
                        Month += enteredValue;
                        if (Month?.Length > 2)
                        {
                            Month = enteredValue.ToString();
                        }
                        else if (Month?.Length == 2 && MonthInvalid == false)
                        {
                            IsDaySelected = true;
                            IsMonthSelected = false;
                        }

                        return true;
                    }

                    // The year takes up to four digits, and the next digit after that starts a new
                    // year. No selection change follows, because the Year setter advances on its
                    // own when the date becomes valid.
                    if (IsYearSelected)
                    {
                        if (Year?.Length >= 4)
                        {
                            Year = enteredValue.ToString();
                        }
                        else
                        {
                            Year += enteredValue;
                        }

                        return true;
                    }

                    App.Ioc.Get<IInputSimulator>()
                        .SimulateTextEntry(enteredValue.ToString());

                    return true;
            }
        }

        protected override bool OnDeleteKey()
        {
            return false;
        }

        /// <summary>
        /// Nothing is written to the trait data while the date is empty or invalid, and false tells
        /// the caller there is nothing to save.
        /// </summary>
        protected internal override bool CommitSaveData()
        {
            if (Value == null)
            {
                return false;
            }

            TraitData.Value = Value;
            return true;
        }

        /// <summary>
        /// Maps the trait's value type to a view model; a null type counts as Default. DatePicker
        /// and Default share this class and DateRange uses its own subclass. The list, stopwatch,
        /// alarm and timespan types log an error and notify the user, then fall back to this class.
        /// Any other type throws.
        /// </summary>
        internal static TraitDataViewModel<DateTimeTraitData> Create(ITraitDataHost parent, Trait trait, DateTimeTraitData dateTimeTraitData)
        {
            DateValueTypes type = (DateValueTypes?)trait.ValueType ?? DateValueTypes.Default;
            switch (type)
            {
                case DateValueTypes.DatePicker:
                    return new DateTimeTraitDataViewModel(parent, trait, dateTimeTraitData);
                case DateValueTypes.Default:
                    return new DateTimeTraitDataViewModel(parent, trait, dateTimeTraitData);
                case DateValueTypes.DateRange:
                    return new DateRangeTraitDataViewModel(parent, trait, dateTimeTraitData);
                case DateValueTypes.List:
                case DateValueTypes.Stopwatch:
                case DateValueTypes.Alarm:
                case DateValueTypes.Timespan:
                    parent.Logger.Error($"View model for value type {type} does not exist");
                    UserNotification.SendError($"TODO - create view model for date value type {type}", "TODO");
                    return new DateTimeTraitDataViewModel(parent, trait, dateTimeTraitData);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reloads the date and its three parts after the base has taken the new trait data.
        /// </summary>
        protected internal override void UpdateTraitData(DateTimeTraitData traitData)
        {
            base.UpdateTraitData(traitData);
            SetValue(traitData);
        }
    }
}
