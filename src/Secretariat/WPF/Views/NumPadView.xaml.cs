/*
 * A WPF number pad turns keyboard presses and button clicks into NumPadKey values and sends them
 * to a bound Command. Keyboard input goes through ToNumPadKey and then straight to Command. A
 * button click first raises KeyPressed, and then either executes Command or, when SimulateInput is
 * set, sends an equivalent Windows key press through InputSimulator. DisabledKeys, Custom1Text and
 * Custom2Text all feed InvalidateDisabledKeys, which recomputes IsEnabled on every button in
 * KeypadGrid. While the custom button texts keep their default values, the Custom1 and Custom2
 * buttons act as the No and Yes keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Mvvm.Core;
using Secretariat.Core.ViewModel;
using WindowsInput;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Secretariat.WPF.Views
{
    public partial class NumPadView : UserControl, IView
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
            "Command", typeof(ICommand), typeof(NumPadView), new PropertyMetadata(null));

        /// <summary>
        /// Changing this property moves the collection-change subscription to the new collection.
        /// Later adds and removes in that collection then re-enable or disable buttons without
        /// reassigning the property.
        /// </summary>
        public static readonly DependencyProperty DisabledKeysProperty =
            DependencyProperty.Register("DisabledKeys", typeof(ObservableCollection<NumPadKey>), typeof(NumPadView),
                new PropertyMetadata(null, OnDependencyPropertyChanged));

        /// <summary>
        /// Defaults to false, so button clicks execute Command unless a caller opts into key
        /// simulation.
        /// </summary>
        public static readonly DependencyProperty SimulateInputProperty = DependencyProperty.Register(
            "SimulateInput", typeof(bool), typeof(NumPadView), new PropertyMetadata(false));

        public static readonly DependencyProperty Custom2ForegroundProperty =
            DependencyProperty.Register("Custom2Foreground", typeof(Brush), typeof(NumPadView),
                new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty Custom1ForegroundProperty =
            DependencyProperty.Register("Custom1Foreground", typeof(Brush), typeof(NumPadView),
                new PropertyMetadata(Brushes.White));

        /// <summary>
        /// The default text is significant: IsNoKey compares Custom1Text against this metadata
        /// default, so the Custom1 button counts as No only while the text is unchanged.
        /// </summary>
        public static readonly DependencyProperty Custom1TextProperty = DependencyProperty.Register(
            "Custom1Text", typeof(string), typeof(NumPadView), new PropertyMetadata("no", OnDependencyPropertyChanged));

        /// <summary>
        /// As with Custom1Text, Custom2 counts as Yes only while Custom2Text equals this default. A
        /// change to either text therefore triggers a re-check of which buttons are disabled.
        /// </summary>
        public static readonly DependencyProperty Custom2TextProperty = DependencyProperty.Register(
            "Custom2Text", typeof(string), typeof(NumPadView),
            new PropertyMetadata("yes", OnDependencyPropertyChanged));

        public NumPadView()
        {
            InitializeComponent();
            Loaded += OnLoad;
        }

        public Brush Custom1Foreground
        {
            get => (Brush) GetValue(Custom1ForegroundProperty);
            set => SetValue(Custom1ForegroundProperty, value);
        }

        public Brush Custom2Foreground
        {
            get => (Brush) GetValue(Custom2ForegroundProperty);
            set => SetValue(Custom2ForegroundProperty, value);
        }

        public string Custom1Text
        {
            get => (string) GetValue(Custom1TextProperty);
            set => SetValue(Custom1TextProperty, value);
        }

        public string Custom2Text
        {
            get => (string) GetValue(Custom2TextProperty);
            set => SetValue(Custom2TextProperty, value);
        }

        public bool SimulateInput
        {
            get => (bool) GetValue(SimulateInputProperty);
            set => SetValue(SimulateInputProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand) GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public ObservableCollection<NumPadKey> DisabledKeys
        {
            get => (ObservableCollection<NumPadKey>) GetValue(DisabledKeysProperty);
            set => SetValue(DisabledKeysProperty, value);
        }

        /// <summary>
        /// Focuses the first button in KeypadGrid if it is enabled. If that first button is
        /// disabled, the loop breaks and no button receives focus.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            foreach (var button in KeypadGrid.Children.OfType<ButtonBase>())
            {
                if (!button.IsEnabled) break;
                button.Focus();
                return;
            }
        }

        /// <summary>
        /// Keyboard presses go directly to Command. They never raise KeyPressed and are never
        /// simulated, unlike button clicks. The base handler runs afterwards.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            HandleKey(e);
            base.OnKeyDown(e);
        }

        public void HandleKey(KeyEventArgs e)
        {
            var key = ToNumPadKey(e);
            // Keys with no NumPad mapping are ignored here and stay unhandled, so they keep
            // routing to other elements.
            if (key != null) HandleKey(key.Value, e);
        }

        /// <summary>
        /// Keypad digits and top-row digits map to the same key. Unmapped keys return null. Yes,
        /// No, Remove, Skip, Custom1 and Custom2 have no keyboard mapping and come only from
        /// buttons.
        /// </summary>
        public static NumPadKey? ToNumPadKey(KeyEventArgs e)
        {
            NumPadKey? key = null;
            switch (e.Key)
            {
                case Key.NumPad0:
                case Key.D0:
                    key = NumPadKey.Num0;

                    break;

                case Key.NumPad1:
                case Key.D1:
                    key = NumPadKey.Num1;
                    break;

                case Key.NumPad2:
                case Key.D2:
                    key = NumPadKey.Num2;
                    break;

                case Key.NumPad3:
                case Key.D3:
                    key = NumPadKey.Num3;
                    break;

                case Key.NumPad4:
                case Key.D4:
                    key = NumPadKey.Num4;
                    break;

                case Key.NumPad5:
                case Key.D5:
                    key = NumPadKey.Num5;
                    break;

                case Key.NumPad6:
                case Key.D6:
                    key = NumPadKey.Num6;
                    break;

                case Key.NumPad7:
                case Key.D7:
                    key = NumPadKey.Num7;
                    break;

                case Key.NumPad8:
                case Key.D8:
                    key = NumPadKey.Num8;
                    break;

                case Key.NumPad9:
                case Key.D9:
                    key = NumPadKey.Num9;
                    break;

                case Key.PageUp:
                case Key.Left:
                    key = NumPadKey.Prev;
                    break;

                case Key.Add:
                case Key.OemPlus:
                    key = NumPadKey.Add;
                    break;


                case Key.Enter:
                    key = NumPadKey.Enter;
                    break;

                case Key.Cancel:
                case Key.Clear:
                case Key.Delete:
                case Key.OemClear:
                    key = NumPadKey.Delete;
                    break;

                case Key.Tab:
                case Key.PageDown:
                case Key.Right:
                    key = NumPadKey.Next;
                    break;

                case Key.Back:
                    key = NumPadKey.BackSpace;
                    break;

                case Key.Decimal:
                case Key.OemPeriod:
                    key = NumPadKey.Decimal;
                    break;
            }

            return key;
        }

        /// <summary>
        /// Shared change callback for DisabledKeys, Custom1Text and Custom2Text. A text change can
        /// switch whether a custom button counts as Yes or No, so the enabled states must be
        /// recomputed.
        /// </summary>
        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var numPad = (NumPadView) d;

            if (e.Property == DisabledKeysProperty)
            {
                numPad.OnDisabledKeysPropertyChanged((INotifyCollectionChanged) e.OldValue,
                    (INotifyCollectionChanged) e.NewValue);
                return;
            }

            if (e.Property == Custom1TextProperty || e.Property == Custom2TextProperty) numPad.InvalidateDisabledKeys();
        }

        private void OnDisabledKeysPropertyChanged(INotifyCollectionChanged oldValue, INotifyCollectionChanged newValue)
        {
            // Unsubscribing the old collection stops it from driving this view's buttons. It also
            // drops the old collection's reference to this view through the handler.
            if (oldValue != null) oldValue.CollectionChanged -= OnDisabledCollectionChanged;

            if (newValue != null) newValue.CollectionChanged += OnDisabledCollectionChanged;

            InvalidateDisabledKeys();
        }


        private void InvalidateDisabledKeys()
        {
            // The button update is posted via BeginInvokeOnUI, and DisabledKeys is read inside the
            // posted action rather than captured beforehand.
            Application.Current.BeginInvokeOnUI(() =>
            {
                // A null DisabledKeys is treated as an empty list, so every button is enabled.
                IList<NumPadKey> disabled = DisabledKeys ?? (IList<NumPadKey>)new List<NumPadKey>();

                foreach (var button in KeypadGrid.Children.OfType<ButtonBase>())
                {
                    var isEnabled = true;
                    var isKeyButton = button.CommandParameter is NumPadKey;
                    // The Num0 fallback is never used, because key is read only when
                    // isKeyButton is true.
                    var key = button.CommandParameter as NumPadKey? ?? NumPadKey.Num0;
                    // Buttons whose CommandParameter is not a NumPadKey are always set enabled.
                    // For example, if DisabledKeys holds Yes and Custom2Text is still the default,
                    // the Custom2 button is disabled. If Custom2Text were changed, Yes in the list
                    // would no longer affect that button, and it would be disabled only if Custom2
                    // itself were listed.
                    if (isKeyButton)
                        if (IsYesKey(key) && disabled.Contains(NumPadKey.Yes))
                            isEnabled = false;
                        else if (IsNoKey(key) && disabled.Contains(NumPadKey.No))
                            isEnabled = false;
                        else if (disabled.Contains(key)) isEnabled = false;

                    // SetCurrentValue changes the value without replacing any binding or style
                    // setter on IsEnabled.
                    button.SetCurrentValue(IsEnabledProperty, isEnabled);
                }
            });
        }


        private void OnDisabledCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateDisabledKeys();
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // The cast assumes every button wired to this handler has a NumPadKey
            // CommandParameter; any other parameter throws InvalidCastException.
            var key = (NumPadKey) ((ButtonBase) sender).CommandParameter;


            // Custom buttons are reported as No or Yes only while their texts are the defaults.
            // With a changed text, Custom1 or Custom2 is passed on as is.
            if (IsNoKey(key))
                key = NumPadKey.No;
            else if (IsYesKey(key))
                key = NumPadKey.Yes;


            var eventArgs = new NumPadKeyEventArgs(key, e.RoutedEvent, e.Source);

            // Subscribers to KeyPressed get the first chance at the click. Setting Handled on the
            // args stops both simulation and Command execution.
            RaiseNumPadKeyPressed(eventArgs);
            if (eventArgs.Handled)
                return;

            // When simulating, a key press (down and up) is sent and Command is not executed.
            if (SimulateInput)
            {
                // In simulation mode the key must have a VirtualKeyCode mapping, otherwise
                // ToVirtualKey throws. The click is marked handled here, but the non-simulated
                // path leaves it unhandled.
                InputSimulator.SimulateKeyPress(ToVirtualKey(key));
                e.Handled = true;
            }
            else
            {
                HandleKey(key);
            }
        }

        /// <summary>
        /// Compares against the registered default rather than a literal, so only a Custom2Text
        /// equal to the metadata default makes Custom2 the Yes key.
        /// </summary>
        private bool IsYesKey(NumPadKey key)
        {
            return key == NumPadKey.Custom2 &&
                   (string) Custom2TextProperty.DefaultMetadata.DefaultValue == Custom2Text;
        }

        private bool IsNoKey(NumPadKey key)
        {
            return key == NumPadKey.Custom1 &&
                   (string) Custom1TextProperty.DefaultMetadata.DefaultValue == Custom1Text;
        }


        /// <summary>
        /// Raised once per button click, after the Custom-to-Yes/No translation, and never for
        /// keyboard input.
        /// </summary>
        public event EventHandler<NumPadKeyEventArgs> KeyPressed;

        /// <summary>
        /// Maps NumPad keys to Windows virtual-key codes for simulation. Digits become
        /// numeric-keypad codes, so a clicked 5 is sent as NUMPAD5, which ToNumPadKey maps back to
        /// Num5. The mapping is not one-to-one: Skip and Next both map to NEXT, and Custom1 and
        /// Custom2 both map to NONCONVERT.
        /// </summary>
        public static VirtualKeyCode ToVirtualKey(NumPadKey key)
        {
            switch (key)
            {
                case NumPadKey.Num0:
                    return VirtualKeyCode.NUMPAD0;

                case NumPadKey.Num1:
                    return VirtualKeyCode.NUMPAD1;

                case NumPadKey.Num2:
                    return VirtualKeyCode.NUMPAD2;

                case NumPadKey.Num3:
                    return VirtualKeyCode.NUMPAD3;

                case NumPadKey.Num4:
                    return VirtualKeyCode.NUMPAD4;

                case NumPadKey.Num5:
                    return VirtualKeyCode.NUMPAD5;

                case NumPadKey.Num6:
                    return VirtualKeyCode.NUMPAD6;

                case NumPadKey.Num7:
                    return VirtualKeyCode.NUMPAD7;

                case NumPadKey.Num8:
                    return VirtualKeyCode.NUMPAD8;

                case NumPadKey.Num9:
                    return VirtualKeyCode.NUMPAD9;

                case NumPadKey.Prev:
                    return VirtualKeyCode.PRIOR;

                case NumPadKey.Skip:
                    return VirtualKeyCode.NEXT;

                case NumPadKey.Add:
                    return VirtualKeyCode.ADD;

                case NumPadKey.Remove:
                    return VirtualKeyCode.SUBTRACT;

                case NumPadKey.Enter:
                    return VirtualKeyCode.RETURN;

                case NumPadKey.Delete:
                    return VirtualKeyCode.DELETE;

                case NumPadKey.Yes:
                    return VirtualKeyCode.VK_Y;

                case NumPadKey.No:
                    return VirtualKeyCode.VK_N;

                case NumPadKey.Next:
                    return VirtualKeyCode.NEXT;

                case NumPadKey.BackSpace:
                    return VirtualKeyCode.BACK;

                case NumPadKey.Custom1:
                    return VirtualKeyCode.NONCONVERT;

                case NumPadKey.Custom2:
                    return VirtualKeyCode.NONCONVERT;

                case NumPadKey.Decimal:
                    return VirtualKeyCode.DECIMAL;

                // Any enum value not listed above throws rather than sending an arbitrary key.
                default:
                    throw new ArgumentOutOfRangeException(nameof(key), key,
                        $"No translation for '{key}' to VirtualKeyCode");
            }
        }

        /// <summary>
        /// Shared by keyboard and click paths. The click path passes no KeyEventArgs, so only
        /// keyboard events get marked handled here.
        /// </summary>
        private void HandleKey(NumPadKey key, KeyEventArgs e = null)
        {
            // The keyboard event is marked handled only when a Command exists to receive it. With
            // no Command the key keeps bubbling.
            if (e != null && Command != null) e.Handled = true;

            Command?.Execute(key);
        }

        /// <summary>
        /// Virtual so a derived view can change how KeyPressed is raised.
        /// </summary>
        protected virtual void RaiseNumPadKeyPressed(NumPadKeyEventArgs e)
        {
            KeyPressed?.Invoke(this, e);
        }

        public void FocusOnEnabledKey()
        {
            Focus();
        }
    }

    /// <summary>
    /// Carries the translated key together with the routed event and source of the originating
    /// click. Its Handled flag is what OnButtonClick checks after raising KeyPressed.
    /// </summary>
    public class NumPadKeyEventArgs : RoutedEventArgs
    {
        public NumPadKeyEventArgs(NumPadKey key, RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
            Key = key;
        }

        public NumPadKey Key { get; }
    }
}
