/*
 * Builds column headers for form-data tables as menu items keyed by a Trait. Headers come from a
 * stored (type, id) tuple through CreateFromString, or from a FormTrait, and the Header property
 * gives that tuple back. Equality and hashing use only the header type plus a column id: the trait
 * id, or for related-trait columns the first path node's TraitPath. For path-based columns,
 * GetValue walks the FormDataColumnPath chain from First through Next and loads each trait's data,
 * hopping to the linked record at form-data links. Weight is a relative number chosen from the
 * trait's data type and value type.
 */
using System;
using System.Threading.Tasks;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;

namespace Secretariat.Core.ViewModel
{
	public class FormDataColumnHeader : MenuItem<Trait>, IEquatable<FormDataColumnHeader>
	{
		bool _isToggled;
		public FormDataColumnHeader(FormDataColumnHeaderType type, Trait trait = null, string displayName = null,
			AppIcon? icon = null, FormDataColumnPath relatedTraitPath = null) : base(action: null, key: trait,
																				displayName: displayName ??
																						GetDisplayName(type: type, trait: trait, relatedTraitPath: relatedTraitPath))
		{
			Type = type;
			// GetColumnPathId dereferences Path.First for related-trait headers, so a missing path
			// is rejected here instead of failing later in Equals or GetHashCode.
			if(Type == FormDataColumnHeaderType.RelatedTrait && relatedTraitPath == null)
				throw new InvalidOperationException("Related trait path must be set if type is RelatedTrait");
			Path = relatedTraitPath;
			// Icon fallback order is the explicit icon, then the trait's metadata icon, then the
			// path tail's ParentIcon, then the path Trait's metadata icon.
			icon = icon ??
					trait?.MetaData?.GetIcon() ??
					(Path?.Last?.ParentIcon ??
					 Path?.Trait?.MetaData.GetIcon());

			if(icon != null)
			{
				this.Icon = icon.Value;
				this.HasIcon = true;
			}

			// Headers without a trait, such as User or a Date column with no trait, keep the
			// default weight of 1.
			if(trait != null)
				this.Weight = InternalGetWeight(trait);
		}
		/// <summary>
		/// This tuple has the same shape CreateFromString takes, so a header can be stored and
		/// rebuilt from it.
		/// </summary>
		public (FormDataColumnHeaderType TraitType, string TraitId) Header =>
			(TraitType: Type, TraitId: GetColumnPathId());
		public event EventHandler<HandledEventArgs> PreviewSelect;
		public FormDataColumnHeaderType Type { get; }
		public bool HasIcon { get; }
		public FormDataColumnPath Path { get; set; }
		public double Weight { get; set; } = 1;

		public bool IsToggled
		{
			get => this._isToggled;
			set => Set(field: ref this._isToggled, newValue: value);
		}

		public bool Equals(FormDataColumnHeader other)
		{
			if(ReferenceEquals(other, null))
				return false;
			if(ReferenceEquals(this, other))
				return true;
			// Display name, icon, weight and toggle state play no part, so two User headers with
			// null keys compare equal.
			return Type == other.Type && object.Equals(GetColumnPathId(), other.GetColumnPathId());
		}

		public override bool Equals(object obj)
		{
			if(ReferenceEquals(obj, null))
				return false;
			if(ReferenceEquals(this, obj))
				return true;
			if(obj.GetType() != GetType())
				return false;
			return Equals((FormDataColumnHeader)obj);
		}

		public override int GetHashCode()
		{
			// Uses the same two fields as Equals, so equal headers always hash alike; a null id
			// contributes 0.
			return ((int)Type * 397) ^ (GetColumnPathId()?.GetHashCode() ?? 0);
		}

		public static bool operator ==(FormDataColumnHeader left, FormDataColumnHeader right)
		{
			return object.Equals(left, right);
		}

		public static bool operator !=(FormDataColumnHeader left, FormDataColumnHeader right)
		{
			return !object.Equals(left, right);
		}

		protected override void Select()
		{
			var args = new HandledEventArgs();
			this.PreviewSelect?.Invoke(sender: this, e: args);
			// A PreviewSelect handler that sets Handled suppresses both the toast and the toggle.
			if(args.Handled)
				return;

			ToastNotification.SendNormal(message: this.Key?.Description, caption: this.Key?.Name ?? this.Text);
			this.IsToggled = !this.IsToggled;
		}

		string GetColumnPathId()
		{
			// Date and User headers may have a null Key, giving a null id.
			return Type != FormDataColumnHeaderType.RelatedTrait ? Key?.Id : Path.First.TraitPath;
		}


		static string GetDisplayName(FormDataColumnHeaderType type, Trait trait, FormDataColumnPath relatedTraitPath = null)
		{
			switch(type)
			{
				case FormDataColumnHeaderType.Date:
					return "Date";
				case FormDataColumnHeaderType.RelatedTrait:
					// For related traits the name comes from the path's last trait, falling back
					// to the trait itself when no path is given.
					return relatedTraitPath?.Last.Trait.Name ?? trait.Name;
				case FormDataColumnHeaderType.User:
					return ReservedForms.UserReportForm.Name;
				case FormDataColumnHeaderType.FormDataName:
					return "Name";
			}
			// Only the four types above can omit the trait; the others are named by abbreviation,
			// else by full name.
			if(trait == null)
				throw new ArgumentOutOfRangeException(paramName: nameof(trait), message: "FormDataColumnHeader of Type [" + type + "] - 'trait' parameter is required.");
			return trait.Abbreviation ?? trait.Name;
		}

		public async Task<TraitData> GetValue(IDataStorage storage, FormData root)
		{
			// Headers without a path yield no value, even when they have a trait.
			if(this.Path == null)
				return null;

			var path = this.Path.First;
			TraitData data = null;
			var relFormData = root;
			Trait trait = null;
			while(path != null)
			{
				trait = path.Trait;
				data = await storage.GetTraitData(trait: trait, formData: relFormData);
				// A missing link anywhere in the chain makes the whole value null.
				if(data == null)
					return null;

				path = path.Next;

				if(trait.DataType == DataType.FormData)
				{
					// When the stored data has no loaded FormData, a stub holding only the
					// referenced id is used as the record for the next step. Non-relation data
					// leaves the current record unchanged.
					if(data is FormDataTraitData rel)
					{
						relFormData = data.FormData ?? new FormData() { Id = rel.ValueId };
					}
				}
			}

			// The result is the data of the last trait in the path; trait stays null only when
			// First is null.
			return trait == null ?
					null :
					data;
		}

		public static async Task<FormDataColumnHeader> CreateFromString((FormDataColumnHeaderType TraitType, string TraitId) column, IDataStorage storage)
		{
			Trait trait;
			string displayName;
			AppIcon? icon;
			FormDataColumnPath path;
			switch(column.TraitType)
			{
				case FormDataColumnHeaderType.Date:
					// A Date column may or may not carry a trait id.
					trait = column.TraitId == null ?
							null :
							await storage.LookupAsync<Trait>(id: column.TraitId);
					displayName = "Date";
					path = null;
					icon = AppIcon.Date;
					break;
				case FormDataColumnHeaderType.Trait:
					trait = await storage.LookupAsync<Trait>(id: column.TraitId);
					displayName = trait?.Abbreviation ?? trait?.Name;
					path = null;
					icon = trait?.MetaData.GetIcon();
					break;
				case FormDataColumnHeaderType.RelatedTrait:
				{
					// For related traits, TraitId holds a path string, not a single id.
					path = await ToColumnPath(traitPathString: column.TraitId, storage);
					trait = path.Last.Trait;
					displayName = trait.Name;
					icon = trait.MetaData.GetIcon();
					break;
				}
				case FormDataColumnHeaderType.User:
				{
					path = null;
					trait = null;
					displayName = "User";
					icon = ReservedForms.UserReportForm.GetIcon();
					break;
				}
				default:
					// FormDataName and any other types cannot be rebuilt from a tuple.
					throw new ArgumentOutOfRangeException();
			}
			return new FormDataColumnHeader(type: column.TraitType, trait: trait,
											displayName: displayName,
											icon: icon,
											relatedTraitPath: path);
		}

		public static async Task<FormDataColumnHeader> FromFormTrait(FormTrait formTrait, IDataStorage storage)
		{
			// The looked-up trait is cached on the passed FormTrait, changing the caller's object.
			if(formTrait.Trait == null)
				formTrait.Trait = await storage.LookupAsync<Trait>(id: formTrait.TraitId);
			string displayName = formTrait.Trait.Abbreviation ?? formTrait.Trait.Name;
			// Form-trait metadata wins over trait metadata for the icon. The initializer replaces
			// the weight the constructor already set.
			return new FormDataColumnHeader(type: FormDataColumnHeaderType.Trait, trait: formTrait.Trait, displayName: displayName,
															icon: formTrait.MetaData.GetIcon() ??
																formTrait.Trait.MetaData.GetIcon(),
															relatedTraitPath: null)
									{ Weight = await GetWeight(formTrait: formTrait, storage: storage) };
		}

		public static async Task<double> GetWeight(FormTrait formTrait, IDataStorage storage)
		{
			if(formTrait.Trait == null)
				formTrait.Trait = await storage.LookupAsync<Trait>(id: formTrait.TraitId);

			return InternalGetWeight(formTrait.Trait);
		}

		/// <summary>
		/// Example: a Number trait with an abbreviation gives 0.5 and without one 0.75. A String
		/// trait of type MultilineText gives 3, while List breaks out to the default 2.
		/// </summary>
		static double InternalGetWeight(Trait trait)
		{
			switch(trait.DataType)
			{
				case DataType.String:
					if(trait.ValueType != null)
					{
						switch((StringValueTypes)trait.ValueType)
						{
							case StringValueTypes.List:
								break;
							case StringValueTypes.ImageAssetLocation:
								return 0.5;
							case StringValueTypes.ImageAssetList:
								return 0.65;
							case StringValueTypes.MultilineText:
								return 3;
							case StringValueTypes.Checkboxes:
								return 2.5;
						}
					}

					return 2;
				case DataType.Number:
					if(trait.Abbreviation == null)
						return 0.75;
					return 0.5;
				case DataType.Decimal:
					if(trait.Abbreviation == null)
						return 1;
					return 0.65;
				case DataType.Bool:
					if(trait.Abbreviation == null)
						return 0.75;
					return 0.5;
				case DataType.DateTime:
					// Among date value types only DateRange differs (0.75); the rest break out to
					// 1.25.
					if(trait.ValueType != null)
					{
						switch((DateValueTypes)trait.ValueType)
						{
							case DateValueTypes.Default:
								break;
							case DateValueTypes.List:
								break;
							case DateValueTypes.DatePicker:
								break;
							case DateValueTypes.Timespan:
								break;
							case DateValueTypes.Stopwatch:
								break;
							case DateValueTypes.Alarm:
								break;
							case DateValueTypes.DateRange:
								return 0.75;
						}
					}
					return 1.25;
				case DataType.Form:
					return 1.5;
				case DataType.FormData:
					return 1.5;
				case DataType.TraitGroup:
					return 3;
				case DataType.Blob:
					return 3;

				default:
					return 1;
			}
		}


		public static async Task<FormDataColumnPath> ToColumnPath(string traitPathString, IDataStorage storage)
		{
			// The do-while dequeues before checking, so the path string must yield at least one
			// id, or Queue.Dequeue throws.
			var pathsIds = new System.Collections.Generic.Queue<string>(collection: FormDataColumnPath.GetTraitIdsFromPathString(traitPathString: traitPathString));
			FormDataColumnPath root = null;
			FormDataColumnPath path = null;
			do
			{
				string traitId = pathsIds.Dequeue();
				Trait trait = await storage.LookupAsync<Trait>(id: traitId);

				if(root == null)
					root = new FormDataColumnPath(trait: trait);
				else
				{
					// Each new node is given the current tail as its previous node and then linked
					// as the tail's Next, so the chain runs root to tail in id order.
					path = new FormDataColumnPath(trait: trait,
													previous: root.Last);
					root.Last.Next = path;
				}
			} while(pathsIds.Count > 0);

			return root;
		}

		public static FormDataColumnPath ToColumnPath(params Trait[] traits)
		{
			// An empty traits array returns null.
			FormDataColumnPath path = null;
			FormDataColumnPath root = null;
			foreach(Trait trait in traits)
			{
				if(root == null)
					root = new FormDataColumnPath(trait: trait);
				else
				{
					path = new FormDataColumnPath(trait: trait, previous: root.Last);
					root.Last.Next = path;
				}
			}

			return root;
		}

		public static Task<FormDataColumnPath> ToColumnPath(IDataStorage storage, Trait trait, params Trait[] traits)
		{
			// The traits are turned into a path string and looked up again through storage, so the
			// path holds the stored Trait objects rather than the ones passed in.
			return ToColumnPath(traitPathString: FormDataColumnPath.ToTraitPathString(trait: trait, traits: traits), storage: storage);
		}
	}
}
