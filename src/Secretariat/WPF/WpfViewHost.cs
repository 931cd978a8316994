/*
 * Stacks UIElement views in one Grid, with the last child on top, and slides or fades them in and
 * out according to the request's message. Show puts a view on top, hooks the message's Hidden
 * event so the view can be dropped later, and starts the in-animation. Hide empties the grid and
 * re-adds only the former top view to animate it out. Both paths set flags stamped with the time,
 * which IsAnimating reads to swallow mouse and key input for up to 500 ms. ViewChanged is raised
 * when an animation ends and a different view is then reported.
 */
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
namespace Secretariat.WPF
{
    public class WpfViewHost : ContentControl
    {
        /// <summary>
        /// True from the start of a slide-in until its Completed handler runs; the fade-in paths
        /// never set it.
        /// </summary>
        private bool _animatingIn;

        private bool _animatingOut;

        /// <summary>
        /// Time at which either flag was last set to true; the setters below restart it, while
        /// setting a flag to false leaves it alone.
        /// </summary>
        private DateTime _lastAnimation;

        /// <summary>
        /// The view reported by View when the current slide-in began; Show and the Completed
        /// handler compare against it.
        /// </summary>
        private object _animatingInView;

        /// <summary>
        /// Request of the latest Hide call; a Hidden handler whose request matches it skips its own
        /// removal and leaves the view to Hide.
        /// </summary>
        private ScreenRequest _lastHide;

        private bool AnimatingOut
        {
            get
            {
                return this._animatingOut;
            }
            set
            {
                this._animatingOut = value;
                if (value)
                {
                    this._lastAnimation = DateTime.Now;
                }
            }
        }

        private bool AnimatingIn
        {
            get
            {
                return this._animatingIn;
            }
            set
            {
                this._animatingIn = value;
                if (value)
                {
                    this._lastAnimation = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// True only if a flag is set and was last raised under 500 ms ago, so a flag left true
        /// stops blocking input after that; e.g. a flag raised 600 ms ago and never cleared reports
        /// false.
        /// </summary>
        public bool IsAnimating
        {
            get
            {
                if ((DateTime.Now - this._lastAnimation).TotalMilliseconds < 500)
                {
                    return this.AnimatingOut || this.AnimatingIn;
                }
                return false;
            }
        }

        public Grid MainGrid { get; }

        /// <summary>
        /// The top child, or null for an empty grid. While a view animates out and two or more
        /// children exist, the child just below the top is reported, which is where
        /// BeginShowAnimation puts a reshown view.
        /// </summary>
        public object View
        {
            get
            {
                if (this.AnimatingOut && this.MainGrid.Children.Count >= 2)
                {
                    return this.MainGrid.Children[this.MainGrid.Children.Count - 2];
                }
                if (this.MainGrid.Children.Count != 0)
                {
                    return this.MainGrid.Children[this.MainGrid.Children.Count - 1];
                }
                return null;
            }
        }
        public event EventHandler ViewChanged;
        public WpfViewHost()
        {
            base.Content = (MainGrid = new Grid());
        }

        /// <summary>
        /// Marking the preview event handled while IsAnimating is true keeps clicks, and in the
        /// next method keys, from reaching any view in the host.
        /// </summary>
        protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IsAnimating)
            {
                e.Handled = true;
            }
            else
            {
                base.OnPreviewMouseDown(e);
            }
        }

        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (IsAnimating)
            {
                e.Handled = true;
            }
            else
            {
                base.OnPreviewKeyDown(e);
            }
        }

        /// <summary>
        /// A UIElement gets a one-shot Hidden handler, is placed on top and animated in; any other
        /// object is only logged.
        /// </summary>
        public void Show(object nativeView, ScreenRequest request)
        {
            System.Windows.UIElement view;
            if ((view = (nativeView as System.Windows.UIElement)) != null)
            {
                // Declared before assignment so the delegate can unsubscribe itself and run at
                // most once.
                EventHandler onHidden = null;
                onHidden = delegate (object sender, EventArgs args)
                {
                    request.Message.Hidden -= onHidden;
                    // If Hide was last called with this same request, Hide has already cleared the
                    // grid and animates the view out itself, so nothing is removed here; otherwise
                    // removal is handed to BeginInvokeOnUI, and Contains skips a view already
                    // gone.
                    if (this._lastHide != request)
                    {
                        System.Windows.Application.Current.BeginInvokeOnUI(delegate
                        {
                            if (this.MainGrid.Children.Contains(view))
                            {
                                this.MainGrid.Children.Remove(view);
                            }
                        });
                    }
                };
                // Attached before the early return below, so each Show call adds a subscription.
                request.Message.Hidden += onHidden;
                // A new view goes on top, a lower one is moved to the top, and a view already on
                // top is animated again unless its own slide-in is still running.
                if (!this.MainGrid.Children.Contains(view))
                {
                    this.MainGrid.Children.Add(view);
                }
                else if (this.MainGrid.Children.IndexOf(view) != this.MainGrid.Children.Count - 1)
                {
                    this.MainGrid.Children.Remove(view);
                    this.MainGrid.Children.Add(view);
                }
                else if (this.IsAnimating && this._animatingInView == nativeView)
                {
                    return;
                }
                this.BeginShowAnimation(request, view);
            }
            else
            {
                App.Logger.Error("Cannot show view of type " + nativeView.GetType());
            }
        }

        /// <summary>
        /// Picks the property and direction from Animation, the request type and the message flags,
        /// then either slides the view's TranslateTransform over 0.33 s with a sine ease, or fades
        /// opacity from 0 to 1 over 0.2 s. Only the slide sets AnimatingIn.
        /// </summary>
        private void BeginShowAnimation(ScreenRequest request, System.Windows.UIElement view)
        {

            if (request.Message?.Animation == AnimationType.None)
            {
                return;
            }
            // A transform of the right type is kept, so a reused view starts from its current
            // offset.
            if (!(view.RenderTransform is System.Windows.Media.TranslateTransform))
            {
                view.RenderTransform = new System.Windows.Media.TranslateTransform();
            }
            System.Windows.DependencyProperty property = System.Windows.Media.TranslateTransform.XProperty;
            double? to;
            double? from = to = default(double?);
            switch (request.Message?.Animation)
            {
                case AnimationType.None:
                    return;
                default:
                    {
                        // Unless this is a navigation whose message has IsBackPrevented false, the
                        // view slides from the right edge to zero, or up from the bottom when
                        // IsNavigationPrevented; that navigation case fades in instead.
                        if (request.Type != ScreenRequestType.Navigation || request.Message?.IsBackPrevented != false)
                        {
                            from = this.MainGrid.ActualWidth;
                            to = 0.0;
                            if (request.Message.IsNavigationPrevented)
                            {
                                property = System.Windows.Media.TranslateTransform.YProperty;
                                from = this.MainGrid.ActualHeight;
                            }
                            // Negating the start makes the view enter from the left or top; with
                            // an 800-wide grid, X runs from -800 to 0.
                            if (request.IsReshow)
                            {
                                from *= -1.0;
                                // While the previous view is still sliding out, the reshown view
                                // is slipped just beneath it with no animation, so it is uncovered
                                // as the other leaves.
                                if (this.AnimatingOut && this.MainGrid.Children.Count >= 2)
                                {
                                    this.MainGrid.Children.Remove(view);
                                    this.MainGrid.Children.Insert(this.MainGrid.Children.Count - 1, view);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            property = System.Windows.UIElement.OpacityProperty;
                            view.BeginAnimation(property, new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, System.TimeSpan.FromSeconds(0.2)));
                            return;
                        }
                        break;
                    }
                // To stays null for Right and Bottom, so these run from the grid edge to the
                // property's base value.
                case AnimationType.Right:
                    property = System.Windows.Media.TranslateTransform.XProperty;
                    from = this.MainGrid.ActualWidth;
                    break;
                case AnimationType.Bottom:
                    property = System.Windows.Media.TranslateTransform.YProperty;
                    from = this.MainGrid.ActualHeight;
                    break;
                case AnimationType.Top:
                    property = System.Windows.UIElement.OpacityProperty;
                    view.BeginAnimation(property, new System.Windows.Media.Animation.DoubleAnimation(0.0, 1.0, System.TimeSpan.FromSeconds(0.2)));
                    return;
            }
            System.Windows.Media.Animation.DoubleAnimation doubleAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = from,
                To = to
            };
            doubleAnimation.Duration = System.TimeSpan.FromSeconds(0.33);
            doubleAnimation.EasingFunction = new System.Windows.Media.Animation.SineEase();
            this.AnimatingIn = true;
            // If a different view is reported when the slide ends, ViewChanged tells listeners.
            this._animatingInView = this.View;
            doubleAnimation.Completed += delegate (object sender, System.EventArgs args)
            {
                this.AnimatingIn = false;
                if (this._animatingInView != this.View)
                {
                    this.RaiseViewChanged();
                }
                this._animatingInView = null;
            };
            ((System.Windows.Media.TranslateTransform)view.RenderTransform).BeginAnimation(property, doubleAnimation);
        }

        /// <summary>
        /// Removes every view below the top at once. The top view is re-added alone and animated
        /// out, then removed with ViewChanged raised. With Animation None, or a top view lacking a
        /// TranslateTransform, it goes at once too.
        /// </summary>
        public void Hide(ScreenRequest request)
        {
            // Stored before any return so Show's Hidden handler for this request leaves removal to
            // this method.
            this._lastHide = request;
            if (this.MainGrid.Children.Count <= 0)
            {
                return;
            }
            // A progress view hidden by navigation is taken out on its own. If no remaining child
            // shares its runtime type, Hide stops there and the other views stay; otherwise the
            // rest of the stack is hidden too. A message View that is not a UIElement in the grid
            // takes the general path.
            if (request.Type == ScreenRequestType.Navigation && request.Message is ProgressMessage)
            {
                System.Windows.UIElement progressView = request.Message.View as System.Windows.UIElement;
                if (progressView != null && this.MainGrid.Children.Contains(progressView))
                {
                    bool hasSameType = false;
                    this.MainGrid.Children.Remove(progressView);
                    foreach (object child in this.MainGrid.Children)
                    {
                        if (child.GetType() == progressView.GetType())
                        {
                            hasSameType = true;
                        }
                    }
                    if (!hasSameType)
                    {
                        return;
                    }
                }
            }
            // Captured before Clear; the grid is empty until lastView is added back below.
            System.Windows.UIElement lastView = this.MainGrid.Children[this.MainGrid.Children.Count - 1];
            this.MainGrid.Children.Clear();
            ScreenChangeMessage message = request.Message;
            if (message != null && message.Animation == AnimationType.None)
            {
                return;
            }
            if (lastView.RenderTransform is System.Windows.Media.TranslateTransform)
            {
                System.TimeSpan duration = System.TimeSpan.FromSeconds(0.33);
                bool animateTransform = true;
                System.Windows.DependencyProperty property;
                System.Windows.Media.Animation.DoubleAnimation animation;
                // Mirrors BeginShowAnimation: Right and Bottom slide to the grid's width or
                // height, Top fades to zero opacity in 0.05 s, and the default slides right or
                // down unless it is a navigation with IsBackPrevented false, which fades.
                switch (request.Message?.Animation)
                {
                    case AnimationType.Right:
                        property = System.Windows.Media.TranslateTransform.XProperty;
                        animation = new System.Windows.Media.Animation.DoubleAnimation(this.MainGrid.ActualWidth, duration);
                        break;
                    case AnimationType.Bottom:
                        property = System.Windows.Media.TranslateTransform.YProperty;
                        animation = new System.Windows.Media.Animation.DoubleAnimation(this.MainGrid.ActualHeight, duration);
                        break;
                    case AnimationType.Top:
                        property = System.Windows.UIElement.OpacityProperty;
                        animation = new System.Windows.Media.Animation.DoubleAnimation(0.0, System.TimeSpan.FromSeconds(0.05));
                        animateTransform = false;
                        break;
                    default:
                        if (request.Type != ScreenRequestType.Navigation || request.Message?.IsBackPrevented != false)
                        {
                            System.Windows.Media.Animation.DoubleAnimation slideAnimation = new System.Windows.Media.Animation.DoubleAnimation
                            {
                                To = this.MainGrid.ActualWidth
                            };
                            slideAnimation.Duration = duration;
                            slideAnimation.EasingFunction = new System.Windows.Media.Animation.SineEase();
                            animation = slideAnimation;
                            // A null Message both passes the slide check above and picks the
                            // horizontal slide here.
                            if (request.Message?.IsNavigationPrevented ?? false)
                            {
                                property = System.Windows.Media.TranslateTransform.YProperty;
                                animation.To = this.MainGrid.ActualHeight;
                            }
                            else
                            {
                                property = System.Windows.Media.TranslateTransform.XProperty;
                            }
                        }
                        else
                        {
                            animation = new System.Windows.Media.Animation.DoubleAnimation(0.0, System.TimeSpan.FromSeconds(0.05));
                            property = System.Windows.UIElement.OpacityProperty;
                            animateTransform = false;
                        }
                        break;
                }
                // Removes the view and notifies before clearing AnimatingOut. The fresh transform
                // and the cleared opacity animation let the view start from a zero offset, fully
                // visible, if it is shown again.
                animation.Completed += delegate (object sender, System.EventArgs args)
                {
                    this.MainGrid.Children.Remove(lastView);
                    this.RaiseViewChanged();
                    this.AnimatingOut = false;
                    lastView.RenderTransform = new System.Windows.Media.TranslateTransform();
                    lastView.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
                };
                // As the only child, the outgoing view is still what View reports during the
                // slide.
                this.MainGrid.Children.Add(lastView);
                // The fresh transform starts the slide at zero offset, so a horizontal exit runs
                // from 0 to, e.g., 800, wherever an earlier animation left the old transform.
                lastView.RenderTransform = new System.Windows.Media.TranslateTransform();
                this.AnimatingOut = true;
                if (animateTransform)
                {
                    ((System.Windows.Media.TranslateTransform)lastView.RenderTransform).BeginAnimation(property, animation);
                }
                else
                {
                    lastView.BeginAnimation(property, animation);
                }
            }
        }

        private void RaiseViewChanged()
        {
            this.ViewChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
