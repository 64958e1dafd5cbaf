/*
 * Shows a borderless, topmost message window centred on the primary screen. The constructor sets
 * the text and position, adds a Loaded handler for the entrance and bobbing animations, and starts
 * a six-second timer. Either that timer or a mouse press closes the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LandeRia
{
    /// <summary>
    /// The always-on-top "hint to FENVERA Clients" announcement box. It is centered on the
    /// primary screen and closes itself after a few seconds or when clicked.
    /// </summary>
    public partial class HintWindow : Window
    {
        private readonly DispatcherTimer _autoClose;

        public HintWindow(string text)
        {
            InitializeComponent();
            // The text is set as plain Text, so markup tags appear literally.
            msg.Text = text;
            // Uses the XAML size of 520 × 220, so a 1920 × 1080 primary screen gives Left 700 and
            // Top 430.
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;

            // Flashy-but-readable intro: a pop-in (scale-up from 50% + fade) when the
            // window loads, then a gentle looping vertical bob on the card so the hint
            // keeps drawing the eye while it's up.
            Loaded += (_, _) =>
            {
                // Starting at half size and fully transparent keeps the first frame from flashing
                // at full size.
                popScale.ScaleX = popScale.ScaleY = 0.5;
                Opacity = 0;
                var dur = System.TimeSpan.FromMilliseconds(420);
                var popEase = new CubicEase { EasingMode = EasingMode.EaseOut };
                popScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(0.5, 1, dur) { EasingFunction = popEase });
                popScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0.5, 1, dur) { EasingFunction = popEase });
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(300)));

                // Starts at 500 ms, after the 420 ms pop, then moves the card up 5 units and back
                // every 2.2 seconds until the window closes.
                var bob = new DoubleAnimationUsingKeyFrames
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = System.TimeSpan.FromMilliseconds(500),
                };
                bob.KeyFrames.Add(new LinearDoubleKeyFrame(0, System.TimeSpan.Zero));
                bob.KeyFrames.Add(new LinearDoubleKeyFrame(-5, System.TimeSpan.FromSeconds(1.1)));
                bob.KeyFrames.Add(new LinearDoubleKeyFrame(0, System.TimeSpan.FromSeconds(2.2)));
                var sb = new Storyboard();
                sb.Children.Add(bob);
                Storyboard.SetTarget(bob, bobTrans);
                Storyboard.SetTargetProperty(bob, new PropertyPath("Y"));
                sb.Begin(this);
            };

            // The six seconds count from construction, not from when the window appears.
            _autoClose = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(6) };
            _autoClose.Tick += (_, _) => { _autoClose.Stop(); Close(); };
            _autoClose.Start();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Stopping the timer keeps its Tick from calling Close later.
            _autoClose.Stop();
            Close();
        }
    }
}
