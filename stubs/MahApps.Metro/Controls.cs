// Stand-in for the few MahApps.Metro controls that the main window uses, since the package is not
// served here. It is not that library: plain WPF controls with only the members the window calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window whose flyouts lie over its content.
    /// </summary>
    public class MetroWindow : Window
    {
        public FlyoutsControl Flyouts { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Once the markup has set both, the content and the flyouts share one grid, the
            // flyouts last so that they are drawn on top.
            if (Flyouts != null && Content is UIElement content)
            {
                var root = new Grid();
                Content = root;
                root.Children.Add(content);
                root.Children.Add(Flyouts);
            }
        }
    }

    /// <summary>
    /// Holds the flyouts of a window, each on its own side of one grid.
    /// </summary>
    public class FlyoutsControl : ItemsControl
    {
        public FlyoutsControl()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(Grid)));
        }
    }

    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// A panel with a header and a close button, shown only while IsOpen, along one side of the
    /// window. Closing it runs CloseCommand.
    /// </summary>
    [TemplatePart(Name = "PART_CloseButton", Type = typeof(Button))]
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(Flyout));

        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(Position), typeof(Flyout),
            new PropertyMetadata(Position.Left, OnPositionChanged));

        static Flyout()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Flyout), new FrameworkPropertyMetadata(typeof(Flyout)));
        }

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            SetSide(Position.Left);
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public ICommand CloseCommand
        {
            get { return (ICommand)GetValue(CloseCommandProperty); }
            set { SetValue(CloseCommandProperty, value); }
        }

        public Position Position
        {
            get { return (Position)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is Button close)
            {
                close.Click += (sender, e) => IsOpen = false;
            }
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var flyout = (Flyout)d;
            bool open = (bool)e.NewValue;
            flyout.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (!open && flyout.CloseCommand != null && flyout.CloseCommand.CanExecute(null))
            {
                flyout.CloseCommand.Execute(null);
            }
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Flyout)d).SetSide((Position)e.NewValue);
        }

        private void SetSide(Position position)
        {
            HorizontalAlignment = position == Position.Left ? HorizontalAlignment.Left : position == Position.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            VerticalAlignment = position == Position.Top ? VerticalAlignment.Top : position == Position.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        }
    }

    /// <summary>
    /// An on/off switch that keeps its checked state; drawn as a check box.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
    }

    /// <summary>
    /// A busy indicator, shown as an indeterminate progress bar only while active.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(false, OnIsActiveChanged));

        public ProgressRing()
        {
            Visibility = Visibility.Collapsed;
            Width = 120;
            Height = 12;
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ring = (ProgressRing)d;
            bool active = (bool)e.NewValue;
            ring.IsIndeterminate = active;
            ring.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
