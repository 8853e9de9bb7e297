/*
 * Main search page for train times. The constructor shows the splash. The first Loaded fills the
 * pickers, restores saved results and adds trial extras, and every Loaded hides the splash. A
 * search reads the five pickers into App.queryParameters and fetches an XML train list on a
 * BackgroundWorker. It fills App.trainDict, saves settings and, back on the UI thread, binds the
 * list and switches to pivot 1. Tapping a train either opens oneTrainPage from App.oneTrainDict or
 * first downloads that train's prices and stops and caches them. Network and parse failures both
 * go through networkError.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ComponentModel;
using System.Net;
using System.Windows.Resources;

using Microsoft.Phone.Tasks;

namespace hsr
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so it is shared by every MainPage instance and the banner is added at most once
        /// per process.
        /// </summary>
        static bool adBannerAdded = false;
        /// <summary>
        /// Set on the first Loaded. It keeps later Loaded events from resetting the pickers, and it
        /// blocks searches and list taps until the pickers have their sources.
        /// </summary>
        bool pageInited = false;
        
        // Constructor
        public MainPage()
        {
            // Shown before the page is built. MainPage_Loaded hides it again at the end of every
            // Loaded event.
            App.showSplash(true);
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }
        
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // A resetReminder parameter names a scheduled action to delete. Any exception from the
            // removal is ignored, so navigation continues either way.
            IDictionary<string, string> queryParameters = this.NavigationContext.QueryString;
            if (queryParameters.ContainsKey("resetReminder"))
            {
                String trid = queryParameters["resetReminder"];
                try
                {
                    Microsoft.Phone.Scheduler.ScheduledActionService.Remove(trid);
                }
                catch (Exception)
                { }
            }
            base.OnNavigatedTo(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // On any pivot item except the first, Back returns to the first item and cancels
            // leaving the page. It leaves the page only from item 0.
            if (pivot.SelectedIndex != 0)
            {
                pivot.SelectedIndex = 0;
                e.Cancel = true;
            }
            base.OnBackKeyPress(e);
        }

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The option lists must exist before setListPickerOptions binds them, so they are
            // loaded on demand here.
            if (!App.listPickerOptionsLoaded)
                App.loadListPickerOptions();

            if (!pageInited) // first time
            {
                // Sources must be bound before setListPickerIndex, or the indexes it sets would
                // have no items to point at.
                setListPickerOptions();
                setListPickerIndex();

                versionTextBlock.Text = App.getVersion();

                this.pageInited = true;

                if (!App.settingsLoaded)
                {
                    // Restores saved results only when there are both stored trains and stored
                    // query parameters. The loop finds each saved station's position in
                    // App.cityList. That list is also the pickers' ItemsSource, so position i in
                    // its keys is picker index i.
                    App.loadSettings();
                    // change from selection to current from query parameters
                    if (App.trainDict.Count() > 0 && App.queryParameters.Count() > 0)
                    {
                        setTrainListBox();
                        for (int i = 0; i < App.cityList.Count; ++i)
                        {
                            if (App.cityList.Keys.ToList()[i] == App.queryParameters["from"].Key)
                                this.fromPicker.SelectedIndex = i;

                            if (App.cityList.Keys.ToList()[i] == App.queryParameters["to"].Key)
                                this.toPicker.SelectedIndex = i;
                        }
                    }
                }

                // Trial builds get the ad banner, the marketplace link and a changed date picker
                // header.
                if (App._isTrial)
                {
                    addAdBanner();
                    this.showMarket.Visibility = Visibility.Visible;
                    sdatePicker.FullModeHeader = "日期 (試用版只能查詢最近五天)";
                }
            }
            App.showSplash(false);
        }

        private void addAdBanner()
        {
            if (!adBannerAdded)
            {
                adBannerAdded = true;
                // Clears whatever the grid holds so the rotator is its only child.
                bannerGrid.Children.Clear();
                bannerGrid.Children.Add(new SelneZa.cc.alnero.utils.ADRotator());
            }
        }
        
        private void setListPickerOptions()
        {
            fromPicker.ItemsSource = App.cityList;
            toPicker.ItemsSource = App.cityList;
            sdatePicker.ItemsSource = App.sdateList;
            timetablePicker.ItemsSource = App.timetableList;
            fromOrDestPicker.ItemsSource = App.FromOrDestList;
        }

        private void setListPickerIndex()
        {
            // Destination defaults to the last city in the list, while the origin keeps its
            // default index.
            toPicker.SelectedIndex = App.cityList.Count() - 1;
            int ind = 0;

            // Gives the index of the half hour the clock is in. At 10:15 this is 20 + 0 - 13 = 7
            // (10:00), at 10:30 it is 20 + 1 - 13 = 8 (10:30), and before 6:30 it is below 0, which
            // becomes 0 below.
            ind = (DateTime.Now.Hour * 2) + ((DateTime.Now.Minute >= 30) ? 1 : 0) - 13;
            if (ind < 0)
                ind = 0;
            // Clamped so the index stays within 0 to 35.
            if (ind > 35)
                ind = 35;
            timetablePicker.SelectedIndex = ind;
        }

        private void SearchButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (pageInited)
                queryTrainList();
        }

        
        #region QueryTrainList ==============================
        public void queryTrainList()
        {
            App.showLoading(true);
            
            // Each picker item is a key/value pair. The keys go into the request URL, and the
            // values are the text setTrainListBox later shows in the headers.
            KeyValuePair<String,String> fromStation = (KeyValuePair<String,String>)this.fromPicker.SelectedItem;
            KeyValuePair<String,String> toStation = (KeyValuePair<String,String>)this.toPicker.SelectedItem;
            KeyValuePair<String,String> sdate = (KeyValuePair<String, String>)this.sdatePicker.SelectedItem;
            KeyValuePair<String, String> timetable = (KeyValuePair<String, String>)this.timetablePicker.SelectedItem;
            KeyValuePair<String, String> fromOrDest = (KeyValuePair<String, String>)this.fromOrDestPicker.SelectedItem;

            //keep parameters
            App.queryParameters["from"] = fromStation;
            // Stored before the request so that setTrainListBox and a later restore in
            // MainPage_Loaded can read what was asked for.
            App.queryParameters["to"] = toStation;
            App.queryParameters["sdate"] = sdate;
            App.queryParameters["timetable"] = timetable;
            App.queryParameters["FromOrDest"] = fromOrDest;

            // Built by plain concatenation, and the keys are not escaped. With keys A, B, D, T and
            // F it gives baseurl?from=A&to=B&sdate=D&timetable=T&FromOrDest=F&format=qml.
            String queryUri = App.baseurl + "?from=" + fromStation.Key + "&to=" + toStation.Key + "&sdate=" + sdate.Key + "&timetable=" + timetable.Key + "&FromOrDest=" + fromOrDest.Key + "&format=qml";
            // The worker only starts the asynchronous download. The work happens in the
            // OpenReadCompleted callback, which posts its UI updates to the dispatcher.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(
                delegate(object s, DoWorkEventArgs e)
                {
                    WebClient wb = new WebClient();
                    wb.OpenReadCompleted += new OpenReadCompletedEventHandler(
                        delegate(object wbs, OpenReadCompletedEventArgs wbe)
                        {
                            if (wbe.Error != null)
                            {
                                networkError(wbe.Error.ToString());
                                return;
                            }
                            try
                            {
                                XElement resultXml;
                                using (System.IO.Stream result = wbe.Result)
                                    resultXml = XElement.Load(result);
                                // Without a dcount attribute, the old trains are kept. Settings
                                // are still saved, and the old list is shown again on pivot 1.
                                if (resultXml.Attribute("dcount") != null)
                                {
                                    App.trainDict.Clear();
                                    // The per-train cache is cleared with the list, so details
                                    // from an earlier search are fetched again.
                                    App.oneTrainDict.Clear();

                                    var query = from el in resultXml.Elements("train")
                                                select el;

                                    Boolean backgroundChanged = false;
                                    foreach (XElement el in query)
                                    {
                                        // Keyed by train id, so a repeated id overwrites the
                                        // earlier entry. A missing attribute throws, which leaves
                                        // the dictionary partly filled and sends control to
                                        // networkError.
                                        App.trainDict[el.Attribute("trid").Value] = new HSRTrain
                                         {
                                             trid = el.Attribute("trid").Value,
                                             depart = el.Attribute("depart").Value,
                                             arrive = el.Attribute("arrive").Value,
                                             discount = el.Attribute("discount").Value,
                                             url = el.Attribute("url").Value,
                                             background = !backgroundChanged ? "#D0FA741D" : "#D0AF5114"
                                         };
                                        // Rows alternate between the two colours. Three trains get
                                        // the first, second and first colour.
                                        backgroundChanged = !backgroundChanged;
                                    }
                                }
                                //save to isolated
                                App.saveSettings();

                                // The controls and pivot belong to the UI thread, so the callback
                                // posts this work to the dispatcher instead of touching them
                                // directly.
                                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                {
                                    setTrainListBox();
                                    this.pivot.SelectedIndex = 1;
                                    App.showLoading(false);
                                });
                            }
                            catch (Exception err)
                            {
                                networkError(err.ToString());
                            }
                            return;
                        });
                    wb.OpenReadAsync(new Uri(queryUri, UriKind.Absolute));
                    return;
                });
            bw.RunWorkerAsync();
        }

        private void networkError(String err)
        {
            // Reloads saved settings before reporting. Data cleared or partly filled by a failed
            // parse can then be replaced by what App.loadSettings restores. The popup and spinner
            // changes run on the UI thread.
            App.loadSettings();
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                toast.showPopUp("目前無法取得車次資訊");
                App.showLoading(false);
            });
        }
        #endregion

        private void ListPicker_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            (sender as ListPicker).Open();
        }

        private void setTrainListBox()
        {
            tableTH1From.Text = App.queryParameters["from"].Value;
            tableTH1To.Text = App.queryParameters["to"].Value;

            tableTH1.Visibility = Visibility.Visible;
            noQueryText.Visibility = Visibility.Collapsed;
            noResultText.Visibility = Visibility.Collapsed;

            // Set to null first, so assigning the Values collection again makes the list rebind
            // even when the same dictionary is reused.
            trainListBox.ItemsSource = null;
            if (App.trainDict.Count > 0)
            {
                // The date and time text comes from the values saved by the last query, not from
                // the pickers' current selection.
                tableTH2.Text = App.queryParameters["sdate"].Value + " " + App.queryParameters["timetable"].Value + "出發";
                trainListBox.ItemsSource = App.trainDict.Values;
                trainListStackPanel.Visibility = Visibility.Visible;
                tableTH1.Visibility = Visibility.Visible;
                noQueryText.Visibility = Visibility.Collapsed;
                noResultText.Visibility = Visibility.Collapsed;
            }
            else
            {
                trainListStackPanel.Visibility = Visibility.Collapsed;
                tableTH1.Visibility = Visibility.Visible;
                noQueryText.Visibility = Visibility.Collapsed;
                noResultText.Visibility = Visibility.Visible;
            }
        }

        private void trainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Resetting SelectedIndex to -1 at the end fires this handler again. The -1 check
            // ignores that second call, and the reset lets the same row be tapped twice.
            if (pageInited && (sender as ListBox).SelectedIndex != -1)
            {
                HSRTrain train = (sender as ListBox).SelectedItem as HSRTrain;
                // A cached train opens straight away. Otherwise queryOneTrain downloads the
                // details and navigates once they arrive.
                if (App.oneTrainDict.ContainsKey(train.trid))
                    NavigationService.Navigate(new Uri("/oneTrainPage.xaml?trid=" + train.trid, UriKind.Relative));
                else
                    queryOneTrain(train);
            }
            (sender as ListBox).SelectedIndex = -1;
        }

        #region queryOneTrain =============================
        
        public void queryOneTrain(HSRTrain train)
        {
            App.showLoading(true);
            // The train's stored url has every "amp;" replaced with "&" before it is appended as
            // the query string.
            String queryUri = App.baseurl + "query_one_train/?" + train.url.Replace("amp;", "&") + "&format=qml";

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(
                delegate(object s, DoWorkEventArgs e)
                {
                    WebClient wb = new WebClient();
                    wb.OpenReadCompleted += new OpenReadCompletedEventHandler(
                        delegate(object wbs, OpenReadCompletedEventArgs wbe)
                        {
                            if (wbe.Error != null)
                            {
                                networkError(wbe.Error.ToString());
                                return;
                            }
                            try
                            {
                                XElement resultXml;
                                using (System.IO.Stream result = wbe.Result)
                                    resultXml = XElement.Load(result);

                                //get prices
                                var query = from row in resultXml.Element("prices").Elements("row")
                                            select row;

                                // Each prices row adds one string and each timetables row adds one
                                // stop. A missing prices or timetables element, or a missing
                                // attribute, throws and is reported through networkError.
                                OneTrain oneTrain = new OneTrain();
                                foreach (var row in query)
                                {
                                    oneTrain.prices.Add(row.Attribute("price").Value);
                                }

                                //get timetables
                                var timetableQuery = from row in resultXml.Element("timetables").Elements("row")
                                                     select row;

                                Boolean backgroundChanged = false;

                                foreach (var row in timetableQuery)
                                {
                                    oneTrain.timetables.Add(new TimeTable
                                    {
                                        name = row.Attribute("name").Value,
                                        time = row.Attribute("time").Value,
                                        background = !backgroundChanged ? "#D0FA741D" : "#D0AF5114"
                                    });
                                    // Stops alternate colours the same way as the train rows.
                                    backgroundChanged = !backgroundChanged;
                                }

                                // Cached by train id, so the next tap on this train skips the
                                // network.
                                App.oneTrainDict[train.trid] = oneTrain;
                                //save to isolated
                                App.saveSettings();

                                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                {
                                    NavigationService.Navigate(new Uri("/oneTrainPage.xaml?trid=" + train.trid, UriKind.Relative));
                                });
                            }
                            catch (Exception err)
                            {
                                networkError(err.ToString());
                            }
                            return;
                        });
                    wb.OpenReadAsync(new Uri(queryUri, UriKind.Absolute));
                    return;
                });
            bw.RunWorkerAsync();
        }
        #endregion

        private void noQueryText_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tapping the no-query hint switches to pivot item 1.
            pivot.SelectedIndex = 1;
        }

        private void tableTH1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            //load station map
            String address = ((sender as StackPanel).Children[0] as TextBlock).Text;

            // The first child's text is put into the query string unescaped. MapPage matches it
            // against its station names.
            NavigationService.Navigate(new Uri("/MapPage.xaml?station=" + address, UriKind.Relative));
        }

        private void netBookingGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = new Uri("http://www.thsrc.com.tw/irs.html", UriKind.Absolute);
            webBrowserTask.Show();
        }

        private void phoneBookingGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            String text = "預約訂票可以預約28天內的車票，並請於預約的三日內完成取票。";
            // The call is placed only when the message box returns OK.
            if (MessageBox.Show(text) == MessageBoxResult.OK)
            {
                PhoneCallTask task = new PhoneCallTask();
                task.DisplayName = "高鐵語音訂票";
                task.PhoneNumber = "0240660000";
                task.Show();
            }
        }

        private void bannerGrid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Hands off to App.showMarketPlace with true.
            App.showMarketPlace(true);
        }
    }
}
