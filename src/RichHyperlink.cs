using System;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Documents.Primitives.DocumentNodes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Avalonia.Controls.Documents
{
    [PseudoClasses(PointerOver, Pressed, Visited)]
    public class RichHyperlink : RichSpan
    {
        /// <summary>
        /// PseudoClass when pointer is over the Hyperlink
        /// </summary>
        protected const string PointerOver = ":pointerover";
        /// <summary>
        /// PseudoClass when pointer is press on the Hyperlink
        /// </summary>
        protected const string Pressed = ":pressed";
        /// <summary>
        /// PseudoClass when the Hyperlink is marked IsVisited = true
        /// </summary>
        protected const string Visited = ":visited";
        private bool _isPointerOver;
        private bool _isPressed;

        /// <summary>
        /// Gets or sets the Uri to navigate to when called upon.
        /// </summary>
        public Uri? NavigateUri
        {
            get => GetValue(NavigateUriProperty);
            set => SetValue(NavigateUriProperty, value);
        }

        /// <summary>
        /// Gets or sets the object to display as tooltip to the hyperlink.
        /// </summary>
        public object? ToolTip
        {
            get => GetValue(ToolTipProperty);
            set => SetValue(ToolTipProperty, value);
        }

        /// <summary>
        /// Gets or sets whether the link is visited or not.
        /// </summary>
        public bool IsVisited
        {
            get => GetValue(IsVisitedProperty);
            set => SetValue(IsVisitedProperty, value);
        }

        public static readonly StyledProperty<Uri?> NavigateUriProperty =
            AvaloniaProperty.Register<RichHyperlink, Uri?>(nameof(NavigateUri));

        public static readonly StyledProperty<object?> ToolTipProperty =
            AvaloniaProperty.Register<RichHyperlink, object?>(nameof(ToolTip));

        public static readonly StyledProperty<bool> IsVisitedProperty =
            AvaloniaProperty.Register<RichHyperlink, bool>(nameof(IsVisited));

        /// <summary>
        /// Routed event for when link is click or interacted with
        /// </summary>
        public static readonly RoutedEvent<RequestNavigateEventArgs> RequestNavigateEvent =
            RoutedEvent.Register<RichHyperlink, RequestNavigateEventArgs>(nameof(RequestNavigate),
                RoutingStrategies.Bubble);

        public RichHyperlink()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RichHyperlink"/>
        /// </summary>
        /// <param name="childInline"><see cref="RichInline"/> to be child inline of this <see cref="RichHyperlink"/></param>
        public RichHyperlink(RichInline childInline) : base(childInline)
        {
        }

        /// <summary>
        /// Hover sets the tooltip on the text view hosting the node, using ToolTip first and
        /// falling back to NavigateUri; with neither, no tip is set.
        /// </summary>
        internal void HandlePointerEntered(object? sender, PointerEventArgs e)
        {
            _isPointerOver = true;
            UpdatePseudoClasses();

            // Set ToolTip if possible
            var node = sender as DocumentNode;
            var control = node?.TextView as Control;
            var toolTipValue = ToolTip ?? NavigateUri;
            if (control != null && toolTipValue != null)
                Avalonia.Controls.ToolTip.SetTip(control, toolTipValue);
        }

        internal void HandlePointerMoved(object? sender, PointerEventArgs e)
        {
            _isPointerOver = true;
            UpdatePseudoClasses();
        }

        /// <summary>
        /// Clears the tip on the host control so a later hover elsewhere does not keep showing this
        /// link's tip.
        /// </summary>
        internal void HandlePointerExited(object? sender, PointerEventArgs e)
        {
            _isPointerOver = false;
            UpdatePseudoClasses();

            var node = sender as DocumentNode;
            var control = node?.TextView as Control;
            if (control != null)
                Avalonia.Controls.ToolTip.SetTip(control, null);
        }

        /// <summary>
        /// Navigation starts on press, not on release. Handlers run in order: the RequestNavigate
        /// event first, then the routed event raised on the text view, and the system launcher only
        /// if neither marked the args handled.
        /// </summary>
        internal void HandlePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _isPressed = true;
            UpdatePseudoClasses();

            // get the Interactive from the node to RaiseEvent later on
            var node = sender as DocumentNode;
            // Without a DocumentNode sender there is no text view to route through or launch from,
            // so only the pressed state is kept.
            if (node == null)
                return;

            var navigateUri = NavigateUri;

            // should not be null for us to do anything
            if (navigateUri == null)
                return;

            var interactive = node.TextView as Interactive;

            var navigateArgs = new RequestNavigateEventArgs(navigateUri)
            {
                Source = this
            };

            OnRequestNavigate(navigateArgs);

            // only tell the text view to raise an event if the event wasn't handled
            if (!navigateArgs.Handled && interactive is not null)
            {
                // The event bubbles from the text view, so handlers higher in the visual tree can
                // take over navigation.
                interactive.RaiseEvent(navigateArgs);
            }

            // we already handled things, so don't do anything anymore
            if (navigateArgs.Handled)
                return;

            var control = interactive as Control;
            if (control == null)
                return;

            // Launching is posted to the UI thread and awaited there so the press handler returns
            // at once.
            Dispatcher.UIThread.Post(async () =>
            {
                // A control not yet in a visual tree has no top level and hence no launcher;
                // navigation is then dropped silently.
                var topLevel = TopLevel.GetTopLevel(control);
                if (topLevel == null)
                    return;

                // ReSharper disable once PossibleNullReferenceException
                var launchResult = await topLevel.Launcher.LaunchUriAsync(navigateUri);

                // IsVisited is set only when the launcher reports success; SetCurrentValue leaves
                // a bound or styled value in charge.
                if (launchResult)
                    SetCurrentValue(IsVisitedProperty, true);

                UpdatePseudoClasses();
            });
        }

        protected virtual void OnRequestNavigate(RequestNavigateEventArgs e)
        {
            RequestNavigate?.Invoke(this, e);
        }

        internal void HandlePointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _isPressed = false;
            UpdatePseudoClasses();
        }

        /// <summary>
        /// All three pseudo-classes are rewritten together so each always matches its state after
        /// any single change.
        /// </summary>
        private void UpdatePseudoClasses()
        {
            PseudoClasses.Set(PointerOver, _isPointerOver);
            PseudoClasses.Set(Pressed, _isPressed);
            PseudoClasses.Set(Visited, IsVisited);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // IsVisited may change from outside the pointer handlers, so the visited pseudo-class
            // must follow it here too.
            if (change.Property == IsVisitedProperty)
            {
                UpdatePseudoClasses();
            }
        }

        /// <summary>
        /// Event that is fired when a link is click or interacted with
        /// </summary>
        public event EventHandler<RequestNavigateEventArgs>? RequestNavigate;
    }
}
