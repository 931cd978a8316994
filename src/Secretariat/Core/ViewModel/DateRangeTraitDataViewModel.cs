/*
 * Edits a date range as one trait: the given data backs the start date, and a new or linked record
 * backs the end date. Number-pad keys either go to the start or end date's own component entry or,
 * when no component is selected, build a day count that sets both dates at once. Changes to either
 * date recompute a short span text such as "12d" or "1.5y". Saving stores the end first and then
 * links the start to it.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
	public class DateRangeTraitDataViewModel : TraitDataViewModel<DateTimeTraitData>
	{
		private DateTimeTraitDataViewModel _startDate;
		private DateTimeTraitDataViewModel _endDate;

		public DateRangeTraitDataViewModel(ITraitDataHost parent, Trait trait, DateTimeTraitData dateTimeTraitData)
			: base(parent, trait, dateTimeTraitData)
		{
			StartDate = new DateTimeTraitDataViewModel(parent, trait, dateTimeTraitData);
			EndDate = new DateTimeTraitDataViewModel(parent, trait, new DateTimeTraitData());

			// For past-only dates shown as time ago, the end is hidden. When no end record is
			// linked yet, the end defaults to now, so the range reads as elapsed time.
			if (StartDate.Meta?.AllowFutureDate == false && StartDate.Meta.DisplayAsTimeAgo == true)
			{
				DisplayEndDate = false;
				if (dateTimeTraitData.LinkedDataId == null)
				{
					EndDate.Value = DateTimeOffset.Now;
				}
			}

			StartDate.SkipLoad();
			EndDate.SkipLoad();
			StartDate.PropertyChanged += OnPropertyChanged;
			EndDate.PropertyChanged += OnPropertyChanged;
		}

		public bool DisplayEndDate { get; set; } = true;

		public override bool HandleNumPadKey(NumPadKey key)
		{
			if (EndDate.HasDateComponentSelected || StartDate.HasDateComponentSelected)
			{
				// With no explicit focus, keys fill the start first and move to the end once the
				// start shows a valid day, month and year.
				if (EndFocused.HasValue)
				{
					if (!EndFocused.Value)
						return StartDate.HandleNumPadKey(key);
					return EndDate.HandleNumPadKey(key);
				}
				else
				{
					if (StartDate.DisplayValue != null && !StartDate.DayInvalid && !StartDate.MonthInvalid && !StartDate.YearInvalid)
					{
						return EndDate.HandleNumPadKey(key);
					}
					else
					{
						return StartDate.HandleNumPadKey(key);
					}
				}
			}

			return ParseKeyAsDays(key);
		}

		private bool ParseKeyAsDays(NumPadKey key)
		{
			if (key == NumPadKey.Delete)
			{
				EndDate.Value = null;
				return true;
			}

			var stringVal = DisplayValue ?? "0";
			// Four characters is the longest input, so the next key starts a fresh count with that
			// digit.
			if (stringVal.Length >= 4)
			{
				// If we've hit max input JUSt start again.
				stringVal = "0";
			}

			if (stringVal.Contains("d"))
			{
				// Remove trailing "d" If present
				stringVal = stringVal.Replace("d", String.Empty);
			}

			if (key == NumPadKey.BackSpace)
			{
				// Backspace on a single digit clears the end date instead of leaving an empty
				// count.
				if (stringVal.Length > 1)
				{
					stringVal = stringVal.Substring(0, stringVal.Length - 1);
					if (Int32.TryParse(stringVal, out var outVal))
					{
						UpdateValueFromDays(outVal);
					}
				}
				else
				{
					EndDate.Value = null;
				}

				return true;
			}

			var intKeyVal = (int)key;
			if (intKeyVal < 0 || intKeyVal > 9)
			{
				return base.HandleNumPadKey(key);
			}
			
			if (Int32.TryParse(stringVal, out _))
			{
				// For example, "12d" loses its d, key 3 makes 123 days, and the new text "123d"
				// reaches four characters, which moves focus on.
				stringVal += intKeyVal;
				if (Int32.TryParse(stringVal, out var days))
				{
					UpdateValueFromDays(days);
				}
				else
				{
					DisplayValue = stringVal + "d";
				}
				
				if (DisplayValue?.Length >= 4)
				{
					GoNext();
				}
				
				return true;
			}
			else
			{
				return base.HandleNumPadKey(key);
			}
		}

		private void UpdateValueFromDays(int days)
		{
			DateTimeOffset startDate;
			DateTimeOffset endDate;
			var daysAsTimespan = TimeSpan.FromDays(days);
			// Past-only fields, or ends not after now, anchor on the end (now if unset) and count
			// back. Otherwise the start (now if unset) is the anchor and the end lies that many
			// days ahead. A null end makes the comparison false.
			if (StartDate.Meta?.AllowFutureDate == false || EndDate.Value <= DateTimeOffset.Now)
			{
				endDate = EndDate.Value ?? DateTimeOffset.Now;
				startDate = endDate.Subtract(daysAsTimespan);
			}
			else
			{
				startDate = StartDate.Value ?? DateTimeOffset.Now;
				endDate = startDate.Add(daysAsTimespan);
			}
			
			EndDate.SetValue(endDate);
			StartDate.SetValue(startDate);
			InvalidateDisplayValue();
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals("DisplayValue"))
			{
				InvalidateDisplayValue();
			}
		}

		private void InvalidateDisplayValue()
		{
			if (EndDate.Value != null && StartDate.Value != null)
			{
				var span = EndDate.Value.Value - StartDate.Value.Value;
				// Spans under a day, negative ones included, show 0d, and spans under 400 days
				// show whole days. Longer spans show years to one decimal, e.g. 730 days gives
				// 2.0y.
				if (span.TotalDays < 1)
				{
					DisplayValue = "0d";
				}
				else if (span.TotalDays < 400)
				{
					DisplayValue = ((int)span.TotalDays).ToString("N0") + "d";
				}
				else
				{
					DisplayValue = (span.TotalDays / 365).ToString("N1") + "y";
				}
			}
			else
			{
				DisplayValue = null;
			}
		}

		public override async Task LoadAsync()
		{
			if (TraitData.LinkedDataId != null)
			{
				var data = await Storage.LookupAsync<DateTimeTraitData>(TraitData.LinkedDataId);
				if (data != null)
					EndDate.UpdateTraitData(data);
			}

			InvalidateDisplayValue();
			// The start's data points at the end data before the base load runs, whether or not a
			// linked record was found.
			StartDate.TraitData.LinkedData = EndDate.TraitData;

			await base.LoadAsync();
		}

		public DateTimeTraitDataViewModel StartDate
		{
			get => _startDate;
			set => _startDate = value;
		}
		public DateTimeTraitDataViewModel EndDate
		{
			get => _endDate;
			set => _endDate = value;
		}

		public bool? EndFocused { get; set; }

		public override async Task Save()
		{
			// The end is saved first, then its Id is copied into the start's link, and IsFirst
			// marks the start as the leading record of the pair.
			EndDate.TraitData.IsFirst = false;
			await EndDate.Save();
			StartDate.TraitData.LinkedData = EndDate.TraitData;
			StartDate.TraitData.LinkedDataId = EndDate.TraitData.Id;
			StartDate.TraitData.IsFirst = true;
			await StartDate.Save();
		}

		protected internal override bool CommitSaveData()
		{
			return true;
		}
	}
}
