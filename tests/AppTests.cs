using System;
using System.Collections.Generic;
using System.Globalization;
using System.Device.Location;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using cc.alnero.utils;
using hsr;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Scheduler;
using SelneZa.cc.alnero.utils;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>The app started as the phone starts it, on its own settings folder, with the server replacement.</summary>
    public sealed class Phone : IDisposable
    {
        /// <summary>
        /// Not readonly: WithServerDown stops this instance and stores a restarted one here.
        /// </summary>
        public Servers Servers;
        public readonly PhoneHost Host;
        public readonly StringWriter Device = new StringWriter();
        public readonly DateTime Started;
        public readonly string LaunchScreen;

        public Phone()
        {
            // Set before PhoneHost.Start, so the app keeps its settings in a new empty folder and
            // the launch screen does not depend on earlier runs.
            Environment.SetEnvironmentVariable("PHONE_ISOLATED_STORAGE", Directory.CreateTempSubdirectory().FullName);
            Servers = Servers.Start();
            // The proxy address is known only once Servers.Start has run, and it must be set
            // before the host starts so the app's web requests reach the replacement.
            Environment.SetEnvironmentVariable("http_proxy", Servers.Proxy);
            // Swapped in before the host starts, so output written during launch also lands in
            // Device.
            PhoneDevice.Out = TextWriter.Synchronized(Device);
            // Taken just before the host starts; Start_TimetableDefaultsToTheHalfHourOfNow
            // compares the launch screen's time picker with it.
            Started = DateTime.Now;
            Host = PhoneHost.Start();
            // Kept here because the tests that follow change pages and pickers, and the launch
            // checks may run after them.
            LaunchScreen = Host.Screen();
        }

        public void Dispose() => Servers.Stop();
    }

    public class AppTests : IClassFixture<Phone>
    {
        readonly Phone phone;
        readonly PhoneHost host;
        static Dispatcher Ui => Deployment.Current.Dispatcher;

        /// <summary>
        /// xUnit builds a new AppTests for each test, so this runs before every one. It drains
        /// answers that an earlier test queued but no MessageBox took, since they would otherwise
        /// answer this test's first question. It then backs out to home, and only after that clears
        /// the output, so Said() holds nothing from earlier tests or from going back.
        /// </summary>
        public AppTests(Phone phone)
        {
            this.phone = phone;
            host = phone.Host;
            while (PhoneDevice.Answers.TryTake(out _)) { }
            Home();
            lock (PhoneDevice.Out) phone.Device.GetStringBuilder().Clear();
        }

        /// <summary>Back keys until the first page's first tab.</summary>
        void Home() => Ui.Invoke(() => { while (host.Frame.BackKey()) { } });

        /// <summary>
        /// Casting through object lets any T compile; an element of another type throws
        /// InvalidCastException here.
        /// </summary>
        T El<T>(string name) => (T)(object)host.Find(name);
        string Text(string name) => El<TextBlock>(name).Text;
        /// <summary>
        /// TextWriter.Synchronized gives a writer that takes this same lock for each write, so
        /// Device is never read in the middle of a write.
        /// </summary>
        string Said() { lock (PhoneDevice.Out) return phone.Device.ToString(); }
        /// <summary>
        /// Invoke waits until f has run on the UI thread, so result is set before it is returned,
        /// and whatever f throws is thrown again here.
        /// </summary>
        static T OnUi<T>(Func<T> f) { T result = default; Ui.Invoke(() => result = f()); return result; }

        /// <summary>
        /// Checks the condition on the UI thread every 50 ms and fails with "timed out" once the
        /// time is up; the default 10 seconds allow about 200 checks.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!OnUi(condition))
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Picks by index. fromPicker and toPicker run over the 8 stations, 0 being 台北 and 7 左營.
        /// time counts half hours from 06:30, so 0 is 06:30 and 34 is 06:30 plus 17 hours, which is
        /// 23:30. date 0 is today, and fromOrDestPicker 0 means departing.
        /// </summary>
        void Search(int from, int to, int time, int date = 0)
        {
            foreach (var command in new[] { "pick pivot 0", "pick fromPicker " + from, "pick toPicker " + to, "pick sdatePicker " + date,
                "pick timetablePicker " + time, "pick fromOrDestPicker 0", "tap SearchButton" })
                host.Do(command);
        }

        /// <summary>
        /// The servers come back on the same port, so the http_proxy set by the fixture still
        /// reaches them, and the finally restarts them even when the action fails an assertion.
        /// </summary>
        void WithServerDown(Action action)
        {
            int port = new Uri(phone.Servers.Proxy).Port;
            phone.Servers.Stop();
            try { action(); }
            finally { phone.Servers = Servers.Start(port); }
        }

        [Fact]
        public void Start_ShowsMainPageWithTrialPickers()
        {
            // Reads the launch screen kept by the fixture, so changes made by other tests do not
            // show: 8 stations, 5 dates, 35 half-hour slots from 06:30 to 23:30, and the trial's
            // market grid and ad banner.
            string screen = phone.LaunchScreen;
            Assert.StartsWith("== MainPage", screen);
            Assert.Contains("fromPicker: 台北 (1 of 8)", screen);
            Assert.Contains("toPicker: 左營 (8 of 8)", screen);
            Assert.Contains("sdatePicker: " + phone.Started.ToString("yyyy/MM/dd"), screen);
            Assert.Contains(" (1 of 5)", screen);
            Assert.Matches(@"timetablePicker: \d\d:\d\d \(\d+ of 35\)", screen);
            Assert.Contains("fromOrDestPicker: 出發 (1 of 2)", screen);
            var times = El<ListPicker>("timetablePicker").ItemsSource.Cast<KeyValuePair<string, string>>().ToList();
            Assert.Equal(("06:30", "23:30"), (times.First().Value, times.Last().Value));
            Assert.Equal(new[] { "出發", "抵達" }, El<ListPicker>("fromOrDestPicker").ItemsSource.Cast<KeyValuePair<string, string>>().Select(p => p.Value));
            Assert.Equal("版本編號 1.0.2(t)", Text("versionTextBlock"));
            Assert.Equal(Visibility.Visible, El<Grid>("showMarket").Visibility);
            Assert.IsType<ADRotator>(El<Grid>("bannerGrid").Children.Single());
        }

        [Fact]
        public void Start_TimetableDefaultsToTheHalfHourOfNow()
        {
            var shown = TimeSpan.Parse(System.Text.RegularExpressions.Regex.Match(phone.LaunchScreen, @"timetablePicker: (\d\d:\d\d)").Groups[1].Value);
            var now = phone.Started.TimeOfDay;
            // Worked case: started at 08:29:58 and loaded at 08:30:01, the picker shows 08:30, so
            // now minus shown is -3 s, inside the 5-second slack. Started at 08:44, it shows
            // 08:30, and the 14-minute difference stays under 30 minutes.
            if (now < new TimeSpan(6, 30, 0))
                Assert.Equal(new TimeSpan(6, 30, 0), shown);
            else
                Assert.InRange(now - shown, TimeSpan.FromSeconds(-5), TimeSpan.FromSeconds(30 * 60 - 1)); // the page loads just after Started
        }

        [Fact]
        public void Search_ListsTrainsOnResultsTab_OrSaysNoneFound()
        {
            // 台北 to 左營, today, from 06:30. The results land on pivot tab 1, and the first three
            // trains alternate between two background colours.
            Search(0, 7, 0);
            Assert.Equal(1, El<Pivot>("pivot").SelectedIndex);
            Assert.Equal(("台北", "左營"), (Text("tableTH1From"), Text("tableTH1To")));
            Assert.Equal(DateTime.Now.ToString("yyyy/MM/dd"), Text("tableTH2").Substring(0, 10));
            Assert.EndsWith(" 06:30出發", Text("tableTH2"));
            var trains = El<ListBox>("trainListBox").ItemsSource.Cast<HSRTrain>().ToList();
            Assert.Equal("車次101 06:30出發 08:32抵達", trains[0].ToString());
            Assert.Equal(new[] { "#D0FA741D", "#D0AF5114", "#D0FA741D" }, trains.Take(3).Select(t => t.background));
            Assert.Equal(Visibility.Collapsed, El<TextBlock>("noResultText").Visibility);

            Search(0, 7, 34); // no train leaves after 23:30
            Assert.Equal(Visibility.Visible, El<TextBlock>("noResultText").Visibility);
            Assert.Equal(Visibility.Collapsed, El<Border>("trainListStackPanel").Visibility);
        }

        [Fact]
        public void Search_ServerDown_ShowsToast()
        {
            // The request fails while the servers are down. The toast comes later, so the test
            // waits for its text and then waits for it to hide by itself.
            WithServerDown(() => Search(0, 7, 0));
            WaitFor(() => Text("toastTextBlock") == "目前無法取得車次資訊");
            Assert.Equal(Visibility.Visible, El<Grid>("toastGrid").Visibility);
            WaitFor(() => El<Grid>("toastGrid").Visibility == Visibility.Collapsed);
        }

        [Fact]
        public void OneTrain_ShowsFaresAndStops_SecondTimeWithoutRequest()
        {
            Search(0, 4, 0); // 台北 to 台中: 101 stops everywhere, 201 passes 桃園 and 新竹
            host.Do("pick trainListBox 1");
            Assert.IsType<oneTrainPage>(host.Frame.Content);
            Assert.Equal(("台北", "台中"), (Text("tableTH1From"), Text("tableTH1To")));
            Assert.Equal("車次201 07:00出發 08:02抵達", Text("tableTH2"));
            // The server's fares for 166 km: 710, 1135, 640, 355, 567, 320, 674, 1078; the page shows 0, 1, 3, 4, 6 and 7.
            Assert.Equal(new[] { "710", "1135", "355", "567", "674", "1078" }, new[] { 0, 1, 3, 4, 6, 7 }.Select(i => Text("priceGrid" + i)));
            var stops = El<ListBox>("timeTableListBox").ItemsSource.Cast<TimeTable>().ToList();
            Assert.Equal(8, stops.Count);
            Assert.Equal(("台北", "07:00"), (stops[0].name, stops[0].time));
            Assert.Equal(("桃園", "-"), (stops[2].name, stops[2].time));

            host.Do("back");
            // The second pick runs with the servers down, so the fares can only come from what the
            // first visit kept.
            WithServerDown(() => host.Do("pick trainListBox 1"));
            Assert.IsType<oneTrainPage>(host.Frame.Content);
            Assert.Equal("710", Text("priceGrid0"));
        }

        [Fact]
        public void Map_ShowsTheFromStation()
        {
            // 台中 to 左營, so tableTH1 names 台中 both on the results tab and, after going back, on the
            // train page.
            Search(4, 7, 0);
            host.Do("tap tableTH1");
            Assert.IsType<MapPage>(host.Frame.Content);
            Assert.Equal("高鐵台中站", Text("titleText"));
            Assert.Equal(Visibility.Visible, El<MapLayer>("pushpinLayer").Visibility);
            var pin = (GeoCoordinate)El<Pushpin>("pushpin").GetValue(MapLayer.PositionProperty);
            Assert.Equal((24.1122, 120.6156), (pin.Latitude, pin.Longitude));
            Assert.Same(pin, El<Map>("map").Center);

            host.Do("back");
            host.Do("pick trainListBox 0");
            host.Do("tap tableTH1");
            Assert.Equal("高鐵台中站", Text("titleText"));

            host.Do("open /MapPage.xaml?station=高雄");
            Assert.Equal(Visibility.Collapsed, El<MapLayer>("pushpinLayer").Visibility);

            // CurrentCulture belongs to a thread, so it is read, set and restored on the UI
            // thread, where the test expects the page to read its coordinates. de-DE checks that
            // 24.1122 still parses with a comma culture. The finally puts the old culture back for
            // the tests that share this thread.
            var culture = OnUi(() => CultureInfo.CurrentCulture);
            Ui.Invoke(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE")); // a comma decimal separator
            try { host.Do("open /MapPage.xaml?station=台中"); }
            finally { Ui.Invoke(() => CultureInfo.CurrentCulture = culture); }
            Assert.Equal(24.1122, El<Map>("map").Center.Latitude);
        }

        [Fact]
        public void Reminder_SetTenMinutesBefore_RefusedWhenGone_RemovedWhenOpened()
        {
            Search(0, 7, 0, date: 1); // 101 leaves 台北 at 06:30 tomorrow
            host.Do("pick trainListBox 0");
            // Two answers are queued ahead of the tap, as each MessageBox takes one; any left over
            // are drained by the next test's constructor.
            PhoneDevice.Answers.Add("ok");
            PhoneDevice.Answers.Add("ok");
            host.Do("tap THSRCButton");
            // 06:30 less 10 minutes gives 06:20 tomorrow, and its Ticks also make up the
            // reminder's name.
            var begin = DateTime.Today.AddDays(1).AddHours(6).AddMinutes(20);
            var reminder = ScheduledActionService.GetActions<Reminder>().Single();
            Assert.Equal(("HSR_" + begin.Ticks, begin), (reminder.Name, reminder.BeginTime));
            Assert.Contains("車次101", reminder.Content);
            Assert.Contains("鬧鈴設定完成", Said());

            // Opening the reminder's own link is expected to remove it.
            host.Do("open " + reminder.NavigationUri.OriginalString);
            Assert.Empty(ScheduledActionService.GetActions<Reminder>());

            if (DateTime.Now.TimeOfDay < new TimeSpan(6, 40, 0))
                return; // today's first train hasn't left yet, and the date picker offers no earlier day
            Home();
            Search(0, 7, 0);
            host.Do("pick trainListBox 0");
            // This time a single answer, for the refusal message; no reminder may be left
            // afterwards.
            PhoneDevice.Answers.Add("ok");
            host.Do("tap THSRCButton");
            Assert.Contains("已經超過該車次的出發時間，請找下一車次。", Said());
            Assert.Empty(ScheduledActionService.GetActions<Reminder>());
        }

        [Fact]
        public void Booking_OnTheWeb_ByPhoneAfterTheNotice_FromTheTrainPage()
        {
            // Pivot tab 2 holds the booking grids. Phone booking asks first, so a cancel must not
            // dial and only the later ok does.
            host.Do("pick pivot 2");
            host.Do("tap netBookingGrid");
            Assert.Contains("opens browser http://www.thsrc.com.tw/irs.html", Said());
            PhoneDevice.Answers.Add("cancel");
            host.Do("tap phoneBookingGrid");
            Assert.DoesNotContain("opens call", Said());
            PhoneDevice.Answers.Add("ok");
            host.Do("tap phoneBookingGrid");
            Assert.Contains("opens call 高鐵語音訂票 0240660000", Said());

            Search(0, 7, 0);
            host.Do("pick trainListBox 0");
            host.Do("tap bookingButton");
            Assert.Contains("opens browser https://irs.thsrc.com.tw/IMINT", Said());
        }

        [Fact]
        public void Buy_BannerAsksThenOpensTheStore()
        {
            // cancel first: the question is shown but the store is not opened. ok on the second
            // tap opens it.
            PhoneDevice.Answers.Add("cancel");
            host.Do("tap bannerGrid");
            Assert.Contains("前往購買完整版？", Said());
            Assert.DoesNotContain("opens store", Said());
            PhoneDevice.Answers.Add("ok");
            host.Do("tap bannerGrid");
            Assert.Contains("opens store this app", Said());
        }

        [Fact]
        public void Tabs_NoQueryTextOpensResults_BackReturnsToSearch()
        {
            // The same page object must remain after back, because back only returns to tab 0
            // instead of leaving the page.
            var page = host.Frame.Content;
            host.Do("tap noQueryText");
            Assert.Equal(1, El<Pivot>("pivot").SelectedIndex);
            host.Do("back");
            Assert.Equal(0, El<Pivot>("pivot").SelectedIndex);
            Assert.Same(page, host.Frame.Content);
        }

        [Fact]
        public void AdBanner_RotatesWeightedItems_FlipsText_OpensLinks()
        {
            var ad = (ADRotator)El<Grid>("bannerGrid").Children.Single();
            var list = (List<ADItem>)typeof(ADRotator).GetField("adList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // adList is a private static field read by reflection and is filled in later, so the
            // test waits for three items whose weights 3, 1 and 2 add up to 6 at the last one.
            WaitFor(() => list.Count == 3 && list[2].weight_sum == 6);
            var front = (Grid)ad.FindName("FrontGrid");
            var shown = OnUi(() => front.Children.Single());
            WaitFor(() => front.Children.Single() != shown, 15); // the next pick, after the item's seconds

            var pick = typeof(ADRotator).GetMethod("randomPick", BindingFlags.NonPublic | BindingFlags.Instance);
            // By weights 3, 1 and 2 out of 6, 6000 picks should give about 3000, 1000 and 2000;
            // the ranges allow 300, 200 and 300 either way.
            var counts = Enumerable.Range(0, 6000).Select(_ => ((ADItem)pick.Invoke(ad, null)).name).GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
            Assert.InRange(counts["timetable"], 2700, 3300); // weights 3, 1, 2
            Assert.InRange(counts["apps"], 800, 1200);
            Assert.InRange(counts["banner"], 1700, 2300);

            var selected = typeof(ADRotator).GetField("selectedItem", BindingFlags.NonPublic | BindingFlags.Instance);
            var tick = typeof(ADRotator).GetMethod("dt_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
            var back = (Grid)ad.FindName("BackGrid");
            var face = (Grid)ad.FindName("adRotator");
            // The ticks and taps all run inside one Invoke, so the timer's own ticks, queued to
            // the same thread, cannot change selectedItem or the ZIndex in between.
            Ui.Invoke(() =>
            {
                // The back grid's ZIndex is expected to become 1 - z after the first tick (0
                // becomes 1, for example) and to stay so after the second.
                int z = Canvas.GetZIndex(back);
                selected.SetValue(ad, list.Single(i => i.name == "timetable"));
                tick.Invoke(ad, new object[] { null, EventArgs.Empty });
                Assert.Equal(1 - z, Canvas.GetZIndex(back));
                selected.SetValue(ad, list.Single(i => i.name == "banner"));
                tick.Invoke(ad, new object[] { null, EventArgs.Empty });
                Assert.Equal(1 - z, Canvas.GetZIndex(back));

                face.RaiseTap();
                Assert.Contains("opens browser http://adserver.example/", Said());
                selected.SetValue(ad, list.Single(i => i.name == "apps"));
                face.RaiseTap();
                Assert.Contains("opens store 5b0f2c64-8d1e-4b7a-9c3f-0e6d2a1b7c55", Said());
                // An item of type currentApp with an empty link is expected to open this app's own
                // store page.
                selected.SetValue(ad, new ADItem { name = "default", type = "currentApp", link = "" });
                face.RaiseTap();
                Assert.Contains("opens store this app", Said());
            });
        }

        [Fact]
        public void SelneZa_ToastQueue_License_SetTimeout_Colours()
        {
            Toast toast = null;
            using var ran = new ManualResetEventSlim();
            // Right after this Invoke returns, the first toast is expected to be still up and the
            // 300 ms timeout not yet run; the second toast shows only after the first goes.
            Ui.Invoke(() =>
            {
                toast = new Toast();
                toast.showPopUp("first");
                toast.showPopUp("second");
                UIHelper.SetTimeout(300, ran.Set);
            });
            var text = (TextBlock)toast.FindName("toastTextBlock");
            Assert.Equal("first", OnUi(() => text.Text));
            Assert.False(ran.IsSet);
            Assert.True(ran.Wait(5000));
            WaitFor(() => text.Text == "second");

            var license = new License();
            Assert.Equal("Stand-in", license.GetManufacturer());
            Assert.False(license.CheckNokia());
            Assert.Equal(20, license.GetDeviceUniqueID().Length);
            Assert.True(license.IsTrial());

            // In #80336699 the first pair is alpha (0x80), then red, green and blue; a four-digit
            // string falls back to the given white.
            var c = ADRotator.GetColorFromHexa("#80336699", Colors.White).Color;
            Assert.Equal((0x80, 0x33, 0x66, 0x99), (c.A, c.R, c.G, c.B));
            Assert.Equal(Colors.White, ADRotator.GetColorFromHexa("#FF33", Colors.White).Color);
        }

        [Fact]
        public void StartCommand_TakesTypedTaps_AndSavedResultsComeBack()
        {
            // A new folder of its own, so the first run starts without saved settings and the
            // second sees what the first saved.
            string dir = Directory.CreateTempSubdirectory().FullName;
            // fromPicker 1 is 板橋 and time 0 is 06:30, so train 101 shows as leaving 板橋 at 06:39.
            string first = RunHost(dir, "pick pivot 1", "show", "pick fromPicker 1", "pick timetablePicker 0", "tap SearchButton", "show", "tap tableTH1", "show", "back", "show", "quit");
            // Splitting on the "== " that starts each screen gives the screens in the order they
            // were shown.
            string[] screens = first.Split("== ");
            Assert.Contains("noQueryText", screens[2]);
            Assert.Contains("tableTH1From: 板橋", screens[3]);
            Assert.Contains("車次101 06:39出發 08:32抵達", screens[3]);
            Assert.StartsWith("MapPage", screens[4]);
            Assert.Contains("titleText: 高鐵板橋站", screens[4]);
            Assert.StartsWith("MainPage", screens[5]);

            // Same folder: the start station and the last results come back without a search, so
            // the results tab no longer shows noQueryText.
            string second = RunHost(dir, "show", "pick pivot 1", "show", "quit");
            Assert.Contains("fromPicker: 板橋 (2 of 8)", second);
            Assert.Contains("車次101 06:39出發 08:32抵達", second.Split("== ").Last());
            Assert.DoesNotContain("noQueryText", second);
        }

        static string RunHost(string settings, params string[] commands)
        {
            // Runs the host assembly as its own process through dotnet, so its settings folder and
            // UI thread are apart from the fixture's.
            var start = new ProcessStartInfo("dotnet", typeof(PhoneHost).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["PHONE_ISOLATED_STORAGE"] = settings;
            using var process = Process.Start(start);
            // All commands are written at once and stdin is closed. The output is read to the end
            // before WaitForExit, because waiting first could block on a full output pipe.
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }
    }
}
