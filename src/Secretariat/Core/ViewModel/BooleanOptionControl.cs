using Secretariat.Core.Model;
using System.Linq;

namespace Secretariat.Core.ViewModel
{
	/// <summary>
	/// Edits the name of one of the two options of a boolean trait. The names are stored
	/// as the selectable values in the trait's metadata.
	/// </summary>
	public class BooleanOptionControl : EditControlViewModel
	{
		private string _value;

		/// <summary>
		/// The header is also the prefix of the empty-value error message.
		/// </summary>
		public BooleanOptionControl(bool isOption2, IFormTraitEditor formTrait) : base(formTrait, isOption2 ? "Option 2" : "Option 1")
		{
			IsOption2 = isOption2;
			var values = ReservedMetaData.GetSelectableValues(FormTrait);
			if (values != null)
				Value = IsOption2 ? values.LastOrDefault() : values.FirstOrDefault();
			Invalidate();
		}

		public bool IsOption2 { get; }

		public string Value
		{
			get => _value;
			set
			{
				if (Set(ref _value, value))
					Invalidate();
			}
		}

		private void Invalidate()
		{
			if (string.IsNullOrEmpty(Value))
				ErrorMessage = Header + " cannot be empty";
			else
				ErrorMessage = null;
			// Runs on every change so the parent can enable or disable commands for the new error
			// state.
			Parent.InvalidateCommands();
		}

		public override void Update()
		{
			// Only the option 2 control writes both names, so the pair is saved once and in the
			// order option 1, option 2.
			if (!IsOption2)
				return;
			var otherOption = Parent.EditControls.OfType<BooleanOptionControl>().FirstOrDefault(c => !c.IsOption2);
			if (Trait.MetaData == null)
				Trait.MetaData = new MetaData();
			ReservedMetaData.AddSelectableValues(Trait.MetaData, new []{otherOption.Value, Value});
		}
	}
}
