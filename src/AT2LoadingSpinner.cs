/*
 * Shows a busy spinner over a target element. Start draws twelve gray lines into the inner canvas,
 * sized from the target's current height, then disables the target and by default dims it. It also
 * shows the outer canvas and spins the supplied RotateTransform endlessly. Stop undoes all of
 * this. StopLater schedules Stop on a timer and marshals it back to the target's dispatcher, and a
 * later Start or StopLater cancels a stop that is still pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace NortaRio
{
    class AT2LoadingSpinner
    {
        /// <summary>
        /// Fraction of the target's height used for the inner canvas side; a height of 40 with
        /// Scale 0.5 gives a 20-unit inner square placed at offset 10.
        /// </summary>
        public float Scale { get; set; } = 1f;

        FrameworkElement m_target;
        Canvas m_outer, m_inner;
        RotateTransform m_trans;
        Timer m_timer;

        /// <summary>
        /// When false, Start and Stop leave the target's opacity as it is.
        /// </summary>
        bool changeOpacity = true;

        public AT2LoadingSpinner(FrameworkElement target, Canvas outer, Canvas inner, RotateTransform trans, bool changeOpacity = true)
        {
            m_target = target;
            m_outer   = outer;
            m_inner   = inner;
            m_trans   = trans;
            this.changeOpacity = changeOpacity;
        }

        /// <summary>
        /// Sizes come from ActualHeight, so the target must already be laid out; a height of 0
        /// yields zero-sized lines.
        /// </summary>
        void draw()
        {
            double size = m_target.ActualHeight;

            double innerSize = size * Scale;

            m_inner.Height = m_inner.Width = innerSize;
            // Centres the inner square inside the outer one at (size - innerSize) / 2; a Scale
            // above 1 gives a negative offset.
            Canvas.SetTop(m_inner, (size - innerSize) * 0.5);
            Canvas.SetLeft(m_inner, (size - innerSize) * 0.5);

            m_outer.Height = m_outer.Width = size;
            // The lines of an earlier draw are removed, so each start shows one set of twelve.
            m_inner.Children.Clear();
            for (int i = 0; i < 12; i++)
            {
                // Each line runs from the top edge down a fifth of the side at the horizontal
                // centre. Its box spans the whole square, so rotating about its own centre turns
                // it about the canvas centre.
                var line = new Line()
                {
                    X1 = 0.5 * innerSize,
                    X2 = 0.5 * innerSize,
                    Y1 = 0,
                    Y2 = 0.2 * innerSize,
                    StrokeThickness = 0.05 * innerSize,
                    Stroke = Brushes.Gray,
                    Width = innerSize,
                    Height = innerSize
                };
                line.VerticalAlignment = VerticalAlignment.Center;
                line.HorizontalAlignment = HorizontalAlignment.Center;

                line.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // Steps of 30 degrees space the twelve lines evenly around 360.
                line.RenderTransform = new RotateTransform(i * 30);

                // Opacity ramps 0, 1/12, up to 11/12, so the first line is invisible and the rest
                // form a fading trail as the canvas rotates.
                line.Opacity = (i / 12.0);

                m_inner.Children.Add(line);
            }
        }
        public void Start()
        {
            // A stop still pending from StopLater is cancelled, so it can't stop this start.
            m_timer?.Dispose();
            m_timer = null;

            // Each call redraws the twelve lines for the target's current height.
            draw();

            m_target.IsEnabled = false;
            m_target.Opacity = changeOpacity ? 0.3 : m_target.Opacity;

            m_outer.Visibility = Visibility.Visible;


            // No Duration is set, so the default of one second per full turn applies.
            var transform = new DoubleAnimation();
            transform.From = 0;
            transform.To = 360;

            transform.RepeatBehavior = RepeatBehavior.Forever;
            transform.SpeedRatio = 1;

            m_trans.BeginAnimation(RotateTransform.AngleProperty, transform);
        }
        /// <summary>
        /// Opacity is restored to 1, not to the value it had before Start.
        /// </summary>
        public void Stop()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer.Dispose();
                m_timer = null;
            }

            m_outer.Visibility = Visibility.Hidden;

            m_target.IsEnabled = true;
            m_target.Opacity = changeOpacity ? 1 : m_target.Opacity;

            // Passing null removes the animation, so Angle falls back to its base value.
            m_trans.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        public void StopLater(double ms)
        {
            if (m_timer != null)
            {
                m_timer.Stop();
                m_timer.Dispose();
            }

            // The interval is in milliseconds. Elapsed fires on a thread-pool thread, hence the
            // dispatcher hop, because Stop touches UI elements; Stop then disposes the timer so it
            // fires only once.
            m_timer = new Timer(ms);

            m_timer.Elapsed += (object sender, ElapsedEventArgs args) => {
                m_target.Dispatcher.InvokeAsync(() => Stop());
            };
            m_timer.Start();
        }
    }
}
