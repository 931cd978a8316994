/*
 * Editor for a Trait and its FormTrait that exposes edit controls, an error message and storage.
 * It supports cleanup and property-change notification, and callers use InvalidateCommands to
 * re-evaluate command state.
 */
using Mvvm.Core;
using System.Collections.Generic;
using System.ComponentModel;
using Secretariat.Core.Model;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
    public interface IFormTraitEditor : ICleanup, INotifyPropertyChanged
    {
        Trait Trait { get; }

        FormTrait FormTrait { get; }

        IEnumerable<EditControlViewModel> EditControls { get; }

        void InvalidateCommands();

        string ErrorMessage { get; }

        IDataStorage Storage { get; }
    }
}
