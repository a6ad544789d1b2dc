using System;
using System.Management;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace MelreNix
{
    public partial class GatherInfoWindow : Window
    {
        DispatcherTimer workTimer;        //A timer.
        double ElipseAngle;               //Angle to rotate the elipse on the GUI

        public GatherInfoWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on each timer tick and turns the ellipse 10 degrees, so the angle cycles 0, 10, ...
        /// 350 and goes back to 0 on reaching 360.
        /// </summary>
        private void RotateElipse(Object source, EventArgs e)
        {
            ElipseAngle += 10;
            if (ElipseAngle == 360) ElipseAngle = 0;
            //Update the GUI on the main UI thread
            this.Dispatcher.Invoke(new Action(() =>
            {
                elipse1.RenderTransform = new RotateTransform(ElipseAngle);
            }));
        }

        //The button click, starts and stops the timer, also shows the wait cursor
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Waits without blocking the UI thread, so the window keeps repainting.
            await Task.Delay(5000);
            // 330000 ticks of 100 ns is 33 ms, which is about 30 rotation steps per second.
            TimeSpan oneSecond = new TimeSpan(330000);
            // The first click creates and starts the timer. Later clicks toggle it, and the wait
            // cursor with it.
            if (workTimer == null)
            {
                workTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
                workTimer.Tick += new System.EventHandler(RotateElipse);
                workTimer.Interval = oneSecond;
                workTimer.Start();
            }
            else if (workTimer.IsEnabled)
            {
                workTimer.Stop();
                Mouse.OverrideCursor = null;
            }
            else
            {
                workTimer.Start();
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }

    }
}
