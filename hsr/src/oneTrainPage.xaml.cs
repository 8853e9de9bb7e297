/*
 * Shows the details of one train chosen by its "trid" query value. OnNavigatedTo stores the id,
 * then the Loaded handler looks it up in App.trainDict and App.oneTrainDict, fills the header from
 * App.queryParameters, fills the price cells and timetable list, and hides the loading popup. Taps
 * schedule a reminder ten minutes before departure, open the map page for a station, or open the
 * booking site in the browser. App's static dictionaries must already hold entries for the id
 * before this page is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;

namespace hsr
{
    public partial class oneTrainPage : PhoneApplicationPage
    {
        bool pageInited = false;
        HSRTrain currentTrain;
        OneTrain currentOneTrain;
        /// <summary>
        /// Stays empty unless the navigation query carries "trid"; while it is empty, Loaded fills
        /// nothing.
        /// </summary>
        String trid = "";


        public oneTrainPage()
        {
            InitializeComponent();
            // Loaded fires after OnNavigatedTo, so trid is already read from the query when the
            // handler runs.
            this.Loaded += new RoutedEventHandler(this.oneTrainPage_Loaded);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            IDictionary<string, string> queryStrings = NavigationContext.QueryString;
            if (queryStrings.ContainsKey("trid"))
            {
                this.trid = queryStrings["trid"];
            }

            base.OnNavigatedTo(e);
        }

        void oneTrainPage_Loaded(object sender, RoutedEventArgs e)
        {
            //show listing results
            if (pageInited == false && this.trid != "")
            {
                // Indexing throws KeyNotFoundException if either dictionary lacks the id, so both
                // must hold an entry under the same trid key.
                this.currentTrain = App.trainDict[this.trid];
                this.currentOneTrain = App.oneTrainDict[this.trid];


                // The From and To blocks show the Value half of each stored pair. The Key half of
                // the "sdate" pair is read later as the reminder date.
                this.tableTH1From.Text = App.queryParameters["from"].Value;
                this.tableTH1To.Text = App.queryParameters["to"].Value;
                this.tableTH1.Visibility = System.Windows.Visibility.Visible;

                this.tableTH2.Text = "車次"+this.currentTrain.trid + " " + this.currentTrain.depart + "出發 " + this.currentTrain.arrive + "抵達";

                // Only indices 0, 1, 3, 4, 6 and 7 are shown, so prices needs at least eight
                // entries or this throws.
                this.priceGrid0.Text = this.currentOneTrain.prices[0];
                this.priceGrid1.Text = this.currentOneTrain.prices[1];
                this.priceGrid3.Text = this.currentOneTrain.prices[3];
                this.priceGrid4.Text = this.currentOneTrain.prices[4];
                this.priceGrid6.Text = this.currentOneTrain.prices[6];
                this.priceGrid7.Text = this.currentOneTrain.prices[7];


                this.timeTableListBox.ItemsSource = this.currentOneTrain.timetables;
            }

            // This runs even when trid is empty, so the page is always revealed and the loading
            // popup closed.
            this.ContentPanel.Visibility = System.Windows.Visibility.Visible;
            App.showLoading(false);


        }

        private void THSRCButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            String reminderMessage = "「高鐵南北行」會在乘車時間前10分鐘提醒您";
            String reminderCaption = "是否設定鬧鈴提醒乘車時間？";

            String reminderContent = "高鐵車次" +
                                this.currentTrain.trid + "即將於10分鐘後出發";

            // The Key of "sdate" is in yyyy/MM/dd form. With a departure of "08:30", the parsed
            // time minus ten minutes gives a reminder at 08:20 on that day.
            String datestr = App.queryParameters["sdate"].Key + " " + this.currentTrain.depart;
            DateTime RemindDateTime = DateTime.Parse(datestr);
            RemindDateTime = RemindDateTime.AddMinutes(-10);
            // A reminder time that is already past is not scheduled, and the user is told to pick
            // a later train.
            if (RemindDateTime > DateTime.Now)
            {
                if (MessageBox.Show(reminderMessage, reminderCaption, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    // The name comes from the reminder's ticks, so two reminders for the same
                    // minute share a name, and the later one replaces the earlier one.
                    String reminderName = "HSR_" + RemindDateTime.Ticks;
                    Reminder reminder = new Reminder(reminderName);
                    reminder.Title = "高鐵南北行";
                    reminder.BeginTime = RemindDateTime;
                    reminder.Content = reminderContent;
                    reminder.RecurrenceType = RecurrenceInterval.None;
                    // Tapping the reminder opens MainPage and passes the reminder's name as
                    // resetReminder.
                    reminder.NavigationUri = new Uri("/MainPage.xaml?resetReminder=" + reminderName, UriKind.RelativeOrAbsolute);
                    try
                    {
                        // Removing any reminder with this name first lets Add succeed on a repeat.
                        // Any exception from Remove is ignored.
                        ScheduledActionService.Remove(reminderName);
                    }
                    catch (Exception) { }

                    try
                    {
                        ScheduledActionService.Add(reminder);
                        MessageBox.Show("鬧鈴設定完成");
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("鬧鈴設定失敗");
                    }
                }
            }
            else
            {
                MessageBox.Show("已經超過該車次的出發時間，請找下一車次。");
            }

        }



        private void tableTH1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The station name is the text of the tapped StackPanel's first child, which must be a
            // TextBlock.
            var stationInfo = ((sender as StackPanel).Children[0] as TextBlock).Text;
            NavigationService.Navigate(new Uri("/MapPage.xaml?station=" + stationInfo, UriKind.Relative));
        }

        private void bookingButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = new Uri("https://irs.thsrc.com.tw/IMINT", UriKind.Absolute);
            webBrowserTask.Show();
        }


    }
}
