/*
 * Chooses how a trait's data view model is shown by mapping its runtime type to a view type, then
 * building a DataTemplate whose visual tree is an instance of that view. SelectTemplate asks
 * HasTemplate first and caches each template it builds by item type, so each type is resolved
 * once. Types that get no view, including string, string-list and form-data view models, fall back
 * to the base DataTemplateSelector result. Those fallbacks are not cached, so they are checked
 * again on every call. The public HasTemplate overload lets other code ask whether a view model
 * has a dedicated view without building anything visible.
 */
using GalaSoft.MvvmLight;
using Secretariat.Core.ViewModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Secretariat.WPF.Views
{
    public class TraitDataInputTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The cache key is the exact runtime type, not a base type, so each derived view model
            // gets its own entry.
            if (item != null && _dataTemplateDictionary.ContainsKey(item.GetType()))
                return _dataTemplateDictionary[item.GetType()];

            // A null item matches no case in HasTemplate and reaches the base fallback.
            if (HasTemplate(item, out DataTemplate newTemplate))
            {
                if(item != null)
                    _dataTemplateDictionary.Add(item.GetType(), newTemplate);
                return newTemplate;
            }

            return base.SelectTemplate(item, container);
        }

        public bool HasTemplate(object viewModel)
        {
            return HasTemplate(viewModel, out _);
        }

        /// <summary>
        /// Cases are tried top to bottom and the first type pattern that matches wins, so
        /// reordering them can change the view for a view model that matches more than one case.
        /// Both attachment view models, and both decimal and number view models, share a view. For
        /// example, a RatingTraitDataViewModel yields a template that creates one
        /// RatingTraitDataView per item.
        /// </summary>
        public bool HasTemplate(object viewModel, out DataTemplate template)
        {
            System.Type viewType;

            switch (viewModel)
            {
                // Returning false with a null template marks types that are shown by the base
                // selector result.
                case StringTraitDataViewModel stringTraitViewModel:
                   template = null;
                    return false;
                case StringListTraitDataViewModel stringListTraitViewModel:
                    template = null;
                    return false;
                case DateTimeTraitDataViewModel dateTimeTraitViewModel:
                    viewType = typeof(DateTraitDataView);
                    break;
                case DateRangeTraitDataViewModel dateRangeTraitViewModel:
                    viewType = typeof(DateRangeTraitDataView);
                    break;
                case DecimalTraitDataViewModel decimalTraitViewModel:
                    viewType = typeof(NumberTraitDataView);
                    break;
                case DecimalListTraitDataViewModel decimalListTraitViewModel:
                    viewType = typeof(NumberListTraitDataView);
                    break;
                case BoolTraitDataViewModel boolTraitViewModel:
                    viewType = typeof(BoolTraitDataView);
                    break;
                case FormDataTraitDataViewModel formDataTraitViewModel:
                    template = null;
                    return false;
                case FormTraitDataViewModel formTraitDataViewModel:
                    viewType = typeof(FormTraitDataView);
                    break;
                case NumberTraitDataViewModel numberTraitDataViewModel:
                    viewType = typeof(NumberTraitDataView);
                    break;
                case NumberListTraitDataViewModel numberListTraitDataViewModel:
                    viewType = typeof(NumberListTraitDataView);
                    break;
                case RatingTraitDataViewModel ratingTraitViewModel:
                    viewType = typeof(RatingTraitDataView);
                    break;
                case ZenbeviaUltrasoundTraitDataViewModel zenbeviaUltrasoundTraitDataViewModel:
                    viewType = typeof(ZenbeviaUltrasoundImageTraitDataView);
                    break;
                case AttachmentTraitDataViewModel attachmentTraitDataViewModel:
                    viewType = typeof(AttachmentListTraitDataView);
                    break;
                case MultiSelectTraitDataViewModel multiSelectTraitDataViewModel:
                    viewType = typeof(CheckboxTraitDataView);
                    break;
                case PickListTraitDataViewModel pickListTraitDataViewModel:
                    viewType = typeof(PickListTraitDataView);
                    break;
                case AttachmentListTraitDataViewModel attachmentsListTraitDataViewModel:
                    viewType = typeof(AttachmentListTraitDataView);
                    break;
                default:
                    template = null;
                    return false;
            }

            // The template's data type is the view model's runtime type, and each item it is
            // applied to gets a fresh view created through FrameworkElementFactory.
            template = new DataTemplate(viewModel.GetType())
            {
                VisualTree = new FrameworkElementFactory(viewType)
            };

            return true;
        }

        /// <summary>
        /// Filled only by SelectTemplate, and only for types that have a dedicated view. Entries
        /// are never removed.
        /// </summary>
        private readonly Dictionary<System.Type, DataTemplate> _dataTemplateDictionary = new Dictionary<System.Type, DataTemplate>();
    }
}
