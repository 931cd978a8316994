/*
 * View-model for one menu entry, holding its text, description, icon, colour strings, visibility
 * and selection state, each setter raising a change notification through MvvmLight's Set. Choosing
 * the entry goes through SelectedCommand, which is either a command passed in or created on first
 * read to run Select, which calls the Action given at construction. The generic subclass adds a
 * Key and adapts a callback typed on MenuItem<T> to the base Action.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    public class MenuItem<T> : MenuItem, IMenuItem<T>
    {
        public MenuItem(Action<MenuItem<T>> action, T key, string displayName) : this(action, key, displayName, AppIcon.Info)
        {
        }

        /// <summary>
        /// The cast holds because the base Select invokes the action with this, and this is the
        /// MenuItem&lt;T&gt; being built.
        /// </summary>
        public MenuItem(Action<MenuItem<T>> action, T key, string displayName, AppIcon icon) : base(i => action.Invoke((MenuItem<T>) i), displayName, icon)
        {
            Key = key;
        }

        public T Key { get; }
    }

    public class MenuItem : ViewModelBase, IMenuItem
    {
        /// <summary>
        /// Colours are hex strings; this is the normal colour, and the pressed and roll-over
        /// colours below have their own defaults.
        /// </summary>
        public const string DefaultColor = "#318CBC";
        private string _description;
        private AppIcon _icon;
        private bool _isSelected;
        private ICommand _selectedCommand;
        private string _text;
        private RelayCommand _moreOptionsCommand;
        private string _color = DefaultColor;
        private string _pressedColor = "#0E6FA2";
        private string _rollOverColor = "#42BAE3";
        private bool _isVisible = true;

        /// <summary>
        /// Only this constructor and the ones chaining to it set Action; the command-based one
        /// below leaves it null.
        /// </summary>
        public MenuItem(Action<MenuItem> action, string displayName, AppIcon icon)
        {
            Action = action;
            Text = displayName;
            Icon = icon;
        }

        /// <summary>
        /// The given command is stored directly, so SelectedCommand returns it and never wraps
        /// Select.
        /// </summary>
        public MenuItem(string displayName, AppIcon icon, ICommand command)
        {
            _selectedCommand = command;
            Text = displayName;
            Icon = icon;
        }

        public MenuItem(Action<MenuItem> action, string text) : this(action, text, AppIcon.Info)
        {
        }

        protected Action<MenuItem> Action { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set => Set(ref _isVisible, value);
        }

        public string RollOverColor
        {
            get => _rollOverColor;
            set => Set(ref _rollOverColor, value);
        }

        public string PressedColor
        {
            get => _pressedColor;
            set => Set(ref _pressedColor, value);
        }

        public string Color
        {
            get => _color;
            set => Set(ref _color, value);
        }

        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        /// <summary>
        /// The RelayCommand is created on the first read and cached, so every later read returns
        /// the same instance.
        /// </summary>
        public ICommand SelectedCommand => _selectedCommand ?? (_selectedCommand = new RelayCommand(Select));

        /// <summary>
        /// The change notification makes bindings fetch the replacement command, since the property
        /// getter alone would not signal it.
        /// </summary>
        public void OverrideSelectCommand(ICommand selectCommand)
        {
            _selectedCommand = selectCommand;
            RaisePropertyChanged(() => SelectedCommand);
        }

        public AppIcon Icon
        {
            get => _icon;
            set => Set(ref _icon, value);
        }

        public string Text
        {
            get => _text;
            set => Set(ref _text, value);
        }

        public virtual bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }


        /// <summary>
        /// Derived, with no field of its own; the MoreOptionsCommand setter raises its
        /// notification.
        /// </summary>
        public bool HasMoreOptions => MoreOptionsCommand != null;

        public RelayCommand MoreOptionsCommand
        {
            get => _moreOptionsCommand;
            set
            {
                // Set returns true only when the value actually changed, so HasMoreOptions is
                // announced only then.
                if (Set(ref _moreOptionsCommand, value))
                {
                    RaisePropertyChanged(() => HasMoreOptions);
                }
            }
        }

        protected virtual void Select()
        {
            Action.Invoke(this);
        }
    }
}
