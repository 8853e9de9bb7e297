/*
 * Queues messages and shows them one at a time. showPopUp appends to the static ToastList, which
 * every Toast instance shares, and showNextPopup shows the first message only while toastGrid is
 * collapsed. A background worker waits 3 s and its completion starts SlideUp; when SlideUp
 * completes, the grid collapses and the next queued message is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace cc.alnero.utils
{
    public partial class Toast : UserControl
    {
        public static List<String> ToastList = new List<String>();


        public Toast()
        {
            InitializeComponent();
            this.SlideUp.Completed += new EventHandler(SlideUp_Completed);
        }
        
        public void showPopUp(String msg)
        {
                ToastList.Add(msg);
                showNextPopup();
        }

        public void hidePopUp(Object sender, RunWorkerCompletedEventArgs e)
        {
            SlideUp.Begin();
        }

        private void SlideUp_Completed(Object sender, EventArgs e)
        {
            this.toastGrid.Visibility = Visibility.Collapsed;
            showNextPopup();
        }

        private void showNextPopup()
        {
            // A visible grid means a message is on screen, so a new one waits until
            // SlideUp_Completed calls back here.
            if ((toastGrid.Visibility == Visibility.Collapsed) && (ToastList.Count() > 0))
            {
                String msg = ToastList[0];
                ToastList.RemoveAt(0);
                toastGrid.Visibility = Visibility.Visible;
                toastTextBlock.Text = msg;
                SlideDown.Begin();

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (s, e) =>
                {
                    // Sleeping on the worker thread keeps the UI thread free during the 3 s
                    // display.
                    System.Threading.Thread.Sleep(3000);
                };
                bw.RunWorkerCompleted += hidePopUp;
                bw.RunWorkerAsync();
            }
        }
    }
}
