/*
 * Trait data view model for form-typed traits, with a factory that picks the view model from the
 * trait's value type; saving here only shows a warning notification.
 */
using System;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel {
	public class FormTraitDataViewModel : TraitDataViewModel<FormTraitData> {
		public FormTraitDataViewModel(ITraitDataHost parent, Trait trait, FormTraitData traitData) : base(parent, trait, traitData) {
		}

		protected internal override bool CommitSaveData() {
			UserNotification.SendWarning($"TODO - Save {Trait.Name}", "TODO");
			return false;
		}
		
		public static TraitDataViewModel Create(ITraitDataHost parent, Trait trait, FormTraitData formTraitData) {
			// A null ValueType maps to Default. List and Catalog log an error but still get the
			// default view model, and any other value throws.
			var valueType = trait.ValueType.HasValue ? (FormValueTypes) trait.ValueType : FormValueTypes.Default;
			switch (valueType) {
				case FormValueTypes.Default:
					return new FormTraitDataViewModel(parent, trait, formTraitData);
				case FormValueTypes.List:
				case FormValueTypes.Catalog:
					parent.Logger.Error("NO view model for value type " + valueType);
					return new FormTraitDataViewModel(parent, trait, formTraitData);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
