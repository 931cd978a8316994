/*
 * Edits a yes/no trait value held as a nullable bool, where null means not yet answered. Labels
 * come from the trait's two selectable values, false first and true second, with Yes and No as the
 * fallback. When the labels are the default pair, the number pad is limited to answer and
 * navigation keys. Setting IsTrue or IsFalse updates the shown value, raises the paired property
 * and moves on through GoNext. CommitSaveData writes the value only once it is answered.
 */
using Secretariat.Core.Model;
using System;
using System.Linq;

namespace Secretariat.Core.ViewModel
{
	public class BoolTraitDataViewModel : TraitDataViewModel<BoolTraitData>
	{
		private string _falseName;
		private bool? _isTrue;
		private string _trueName;
		private bool _showCustomOptions;

		public BoolTraitDataViewModel(ITraitDataHost parent, Trait trait, BoolTraitData traitData) : base(parent, trait, traitData)
		{
			string[] values = ReservedMetaData.GetSelectableValues(trait);
			// Fewer than two values leaves no usable labels, so the defaults are used and
			// ShowCustomOptions stays false.
			if (values == null || values.Length < 2)
			{
				Logger.Warn($"No selectable values found for bool trait name {trait.Name}");
				TrueName = "Yes";
				FalseName = "No";
			}
			else
			{
				FalseName = values[0];
				TrueName = values[1];
				// Case-insensitive, so values "NO","YES" still count as the default pair; any
				// other label turns on custom options.
				if (FalseName.ToLowerInvariant() != "no" || TrueName.ToLowerInvariant() != "yes")
					ShowCustomOptions = true;
			}

			if (!ShowCustomOptions)
			{
				// All keys except skip, enter, delete, yes, no and the two custom keys are
				// disabled.
				foreach (NumPadKey key in Enum.GetValues(typeof(NumPadKey)).OfType<NumPadKey>())
				{
					switch (key)
					{
						case NumPadKey.Skip:
						case NumPadKey.Enter:
						case NumPadKey.Delete:
						case NumPadKey.Yes:
						case NumPadKey.No:
						case NumPadKey.Custom1:
						case NumPadKey.Custom2:
							DisabledKeys.Remove(key);
							break;
						default:
							DisabledKeys.Add(key);
							break;
					}
				}

				// Custom1 stands for the false option and Custom2 for the true one, matching the
				// order of the values.
				NumPadCustom1KeyText = "no";
				NumPadCustom2KeyText = "yes";
			}

			// Only stored data with an id seeds the answer; new data starts unanswered.
			if (traitData.Id != null)
			{
				_isTrue = traitData.Value;
				InvalidateDisplayName();
			}
		}

		public string TrueName
		{
			get => _trueName;
			set => Set(ref _trueName, value);
		}

		public string FalseName
		{
			get => _falseName;
			set => Set(ref _falseName, value);
		}

		public bool? IsFalse
		{
			get
			{
				bool? isTrue = IsTrue;
				// Negating a null IsTrue gives null, so both properties stay null until answered.
				return !isTrue;
			}
			set
			{
				// While unanswered, any assignment here picks false.
				if (_isTrue == null)
				{
					_isTrue = false;
					InvalidateDisplayName();
					RaisePropertyChanged(() => IsTrue);
				}
				else
					IsTrue = !value;
			}
		}

		public bool? IsTrue
		{
			get => _isTrue;
			set
			{
				// While unanswered, any assignment here picks true.
				if (_isTrue == null)
				{
					_isTrue = true;
					InvalidateDisplayName();
					RaisePropertyChanged(() => IsFalse);
				}
				else
				{
					Set(ref _isTrue, value);
					InvalidateDisplayName();
					RaisePropertyChanged(() => IsFalse);
				}
			}
		}

		public override bool HandleNumPadKey(NumPadKey key)
		{
			// Keys the base class handles take precedence over Yes and No.
			if (base.HandleNumPadKey(key))
				return true;
			switch (key)
			{
				case NumPadKey.Yes:
					IsTrue = true;
					return true;
				case NumPadKey.No:
					IsFalse = true;
					return true;
				default:
					return false;
			}
		}

		public bool ShowCustomOptions
		{
			get => _showCustomOptions;
			set => Set(ref _showCustomOptions, value);
		}

		private void InvalidateDisplayName()
		{
			// An unanswered value shows Ø only when skipped; otherwise the display value is left
			// unchanged.
			if (IsTrue != null)
				DisplayValue = IsTrue == true ? TrueName : FalseName;
			else if (IsSkipped)
				DisplayValue = "Ø";
			// Runs on every change, including the constructor's seeding, so each answer advances
			// to the next item.
			GoNext();
		}

		protected internal override bool CommitSaveData()
		{
			if (IsTrue != null)
			{
				TraitData.Value = IsTrue == true;
				return true;
			}
			return false;
		}
	}
}
