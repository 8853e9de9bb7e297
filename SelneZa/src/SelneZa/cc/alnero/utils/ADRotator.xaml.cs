/*
 * Rotates a banner among weighted ad items. On load it restores a cached item list from isolated
 * storage, adds a default item if the list is empty, and starts a background download of an XML
 * item list that replaces the list and is saved back. Refresh then picks an item by cumulative
 * weight, builds a front face (image or text) and a back face (text), starts a flip timer and
 * schedules itself again after the item's seconds. AddItem, randomPick and the download callback
 * share the static adList and the running weight_sum, so weight_sum is reset whenever the list is
 * cleared. Tapping opens the item's link in the browser or the marketplace.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SelneZa.cc.alnero.utils;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Google.AdMob.Ads.WindowsPhone7;
using Google.AdMob.Ads.WindowsPhone7.WPF;
using Microsoft.Phone.Tasks;
using System.Xml.Linq;

namespace SelneZa.cc.alnero.utils
{
    public partial class ADRotator : UserControl
    {
        /// <summary>
        /// Shared by every ADRotator instance. Each entry's weight_sum is the running total of
        /// weights up to and including it, which randomPick relies on.
        /// </summary>
        static List<ADItem> adList = new List<ADItem>();
        /// <summary>
        /// The item on display. The tap handler and the flip ticks read it, and it stays null until
        /// the first Refresh.
        /// </summary>
        ADItem selectedItem;
        DispatcherTimer dt;
        String AdItemUri = "http://adserver.example/server/www/media/aditems.xml";
        /// <summary>
        /// Counts flip ticks since StartTimer; the timer stops after the second.
        /// </summary>
        int count;
        /// <summary>
        /// Running total that AddItem stamps onto each item. Restoring a list from settings does
        /// not restore it, and the download resets it to 0 before refilling.
        /// </summary>
        int weight_sum = 0;
        public Boolean excludeFlag = true;
        public ADRotator()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(Component_Loaded);
            adRotator.Tap += new EventHandler<GestureEventArgs>(adRotator_Tap);
        }

        IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;
        void Component_Loaded(object sender, RoutedEventArgs e)
        {
            Random rand = new Random();
            int AdPercentage = rand.Next(100);
            if (AdPercentage < 0)
            {
                addAdMob();
                return;
            }

            // A list saved by an earlier download replaces the static list, so saved items can
            // show before the network reply arrives.
            if (userSettings.Contains("adList"))
            {
                adList = userSettings["adList"] as List<ADItem>;
            }
            // Must run before Refresh, because it guarantees at least the default item, so
            // randomPick has a last element to read.
            InitializeItems();

            Refresh();
        }



        /// <summary>
        /// Shows a newly picked item, its face on FrontGrid and its text on BackGrid, flips it with
        /// the timer and picks again after the item's seconds.
        /// </summary>
        public void Refresh()
        {
            selectedItem = randomPick();
            FrontGrid.Children.Clear();
            // An item with a non-empty image shows the picture on the front. Otherwise the front
            // repeats the text face, so both sides of the flip show the same text.
            if (selectedItem.image != null && selectedItem.image != "")
            {
                FrontGrid.Children.Add(getImageGrid(selectedItem.image, selectedItem.background));
            }
            else
            {
                FrontGrid.Children.Add(getTextGrid(selectedItem.text, selectedItem.foreground, selectedItem.background));
            }
            BackGrid.Children.Clear();
            BackGrid.Children.Add(getTextGrid(selectedItem.text, selectedItem.foreground, selectedItem.background));
            StartTimer();
            // Each call schedules the next one, so the rotation keeps going. With seconds 15, the
            // next pick comes 15000 ms later.
            UIHelper.SetTimeout(selectedItem.seconds * 1000, Refresh);
        }

        void adRotator_Tap(object sender, GestureEventArgs ge)
        {
            // With no item or a null link, the tap goes to the marketplace page. The default item
            // has an empty, non-null link and type currentApp, so it takes the first branch
            // inside.
            if (selectedItem != null && selectedItem.link != null)
            {
                try
                {
                    if (selectedItem.type == "currentApp")
                    {
                        // No ContentIdentifier is set, so the task opens the marketplace page of
                        // the running app.
                        MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                        marketplaceDetailTask.Show();
                        return;
                    }
                    else if (selectedItem.link.StartsWith("http://") || selectedItem.link.StartsWith("https://"))
                    {
                        WebBrowserTask wbt = new WebBrowserTask();
                        wbt.Uri = new Uri(selectedItem.link, UriKind.Absolute);
                        wbt.Show();
                    }
                    else
                    {
                        // Any other link is treated as a marketplace content identifier.
                        MarketplaceDetailTask task = new MarketplaceDetailTask();
                        task.ContentIdentifier = selectedItem.link;
                        task.Show();
                    }
                }
                catch (Exception ex) { };

            }
            else
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }
        }

        /// <summary>
        /// Builds the front face. The background brush comes from the colour string and falls back
        /// to dark grey (80, 80, 80); the picture is loaded from selectedItem.image.
        /// </summary>
        Grid getImageGrid(String image, string background)
        {
            Grid grid = new Grid();
            if (background != null && background != "")
            {
                grid.Background = GetColorFromHexa(background, Color.FromArgb(255, 80, 80, 80));
            }
            else
            {
                grid.Background = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
            }

            Image imgCtrl = new Image();
            imgCtrl.Source = new BitmapImage(new Uri(selectedItem.image));
            grid.Children.Add(imgCtrl);
            return grid;
        }

        /// <summary>
        /// Replaces any running flip timer, so only one timer drives the flips of the current item.
        /// The timer ticks every 5000 ms.
        /// </summary>
        private void StartTimer()
        {
            if (dt != null)
            {
                dt.Stop();
            }
            // Create timer
            dt = new System.Windows.Threading.DispatcherTimer();
            dt.Interval = new TimeSpan(0, 0, 0, 0, 5000);
            dt.Tick += new EventHandler(dt_Tick);
            dt.Start();
            // Reset after the timer is replaced, so the new item gets its two flips.
            count = 0;

        }

        /// <summary>
        /// Each tick turns the control over once: at 5 s the back text face comes forward, at 10 s
        /// the front returns, and the timer stops when count reaches 2.
        /// </summary>
        void dt_Tick(object sender, EventArgs e)
        {
            count++;
            if (dt != null && count >= 2)
                dt.Stop();
            // An item without text gets no flip, but the tick still counts toward stopping the
            // timer.
            if (selectedItem.text == null || selectedItem.text.Equals("")) return;
            Storyboard storyboard = new Storyboard();

            DoubleAnimation doubleAnimation = new DoubleAnimation();
            var easingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var projection = this.adRotator.Projection as PlaneProjection;
            doubleAnimation.EasingFunction = easingFunction;
            doubleAnimation.Duration = TimeSpan.FromMilliseconds(1000);
            doubleAnimation.From = projection.RotationX;
            // Adds 180 degrees to the current angle instead of setting a fixed one, so successive
            // flips keep turning the same way.
            doubleAnimation.To = projection.RotationX + 180;
            Storyboard.SetTarget(doubleAnimation, projection);
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(PlaneProjection.RotationXProperty));
            storyboard.Children.Add(doubleAnimation);


            ObjectAnimationUsingKeyFrames objectAnimation = new ObjectAnimationUsingKeyFrames();
            DiscreteObjectKeyFrame frame1 = new DiscreteObjectKeyFrame();
            frame1.KeyTime = TimeSpan.FromSeconds(0);
            // The BackGrid z-index toggles between 0 and 1 at 0.5 s. That is halfway through the 1
            // s rotation, when the plane is edge-on, so the face swap happens out of sight.
            int currentZIndex = Canvas.GetZIndex(this.BackGrid);
            frame1.Value = currentZIndex;
            objectAnimation.KeyFrames.Add(frame1);
            DiscreteObjectKeyFrame frame2 = new DiscreteObjectKeyFrame();
            frame2.KeyTime = TimeSpan.FromSeconds(0.5);
            frame2.Value = currentZIndex == 0 ? 1 : 0;
            objectAnimation.KeyFrames.Add(frame2);
            Storyboard.SetTarget(objectAnimation, BackGrid);
            Storyboard.SetTargetProperty(objectAnimation, new PropertyPath(Canvas.ZIndexProperty));
            storyboard.Children.Add(objectAnimation);
            storyboard.Begin();


        }

        /// <summary>
        /// Replaces the rotator's content with the default text grid, then adds a banner ad over
        /// it.
        /// </summary>
        public void addAdMob()
        {
            BannerAd ad = new BannerAd();
            ad.AdUnitID = "YOUR_ADMOB_AD_UNIT_ID";
            ad.AdFailed += (s, err) => { };
            Grid grid = getDefaultGrid();
            this.adRotator.Children.Clear();
            this.adRotator.Children.Add(grid);
            this.adRotator.Children.Add(ad);
        }

        /// <summary>
        /// Builds a centred 24-point text face. Empty or null colour strings fall back to a dark
        /// grey background and white text; unparsable ones fall back the same way through
        /// GetColorFromHexa.
        /// </summary>
        Grid getTextGrid(String text, String foreground, String background)
        {
            Grid grid = new Grid();
            if (background != null && background != "")
            {
                grid.Background = GetColorFromHexa(background, Color.FromArgb(255, 80, 80, 80));
            }
            else
            {
                grid.Background = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
            }

            TextBlock txt = new TextBlock() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 24, Text = text };
            if (foreground != null && foreground != "")
            {
                txt.Foreground = GetColorFromHexa(foreground, Colors.White);
            }
            else
            {
                txt.Foreground = new SolidColorBrush(Colors.White);
            }
            grid.Children.Add(txt);
            return grid;
        }

        /// <summary>
        /// Parses an #AARRGGBB string two hex digits at a time, starting at index 1. For example,
        /// "#FF333333" gives alpha 255 and red, green and blue 0x33 = 51. A string too short to
        /// reach index 8, such as the six-digit "#333333", or one with non-hex digits, throws and
        /// returns the default colour.
        /// </summary>
        public static SolidColorBrush GetColorFromHexa(string hexaColor, Color defaultColor)
        {
            try
            {
                return new SolidColorBrush(Color.FromArgb((byte)Convert.ToInt32(hexaColor.Substring(1, 2), 16), (byte)Convert.ToInt32(hexaColor.Substring(3, 2), 16), (byte)Convert.ToInt32(hexaColor.Substring(5, 2), 16), (byte)Convert.ToInt32(hexaColor.Substring(7, 2), 16)));
            }
            catch (Exception ex)
            {
                return new SolidColorBrush(defaultColor);
            }
        }


        /// <summary>
        /// Face shown under the banner ad: a fixed message on dark grey.
        /// </summary>
        Grid getDefaultGrid()
        {
            Grid grid = new Grid();
            grid.Background = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
            TextBlock txt = new TextBlock() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 24, Text = "感謝下載使用，購買完整版以支持我們!", Foreground = new SolidColorBrush(Colors.White) };
            grid.Children.Add(txt);
            return grid;
        }

        /// <summary>
        /// Adds the default item if the list is empty, then fetches the remote XML list on a worker
        /// and rebuilds the list from it.
        /// </summary>
        void InitializeItems()
        {
            //預設
            if (adList.Count == 0)
            {
                AddItem(new ADItem() { name = "default", weight = 1, text = "如果您喜歡我們的軟體，請購買完整版", foreground = "#FFFFFFFF", background = "#FF333333", type = "currentApp", seconds = 10, link = "", image = "" });
            }
            // The tick count makes each request URL unique, so a cached response is not reused.
            string queryUri = AdItemUri + "?r=" + DateTime.Now.Ticks;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) => {
                WebClient client = new WebClient();
                client.OpenReadCompleted += (wbs, wbe) => {
                    // On a download error the current list is kept.
                    if (wbe.Error != null)
                    {
                        return;
                    }
                    try
                    {
                        var doc = XElement.Load(wbe.Result);
                        // Display time for the whole list: 15 s unless the root has a seconds
                        // attribute. An item's own seconds attribute overrides it.
                        int secs = 15;
                        if (doc.Attribute("seconds") != null)
                        {
                            secs = Convert.ToInt32(doc.Attribute("seconds").Value);
                        }

                        // The old list is dropped only when the reply contains items. weight_sum
                        // is reset at the same time, so the new cumulative totals start from 0.
                        if (doc.Elements("ADItem").Count() > 0)
                        {
                            adList.Clear();
                            weight_sum = 0;
                        }
                        foreach (var adItem in doc.Elements("ADItem"))
                        {
                            ADItem item = new ADItem();
                            if (adItem.Attribute("name") != null)
                            {
                                item.name = adItem.Attribute("name").Value;
                            }
                            if (adItem.Attribute("type") != null)
                            {
                                item.type = adItem.Attribute("type").Value;
                            }
                            if (adItem.Attribute("weight") != null)
                            {
                                // A missing weight leaves 0, which gives the item a zero-width
                                // range in randomPick.
                                item.weight = Convert.ToInt32(adItem.Attribute("weight").Value);
                            }
                            if (adItem.Attribute("text") != null)
                            {
                                item.text = adItem.Attribute("text").Value;
                            }
                            if (adItem.Attribute("foreground") != null)
                            {
                                item.foreground = adItem.Attribute("foreground").Value;
                            }
                            if (adItem.Attribute("background") != null)
                            {
                                item.background = adItem.Attribute("background").Value;
                            }
                            if (adItem.Attribute("link") != null)
                            {
                                item.link = adItem.Attribute("link").Value;
                            }
                            if (adItem.Attribute("image") != null)
                            {
                                item.image = adItem.Attribute("image").Value;
                            }
                            item.seconds = secs;
                            if (adItem.Attribute("seconds") != null)
                            {
                                item.seconds = Convert.ToInt32(adItem.Attribute("seconds").Value);
                            }
                            AddItem(item);
                        }
                        // Stores the rebuilt list under the adList key, which Component_Loaded
                        // reads on the next load.
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            userSettings["adList"] = adList;
                        });
                    }
                    catch (Exception ex) { 
                    }
                };
                client.OpenReadAsync(new Uri(queryUri, UriKind.Absolute));
            };
            bw.RunWorkerAsync();

        }


        /// <summary>
        /// Appends an item and stamps it with the running total. For example, weights 3, 1 and 2
        /// give weight_sum values of 3, 4 and 6.
        /// </summary>
        void AddItem(ADItem item)
        {
            weight_sum += item.weight;
            item.weight_sum = weight_sum;
            adList.Add(item);
        }


        /// <summary>
        /// Draws randWeight in [0, last weight_sum) and returns the first item whose total exceeds
        /// it. With totals 3, 4 and 6, draws 0 to 2 pick the first item, 3 picks the second, and 4
        /// or 5 pick the third. An empty list throws on the index; a total of 0 makes every
        /// comparison fail, so the first item is returned.
        /// </summary>
        ADItem randomPick()
        {
            Random rand = new Random();
            int randWeight = rand.Next(0, adList[adList.Count() - 1].weight_sum);
            foreach (ADItem item in adList)
            {
                if (randWeight < item.weight_sum) return item;
            }
            return adList[0];

        }
    }
    /// <summary>
    /// One ad entry, either parsed from the XML list or restored from settings. weight_sum is the
    /// cumulative weight set by AddItem, and seconds is how long Refresh shows the item before the
    /// next pick.
    /// </summary>
    public class ADItem
    {
        public String name { get; set; }
        public String type { get; set; }
        public String link { get; set; }
        public String text { get; set; }
        public String image { get; set; }
        public int weight { get; set; }
        public int weight_sum { get; set; }
        public String foreground { get; set; }
        public String background { get; set; }
        public int seconds { get; set; }
    }
}
