/*
 * Defines one app's built-in traits and links each of them to the forms it appears on. The
 * InitReserved overloads pass a trait, a shared container list and a reserved id to
 * ReservedDatabase.InitReserved. They then call InitFormTrait once per form, which builds a
 * FormTrait from the trait and form and hands it to ReservedDatabase under a key that combines the
 * form's ReservedName with the trait's id. IxriVanTraits is itself the container: its constructor
 * builds its forms, creates every trait in turn while passing itself as the list, and then
 * publishes itself through the static IxriVan property. The ToDisplayTypeName overloads are
 * separate and map a DataType plus a numeric ValueType to a user-facing label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Secretariat.Core.Logs;
using Secretariat.Core.SecretAttributes;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Methods for defining an app's reserved traits and related reserved forms
    /// </summary>
    public static class ReservedTraits
    {
        /// <summary>
        /// The name of the resource to return for "Name" (local name is "Name", but we may want a display value)
        /// </summary>
        public static readonly string NameResource = "Name";

        /// <summary>
        /// Backing field for IxriVan; it stays null until the property is first read, is set
        /// directly, or an IxriVanTraits constructor finishes.
        /// </summary>
        private static IxriVanTraits _ixriVan;

        /// <summary>
        /// The cylefen traits
        /// </summary>
        /// <value>The ixrivan.</value>
        [Obsolete("Avoid using this because you're probably making application dependent code")]
        internal static IxriVanTraits IxriVan
        {
            // Lazily builds the equine trait set on first read. The IxriVanTraits constructor
            // also assigns this property to itself, so any later construction replaces the shared
            // instance.
            get { return _ixriVan ?? (_ixriVan = new IxriVanTraits()); }
            // Setting null makes the next read build a brand new trait set, because the getter
            // only constructs when the field is null.
            set { _ixriVan = value; }
        }

        /// <summary>
        /// Uses a reserved name to create a reserved trait
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataobject"></param>
        /// <param name="container"></param>
        /// <param name="reservedId"></param>
        /// <returns></returns>
        internal static T InitReserved<T>(this T dataobject, IList<DataObject> container, string reservedId, Form form, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, MetaData formTraitMeta = null) where T : Trait
        {
            // The trait goes to ReservedDatabase before InitFormTrait runs, because InitFormTrait
            // throws if the trait's Id is still null. From here on this overload works with the
            // object ReservedDatabase returns, not with the argument.
            var reserved = ReservedDatabase.InitReserved(dataobject, container, reservedId);
            // Links exactly one form. The (trait, FormTrait) pair that comes back is discarded,
            // and formTraitMeta reaches only this form's FormTrait.
            InitFormTrait(reserved, container, reservedId, form, sortOrder, isSummaryItem, isRequired, groupNumber, formTraitMeta);
            return reserved;
        }

        /// <summary>
        /// Initializes a form trait, and adds to the streams meta data
        /// </summary>
        /// <param name="trait">Trait.</param>
        /// <param name="container">Container.</param>
        /// <param name="reservedId">Reserved identifier.</param>
        /// <param name="form">Form.</param>
        /// <param name="sortOrder">Sort order.</param>
        /// <param name="isSummaryItem">If set to <c>true</c> is summary item.</param>
        /// <param name="isRequired">If set to <c>true</c> is required.</param>
        /// <param name="groupNumber">Group number.</param>
        /// <param name="formTraitMeta">Form trait meta.</param>
        internal static (Trait, FormTrait) InitFormTrait(this Trait trait, IList<DataObject> container, string reservedId, Form form, int? sortOrder, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, MetaData formTraitMeta = null)
        {
            // Both checks run before anything is built or registered, so a failure here leaves the
            // container unchanged by this call. Every InitReserved overload sends the trait to
            // ReservedDatabase first and only then reaches this line.
            if (trait.Id == null) throw new InvalidOperationException("Trait must be initialized before the FormTrait can be");
            // The form's Id must already be set as well. IxriVanTraits meets this by building all
            // of its forms before it creates any trait.
            if (form.Id == null) throw new InvalidOperationException("Form ID must be initialized before FormTrait conversion can be made");

            // The options pass straight through. With the defaults, the FormTrait is neither a
            // summary item nor required, has no group number and carries no extra metadata;
            // sortOrder itself may be null.
            var dataObject = ReservedFormTrait.ToFormTrait(trait, form, sortOrder, isSummaryItem, isRequired, groupNumber, formTraitMeta);
            // The key is the form's ReservedName and the trait's reserved id joined by an
            // underscore. For example, a form whose ReservedName is "Contact" paired with
            // reservedId "Email" gives "Contact_Email". One trait therefore gets a distinct key on
            // every form it is linked to.
            var reserved = ReservedDatabase.InitReserved(dataObject, container, $"{form.ReservedName}_{reservedId}");
            // Returns the trait unchanged next to the registered FormTrait, so callers can chain
            // further InitFormTrait calls through Item1, as AnimalExamined does below.
            return (trait, reserved);
        }

        /// <summary>
        /// Will convert the trait dataobject into multiple <see cref="FormTrait"/> traits, one for each form specified
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataobject"></param>
        /// <param name="container"></param>
        /// <param name="reservedId"></param>
        /// <param name="forms"></param>
        /// <returns></returns>
        internal static T InitReserved<T>(this T dataobject, IList<DataObject> container, string reservedId, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, params Form[] forms) where T : Trait
        {
            // Unlike the single-form overload, this one ignores what ReservedDatabase returns and
            // keeps working with the object it was given, which is also the return value.
            ReservedDatabase.InitReserved(dataobject, container, reservedId);
            // Every form receives the same sortOrder, summary, required and group settings, and no
            // form-specific metadata. An empty forms array registers only the trait and creates no
            // FormTrait.
            foreach (var f in forms)
                InitFormTrait(dataobject, container, reservedId, f, sortOrder, isSummaryItem, isRequired, groupNumber);

            return dataobject;
        }

        /// <summary>
        /// Will convert the trait dataobject into multiple <see cref="FormTrait"/> traits, one for each rsvd form specified.
        /// This version can be used when also passing in unique metadata for each form
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataobject"></param>
        /// <param name="container"></param>
        /// <param name="reservedId"></param>
        /// <param name="formData"></param>
        /// <returns></returns>
        internal static T InitReserved<T>(this T dataobject, IList<DataObject> container, string reservedId, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, params (Form form, MetaData data)[] formData) where T : Trait
        {
            // Same flow as the Form[] overload, except that each form carries its own MetaData.
            ReservedDatabase.InitReserved(dataobject, container, reservedId);
            // Each tuple's MetaData goes only to that form's FormTrait. For example, (A, m1) and
            // (B, m2) yield two FormTraits, the first built with m1 and the second with m2, while
            // sortOrder and the flags stay shared.
            foreach (var f in formData)
                InitFormTrait(dataobject, container, reservedId, f.form, sortOrder, isSummaryItem, isRequired, groupNumber, f.data);

            return dataobject;
        }

        /// <summary>
        /// Will convert the trait dataobject into multiple <see cref="FormTrait"/> traits, one for each rsvd form specified
        /// Also adds meta data to the trait for the form
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataobject"></param>
        /// <param name="container"></param>
        /// <param name="reservedId"></param>
        /// <param name="forms"></param>
        /// <returns></returns>
        internal static T InitReserved<T>(this T dataobject, IList<DataObject> container, string reservedId, Form[] forms, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, MetaData formTraitMeta = null) where T : Trait
        {
            // Here the forms array is a normal parameter placed before the options, so callers can
            // also pass one formTraitMeta that applies to all of the forms.
            ReservedDatabase.InitReserved(dataobject, container, reservedId);
            // The same formTraitMeta instance is handed to every form's FormTrait. A null forms
            // array makes the foreach throw NullReferenceException after the trait has already
            // been sent to ReservedDatabase.
            foreach (var f in forms)
                InitFormTrait(dataobject, container, reservedId, f, sortOrder, isSummaryItem, isRequired, groupNumber, formTraitMeta);

            return dataobject;
        }

        /// <summary>
        /// Gets a a human-readable type name to display the user
        /// </summary>
        /// <param name="trait">Trait.</param>
        public static string ToDisplayTypeName(this Trait trait)
        {
            // Dispatches on the trait's DataType and passes its nullable ValueType through
            // unchanged.
            return ToDisplayTypeName(trait.DataType, trait.ValueType);
        }

        /// <summary>
        /// Converts a <see cref="DataType"></see> and string variant to a nice display name
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="valueType"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static string ToDisplayTypeName(this DataType dataType, int? valueType)
        {
            // A null valueType is treated as 0 before the cast. For example, DataType.Number with
            // a null ValueType becomes (NumberValueTypes)0, which is then named by the
            // NumberValueTypes overload.
            switch (dataType)
            {
                case DataType.String:
                    // The String overload never throws: a value it does not recognise is turned
                    // into a fallback label instead.
                    return ((StringValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.Number:
                    return ((NumberValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.Decimal:
                    // The Decimal overload also never throws, because any value it does not list
                    // falls back to "Decimal".
                    return ((DecimalValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.Bool:
                    // The Bool overload accepts only Default and throws for every other value.
                    return ((BoolValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.DateTime:
                    return ((DateValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.Form:
                    return ((FormValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.FormData:
                    return ((FormDataValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.TraitGroup:
                    // The TraitGroup overload ignores the value and always returns the same label.
                    return ((TraitGroupValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                case DataType.Blob:
                    return ((BlobValueTypes)(valueType ?? 0)).ToDisplayTypeName();
                default:
                    // Reached for any DataType not listed above. The exception carries no
                    // parameter name or value.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Converts a <see cref="BlobValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this BlobValueTypes type)
        {
            // Only Default and Attachment have labels; any other value, including one cast from an
            // out-of-range int, throws.
            switch (type)
            {
                case BlobValueTypes.Default:
                    return "Blob";
                case BlobValueTypes.Attachment:
                    return "Attachment";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Converts a <see cref="TraitGroupValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string ToDisplayTypeName(this TraitGroupValueTypes type)
        {
            // The parameter is never read, so every TraitGroupValueTypes value, known or not,
            // gives "Trait Group".
            return "Trait Group";
        }

        /// <summary>
        /// Converts a <see cref="BoolValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string ToDisplayTypeName(this BoolValueTypes type)
        {
            // There is a single accepted value, so an if statement stands in for a switch.
            if (type == BoolValueTypes.Default)
                return "Bool (Yes/No)";
            throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }

        /// <summary>
        /// Converts a <see cref="DecimalValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string ToDisplayTypeName(this DecimalValueTypes type)
        {
            // List gets its own label. Default and every other value share "Decimal", so this
            // overload cannot fail.
            switch (type)
            {
                case DecimalValueTypes.Default:
                    return "Decimal";
                case DecimalValueTypes.List:
                    return "Decimal List";
                default:
                    return "Decimal";
            }
        }

        /// <summary>
        /// Converts a <see cref="FormDataValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this FormDataValueTypes type)
        {
            // A FormData trait points at other form data, so both of its variants are labelled as
            // relationships. Anything other than Default or List throws.
            switch (type)
            {
                case FormDataValueTypes.Default:
                    return "Relationship";
                case FormDataValueTypes.List:
                    return "Relationship (multiple)";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Converts a <see cref="FormValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this FormValueTypes type)
        {
            // Three labelled variants. Catalog is named on its own rather than as a kind of list.
            switch (type)
            {
                case FormValueTypes.Default:
                    return "Form";
                case FormValueTypes.List:
                    return "Forms";
                case FormValueTypes.Catalog:
                    return "Catalog";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Converts a <see cref="DateValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this DateValueTypes type)
        {
            // Seven labelled date variants. Any other value, for example an int stored in
            // ValueType that matches none of them, throws ArgumentOutOfRangeException.
            switch (type)
            {
                case DateValueTypes.Default:
                    return "Date";
                case DateValueTypes.List:
                    return "Date List";
                case DateValueTypes.DatePicker:
                    return "Date Picker";
                case DateValueTypes.DateRange:
                    return "Date Range";
                case DateValueTypes.Timespan:
                    return "Timespan";
                case DateValueTypes.Stopwatch:
                    return "Stopwatch";
                case DateValueTypes.Alarm:
                    return "Alarm";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Converts a <see cref="NumberValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this NumberValueTypes type)
        {
            // Slider and Rating are number variants that get their own labels. Anything other than
            // the four listed values throws.
            switch (type)
            {
                case NumberValueTypes.Default:
                    return "Number";
                case NumberValueTypes.Slider:
                    return "Numeric Slider";
                case NumberValueTypes.Rating:
                    return "Rating";
                case NumberValueTypes.List:
                    return "Numeric List";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Converts a <see cref="StringValueTypes" /> type into a human-readable name
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException">type - null</exception>
        public static string ToDisplayTypeName(this StringValueTypes type)
        {
            // Has the most variants of the value-type overloads. Unlike most of its siblings, it
            // returns a fallback label instead of throwing for an unlisted value.
            switch (type)
            {
                case StringValueTypes.Default:
                    return "Text";
                case StringValueTypes.List:
                    return "Text List";
                case StringValueTypes.ImageAssetLocation:
                    return "Image";
                case StringValueTypes.ImageAssetList:
                    return "Image List";
                case StringValueTypes.FileLocation:
                    return "File";
                case StringValueTypes.PickList:
                    return "Pick List";
                case StringValueTypes.MultiSelectPickList:
                    return "Multi-Select Pick List";
                case StringValueTypes.MultilineText:
                    return "Multiline Text";
                case StringValueTypes.Url:
                    return "URL";
                case StringValueTypes.ReadonlyText:
                    return "Readonly Text";
                case StringValueTypes.Combobox:
                    return "Combobox";
                case StringValueTypes.Checkboxes:
                    return "Checkboxes";
                default:
                    // An unlisted value is formatted through the enum's ToString. An undefined
                    // value such as (StringValueTypes)42 prints as its number, giving "Unknown
                    // String 42".
                    return $"Unknown String {type}";
            }
        }

        /// <summary>
        /// The reserved traits of the equine app
        /// </summary>
        public class IxriVanTraits : List<DataObject>
        {
            /// <summary>
            /// Builds every trait in a fixed sequence and passes this list as the container each
            /// time. Each InitReserved call returns the trait, which is stored in its get-only
            /// property. Form Ids are read while traits are created, so the forms must exist first.
            /// </summary>
            public IxriVanTraits()
            {
                // Must run first: InitFormTrait throws unless each form's Id is set, and several
                // traits below copy Forms.Animal.Id, Forms.Contact.Id and similar ids into their
                // metadata.
                Forms = new ReservedForms.IxriVanForms();

                // Forms.ExamForms is passed as the forms argument, so this call takes the overload
                // with the Form[] parameter first. Sort order 0 and summary true put the exam date
                // first; the trailing null is the shared formTraitMeta. New entries default to
                // today and may lie in the future.
                ExamDate = new Trait
                {
                    Name = "Exam Date",
                    Description = "The date the exam was performed",
                    DataType = DataType.DateTime,
                    Searchable = true,
                    MetaData = ReservedMetaData.AddInputScope(ReservedMetaData.AddDateMetaData(new MetaData(), new DateTraitMetaData
                    {
                        AllowFutureDate = true,
                        PreventPastDate = false,
                        DefaultDateType = DateTraitDefaultType.Today
                    }), InputScope.Date)
                }.InitReserved(this, "ExamDate", Forms.ExamForms, 0, true, false, null, null);

                // Passing a single Form selects the first InitReserved overload. On PregnancyExam
                // this trait takes sort order 3, after GestationLength (1) and VesicleSize (2).
                Heartbeat = new Trait
                {
                    Name = "Heartbeat",
                    Abbreviation = "Hb",
                    DataType = DataType.Bool,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "No", "Yes" })
                }.InitReserved(this, "Heartbeat", Forms.PregnancyExam, 3, false, false, null, null);

                // A number trait limited by the shared TwoDigitMetaData range of 0 to 99.
                VesicleSize = new Trait
                {
                    Name = "Vesicle Size",
                    Abbreviation = "Vs",
                    DataType = DataType.Number,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), TwoDigitMetaData)
                }.InitReserved(this, "VesicleSize", Forms.PregnancyExam, 2, false, false, null, null);

                // A DateRange-valued date trait whose value comes from the function behind
                // GestationLengthFunctionId, wrapped in date metadata and a date input scope.
                // MinDate is computed when the constructor runs: January 1 of the year before
                // DateTime.Now's year, at zero offset. The bound therefore moves forward whenever
                // the set is rebuilt in a later year.
                GestationLength = new Trait
                {
                    Name = "Gestation length",
                    Description = "Gestation length in days from last ovulation date",
                    Abbreviation = "Gl",
                    DataType = DataType.DateTime,
                    ValueType = (int)DateValueTypes.DateRange,
                    MetaData = ReservedMetaData.AddComputedFromFunctionId(ReservedMetaData.AddInputScope(ReservedMetaData.AddDateMetaData(new MetaData(), new DateTraitMetaData
                    {
                        AllowFutureDate = false,
                        MinDate = new DateTimeOffset(DateTime.Now.Year - 1, 1, 1, 0, 0, 0, TimeSpan.Zero),
                        MaxDate = DateTimeOffset.MaxValue
                    }), InputScope.Date), ComputedFromFunctionIds.GestationLengthFunctionId)
                }.InitReserved(this, "GestationLength", Forms.PregnancyExam, 1, false, false, null, null);

                // Uses the params Form[] overload with the ExamForms array passed directly, so
                // every exam form gets Notes at sort order 99 with no form-specific metadata.
                Notes = new Trait
                {
                    Name = "Notes",
                    DataType = DataType.String,
                    ValueType = (int)StringValueTypes.MultilineText
                }.InitReserved(this, "Notes", 99, false, false, null, Forms.ExamForms);

                // A list of up to two-digit numbers, with OvaryMeasurementCustomKeys added on top
                // of the numeric range. Sort order 1 on ReproExam places it after AnimalExamined
                // (0).
                LeftOvaryMeasurement = new Trait
                {
                    Name = "L Ovary",
                    Abbreviation = "Lo",
                    Description = "Left Ovary Measurements (mm)",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.List,
                    MetaData = ReservedMetaData.AddCustomNumericKeys(ReservedMetaData.AddNumericMetaData(new MetaData(), TwoDigitMetaData), OvaryMeasurementCustomKeys)
                }.InitReserved(this, "LeftOvaryMeasurement", Forms.ReproExam, 1, false, false, null, null);

                // The same metadata as LeftOvaryMeasurement under its own reserved id, at sort
                // order 2 on ReproExam.
                RightOvaryMeasurement = new Trait
                {
                    Name = "R Ovary",
                    Abbreviation = "Ro",
                    Description = "Right Ovary Measurements (mm)",
                    ValueType = (int)NumberValueTypes.List,
                    DataType = DataType.Number,
                    MetaData = ReservedMetaData.AddCustomNumericKeys(ReservedMetaData.AddNumericMetaData(new MetaData(), TwoDigitMetaData), OvaryMeasurementCustomKeys)
                }.InitReserved(this, "RightOvaryMeasurement", Forms.ReproExam, 2, false, false, null, null);

                // One of four yes/no traits that share the same two selectable values. Together
                // they occupy sort orders 8 to 11 on ReproExam.
                Ovulation = new Trait
                {
                    Name = "Ovulation",
                    Description = "Yes if follicle is absent or CL is present",
                    Abbreviation = "Ov",
                    DataType = DataType.Bool,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "No", "Yes" })
                }.InitReserved(this, "Ovulation", Forms.ReproExam, 8, false, false, null, null);

                Bred = new Trait
                {
                    Name = "Bred",
                    Abbreviation = "Br",
                    Description = "Yes on date of insemination",
                    DataType = DataType.Bool,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "No", "Yes" })
                }.InitReserved(this, "Bred", Forms.ReproExam, 9, false, false, null, null);

                Pregnant = new Trait
                {
                    Name = "Pregnant",
                    Abbreviation = "Pg",
                    Description = "Yes on date of confirmed pregnant",
                    DataType = DataType.Bool,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "No", "Yes" })
                }.InitReserved(this, "Pregnant", Forms.ReproExam, 10, false, false, null, null);

                EmTransf = new Trait
                {
                    Name = "Em Transfer",
                    Abbreviation = "Et",
                    Description = "Successful recovery or transfer of an embryo",
                    DataType = DataType.Bool,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "No", "Yes" })
                }.InitReserved(this, "EmTransf", Forms.ReproExam, 11, false, false, null, null);

                // Fluid, Edema and Cervix are Rating numbers bounded by the shared FourValueRating
                // (0 to 4). They sit at ReproExam sort orders 7, 6 and 5.
                Fluid = new Trait
                {
                    Name = "Fluid",
                    Description = "Presence of hyperechoic images (0-4)",
                    Abbreviation = "Fl",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.Rating,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), FourValueRating)
                }.InitReserved(this, "Fluid", Forms.ReproExam, 7, false, false, null, null);

                Edema = new Trait
                {
                    Name = "Edema",
                    Abbreviation = "Ed",
                    Description = "Visual uterine folds (0-4)",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.Rating,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), FourValueRating)
                }.InitReserved(this, "Edema", Forms.ReproExam, 6, false, false, null, null);

                Cervix = new Trait
                {
                    Name = "Cervix",
                    Abbreviation = "Cx",
                    Description = "Softness rating of the cervix (0-4)",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.Rating,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), FourValueRating)
                }.InitReserved(this, "Cervix", Forms.ReproExam, 5, false, false, null, null);

                // Both cyst traits use the two-digit list range without the ovary custom keys.
                // They take ReproExam sort orders 4 and 3.
                RightCyst = new Trait
                {
                    Name = "R Cyst",
                    Abbreviation = "Rct",
                    Description = "Right uterine cyst measurements",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.List,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), TwoDigitMetaData)
                }.InitReserved(this, "RightCyst", Forms.ReproExam, 4, false, false, null, null);

                LeftCyst = new Trait
                {
                    Name = "L Cyst",
                    Abbreviation = "Lct",
                    Description = "Left uterine cyst measurements",
                    DataType = DataType.Number,
                    ValueType = (int)NumberValueTypes.List,
                    MetaData = ReservedMetaData.AddNumericMetaData(new MetaData(), TwoDigitMetaData)
                }.InitReserved(this, "LeftCyst", Forms.ReproExam, 3, false, false, null, null);

                // Kept in a local because it is attached to a second form on the next statement.
                // Its trait metadata names an ultrasound data source and an icon. The last
                // argument is per-form metadata marking the FormTrait display-frozen, and
                // int.MaxValue is the highest possible sort order.
                var ultrasoundImages = new Trait
                {
                    Name = "Images",
                    Description = "Images received from the 4VetJ Ultrasound device",
                    Abbreviation = "img",
                    DataType = DataType.String,
                    ValueType = (int)StringValueTypes.ImageAssetList,
                    MetaData = ReservedMetaData.AddIcon(ReservedMetaData.AddDataSource(new MetaData(), TraitDatasource.ZenbeviaUltrasound), AppIcon.Probe)
                }.InitReserved(this, "UltrasoundImages", Forms.ReproExam, int.MaxValue, false, false, null, ReservedMetaData.AddDisplayFrozen(new MetaData(), true));
                // Links the already registered trait to PregnancyExam under the same reserved id,
                // so its key uses PregnancyExam's ReservedName. Its frozen-display metadata is a
                // new MetaData instance rather than the one given to ReproExam, and Item1 gives
                // back the trait itself for the property.
                UltrasoundImages = ultrasoundImages.InitFormTrait(this, "UltrasoundImages", Forms.PregnancyExam, int.MaxValue, false, false, null, ReservedMetaData.AddDisplayFrozen(new MetaData(), true)).Item1;

                // On the general Exam form the trait's own metadata points at the Animal form. It
                // is a summary item and is required at sort order 0.
                var animalExamined = new Trait
                {
                    Name = "Animal",
                    Description = "The animal being examined",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormId(new MetaData(), Forms.Animal.Id)
                }.InitReserved(this, "AnimalExamined", Forms.Exam, 0, true, true, null, null);
                // Adds the repro and pregnancy exam FormTraits by chaining through Item1. Each
                // gets its own metadata carrying the Mare form id and the name override "Mare",
                // while the trait keeps its Animal form id.
                AnimalExamined = animalExamined
                    .InitFormTrait(this, "AnimalExamined", Forms.ReproExam, 0, true, true, null, ReservedMetaData.AddNameOverride(ReservedMetaData.AddFormId(new MetaData(), Forms.Mare.Id), "Mare")).Item1
                    .InitFormTrait(this, "AnimalExamined", Forms.PregnancyExam, 0, true, true, null, ReservedMetaData.AddNameOverride(ReservedMetaData.AddFormId(new MetaData(), Forms.Mare.Id), "Mare")).Item1;

                // Placed on the Mare form as a summary item with the highest possible sort order.
                // Its metadata refers to the Stallion form's Id.
                BreedStallion = new Trait
                {
                    Name = "Stallion",
                    Description = "The current stallion used for breeding",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormId(new MetaData(), Forms.Stallion.Id)
                }.InitReserved(this, "BreedStallion", Forms.Mare, int.MaxValue, true, false, null, null);

                // Uses NameResource as its Name, as AnimalName does, so both display under the
                // "Name" resource. It is searchable, required and first on the Location form.
                LocationName = new Trait
                {
                    Name = NameResource,
                    Searchable = true,
                    Description = "The location's name",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddIcon(new MetaData(), AppIcon.Location)
                }.InitReserved(this, "LocationName", Forms.Location, 0, true, true, null, null);

                // Links a location to a Contact form entry and is shown with the person icon at
                // sort order 2.
                LocationContactInfo = new Trait
                {
                    Name = "Contact",
                    Description = "The contact information for this location",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddIcon(ReservedMetaData.AddFormId(new MetaData(), Forms.Contact.Id), AppIcon.Person)
                }.InitReserved(this, "LocationContactInfo", Forms.Location, 2, true, true, null, null);

                // The params Form[] overload puts the name on every form in AnimalForms as a
                // required summary item at sort order 0.
                AnimalName = new Trait
                {
                    Name = NameResource,
                    Description = "The primary name of the animal",
                    Searchable = true,
                    DataType = DataType.String
                }.InitReserved(this, "AnimalName", 0, true, true, null, Forms.AnimalForms);

                // Shares the Contact form id and person icon with LocationContactInfo and is
                // required on every animal form.
                PrimaryContact = new Trait
                {
                    Name = "Primary Contact",
                    Description = "The primary contact for the animal (owner)",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddIcon(ReservedMetaData.AddFormId(new MetaData(), Forms.Contact.Id), AppIcon.Person)
                }.InitReserved(this, "PrimaryContact", 2, true, true, null, Forms.AnimalForms);

                // MaxDate is taken from DateTime.Today when the constructor runs, with the local
                // offset. It stays fixed for the life of this instance and does not advance at
                // midnight. DisplayAsTimeAgo is set for showing the value.
                Birthdate = new Trait
                {
                    Name = "Birth date",
                    Description = "Animal birth date",
                    DataType = DataType.DateTime,
                    MetaData = ReservedMetaData.AddInputScope(ReservedMetaData.AddDateMetaData(new MetaData(), new DateTraitMetaData
                    {
                        AllowFutureDate = false,
                        PreventPastDate = false,
                        MinDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero),
                        MaxDate = new DateTimeOffset(DateTime.Today),
                        DisplayAsTimeAgo = true
                    }), InputScope.Date)
                }.InitReserved(this, "Birthdate", 4, false, false, null, Forms.AnimalForms);

                // A searchable list of extra names. It and SecondaryContacts both use sort order 5
                // on the animal forms.
                SecondaryNames = new Trait
                {
                    Name = "Secondary Names",
                    Description = "Optional secondary names/ids for the animal",
                    DataType = DataType.String,
                    ValueType = (int)StringValueTypes.List,
                    Searchable = true
                }.InitReserved(this, "SecondaryNames", 5, false, false, null, Forms.AnimalForms);

                SecondaryContacts = new Trait
                {
                    Name = "Secondary Contact",
                    Description = "Optional secondary contact info for the animal",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormId(new MetaData(), Forms.Contact.Id)
                }.InitReserved(this, "SecondaryContacts", 5, false, false, null, Forms.AnimalForms);

                // Sort order 1 and summary true put the location right after the name on every
                // animal form; it is not required.
                AnimalLocation = new Trait
                {
                    Name = "Location",
                    Description = "The animal's location",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormId(new MetaData(), Forms.Location.Id)
                }.InitReserved(this, "AnimalLocation", 1, true, false, null, Forms.AnimalForms);

                // FirstName and LastName share group number 1 on the Contact form, and only
                // FirstName is required.
                FirstName = new Trait
                {
                    Name = "First Name",
                    Description = "The first name of the contact",
                    DataType = DataType.String,
                    Searchable = true
                }.InitReserved(this, "FirstName", Forms.Contact, 0, true, true, 1, null);

                LastName = new Trait
                {
                    Name = "Last Name",
                    Description = "The last name of the contact",
                    DataType = DataType.String,
                    Searchable = true
                }.InitReserved(this, "LastName", Forms.Contact, 1, true, false, 1, null);

                // Email and Phone pair an icon with an input scope suited to that kind of entry,
                // at Contact sort orders 2 and 3.
                Email = new Trait
                {
                    Name = "Email",
                    Description = "E-mail Address",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(ReservedMetaData.AddIcon(new MetaData(), AppIcon.Email), InputScope.EmailSmtpAddress)
                }.InitReserved(this, "Email", Forms.Contact, 2, true, false, null, null);

                Phone = new Trait
                {
                    Name = "Phone",
                    Description = "Phone number",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(ReservedMetaData.AddIcon(new MetaData(), AppIcon.Phone), InputScope.TelephoneNumber)
                }.InitReserved(this, "Phone", Forms.Contact, 3, true, false, null, null);

                // Street, City, State and Zip share group number 4 and take Contact sort orders 4
                // to 7; each sets a matching address input scope.
                AddressStreet = new Trait
                {
                    Name = "Street",
                    Description = "The street address",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(new MetaData(), InputScope.AddressStreet)
                }.InitReserved(this, "AddressStreet", Forms.Contact, 4, false, false, 4, null);

                City = new Trait
                {
                    Name = "City",
                    Description = "City",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(new MetaData(), InputScope.AddressCity)
                }.InitReserved(this, "City", Forms.Contact, 5, false, false, 4, null);

                State = new Trait
                {
                    Name = "State",
                    Description = "State/Province/Region",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(new MetaData(), InputScope.AddressStateOrProvince)
                }.InitReserved(this, "State", Forms.Contact, 6, false, false, 4, null);

                Zip = new Trait
                {
                    Name = "Zip",
                    Description = "Zip/Postal Code",
                    DataType = DataType.String,
                    MetaData = ReservedMetaData.AddInputScope(new MetaData(), InputScope.PostalCode)
                }.InitReserved(this, "Zip", Forms.Contact, 7, false, false, 4, null);

                // PreventPastDate is true here, unlike the other date traits, and MinDate is a
                // fixed literal. The date is required and is the event's first summary field.
                EventDate = new Trait
                {
                    Name = "Scheduled Date",
                    Description = "The scheduled date for the event",
                    DataType = DataType.DateTime,
                    Searchable = true,
                    MetaData = ReservedMetaData.AddInputScope(ReservedMetaData.AddDateMetaData(new MetaData(), new DateTraitMetaData
                    {
                        AllowFutureDate = true,
                        PreventPastDate = true,
                        MinDate = new DateTimeOffset(2017, 1, 1, 0, 0, 0, TimeSpan.Zero),
                        MaxDate = DateTimeOffset.MaxValue
                    }), InputScope.Date)
                }.InitReserved(this, "EventDate", Forms.Event, 0, true, true, null, null);

                // A searchable pick list whose choices are the six strings given in the metadata.
                EventReason = new Trait
                {
                    Name = "Reason",
                    Description = "Reason for the next event",
                    DataType = DataType.String,
                    ValueType = (int)StringValueTypes.PickList,
                    MetaData = ReservedMetaData.AddSelectableValues(new MetaData(), new[] { "Embryo flush", "Ultrasound control", "AI - Shipped Semen", "Preg Check", "Twins", "Caslicks" }),
                    Searchable = true
                }.InitReserved(this, "EventReason", Forms.Event, 1, true, false, null, null);

                // Required but not a summary item. It uses the Animal form id, so it is not
                // narrowed to mares the way the exam forms narrow AnimalExamined.
                EventAnimal = new Trait
                {
                    Name = "Animal",
                    Description = "The animal associated with this event",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormId(new MetaData(), Forms.Animal.Id)
                }.InitReserved(this, "EventAnimal", Forms.Event, 4, false, true, null, null);

                // Mirrors Notes under a different reserved id, so the Event form's FormTrait key
                // differs from the exam forms' keys.
                EventNotes = new Trait
                {
                    Name = "Notes",
                    DataType = DataType.String,
                    ValueType = (int)StringValueTypes.MultilineText
                }.InitReserved(this, "EventNotes", Forms.Event, 99, false, false, null, null);

                // A FormData trait whose metadata carries both the Event form's Id and its
                // ReservedName, with NewFormDataOnly set. It is attached to every exam form at
                // sort order 20.
                NextEvent = new Trait
                {
                    Name = "Next Event",
                    Description = "Schedule a follow up event",
                    DataType = DataType.FormData,
                    MetaData = ReservedMetaData.AddFormTraitMetadata(new MetaData(), new FormDataTraitMetaData
                    {
                        FormId = Forms.Event.Id,
                        ReservedFormName = Forms.Event.ReservedName,
                        NewFormDataOnly = true
                    })
                }.InitReserved(this, "NextEvent", 20, false, false, null, Forms.ExamForms);

                // Runs last, so the shared instance is replaced only after every trait and
                // FormTrait above has been created. If any step throws, IxriVan keeps whatever it
                // held before.
                IxriVan = this;
            }

            /// <summary>
            /// Assigned once at the start of the constructor; every trait's form links and form-id
            /// metadata are read from it.
            /// </summary>
            internal ReservedForms.IxriVanForms Forms { get; }

            public Trait FirstName { get; }
            public Trait LastName { get; }
            public Trait Email { get; }
            public Trait Phone { get; }
            public Trait AddressStreet { get; }
            public Trait City { get; }
            public Trait State { get; }
            public Trait Zip { get; }
            public Trait EventReason { get; }
            public Trait EventDate { get; }
            public Trait EventAnimal { get; }
            public Trait EventNotes { get; }
            public Trait NextEvent { get; }
            public Trait AnimalName { get; }
            public Trait AnimalLocation { get; }
            public Trait PrimaryContact { get; }
            public Trait SecondaryContacts { get; }
            public Trait SecondaryNames { get; }
            public Trait Birthdate { get; }
            public Trait LocationContactInfo { get; }
            public Trait LocationName { get; }
            public Trait BreedStallion { get; }
            public Trait AnimalExamined { get; }
            public Trait UltrasoundImages { get; }
            public Trait LeftOvaryMeasurement { get; }
            public Trait RightOvaryMeasurement { get; }
            public Trait LeftCyst { get; }
            public Trait RightCyst { get; }
            public Trait Cervix { get; }
            public Trait Edema { get; }
            public Trait Fluid { get; }
            public Trait Ovulation { get; }
            public Trait Bred { get; }
            public Trait Pregnant { get; }
            public Trait EmTransf { get; }
            public Trait Notes { get; }
            public Trait ExamDate { get; }
            public Trait GestationLength { get; }
            public Trait VesicleSize { get; }
            public Trait Heartbeat { get; }

            /// <summary>
            /// Declared before OvaryMeasurementCustomKeys on purpose. Static initializers run in
            /// textual order, and that array reads MSF as a DisplayKey.
            /// </summary>
            public static readonly string MSF = "MSF";

            /// <summary>
            /// A single static instance, passed as-is to every trait with a 0 to 99 numeric range:
            /// VesicleSize, both ovary measurements and both cysts.
            /// </summary>
            public static NumericTraitMetaData TwoDigitMetaData { get; } = new NumericTraitMetaData { MinValue = 0L, MaxValue = 99L };

            /// <summary>
            /// Likewise shared, by Fluid, Edema and Cervix, for their 0 to 4 rating range.
            /// </summary>
            public static NumericTraitMetaData FourValueRating { get; } = new NumericTraitMetaData { MinValue = 0L, MaxValue = 4L };

            /// <summary>
            /// Two custom numeric keys shared by both ovary measurement traits: an Alias key
            /// showing MSF for NumericAlias -1, and an Append key adding " CL" for NumericAlias 1.
            /// </summary>
            public static CustomNumericKey[] OvaryMeasurementCustomKeys { get; } = new[]
            {
                new CustomNumericKey { Action = KeyAction.Alias, DisplayKey = MSF, NumericAlias = -1 },
                new CustomNumericKey { Action = KeyAction.Append, DisplayKey = " CL", NumericAlias = 1 }
            };
        }
    }
}
