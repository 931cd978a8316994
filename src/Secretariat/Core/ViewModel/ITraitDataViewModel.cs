/*
 * View model for one trait value that ties the Trait, FormTrait and TraitData to storage, the
 * application and its owning host. It exposes one or more display values, focus, selection and
 * edit flags, an icon, and an input scope for keyboard configuration. Number pad keys go through
 * HandleNumPadKey, which returns a bool; Save is asynchronous, and IsValid reports validity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public interface ITraitDataViewModel
    {
        bool IsFocused { get; set; }

        bool ReadOnly { get; set; }

        bool IsMultiline { get; }

        string InputScopeName { get; }

        /// <summary>
        /// Nullable, so the input scope may be left unset.
        /// </summary>
        InputScope? InputScope { get; set; }

        Trait Trait { get; }

        FormTrait FormTrait { get; }

        TraitData TraitData { get; }

        IDataStorage Storage { get; }

        IApplication App { get; }

        string DisplayValue { get; set; }

        ITraitDataHost Parent { get; }

        ILogger Logger { get; }

        AppIcon TraitIcon { get; set; }

        bool HasIcon { get; }

        bool AllowRawEdit { get; set; }

        bool PreventDirectEdit { get; set; }

        IReadOnlyList<TraitDataDisplayValue> DisplayValues { get; }

        bool IsSelected { get; }

        bool HandleNumPadKey(NumPadKey key);

        Task Save();

        bool IsValid { get; }
    }
}
