using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using SelneZa.cc.alnero.utils;
using System.Collections.Generic;
using Microsoft.Phone.Tasks;
using Microsoft.Devices;
using Microsoft.Xna.Framework;
using System.Windows.Controls.Primitives;

namespace hsr
{
    public partial class App : Application
    {
        public static string baseurl = "http://trainapp.example/hsrt/";



        /// <summary>
        /// Keyed by train number; oneTrainPage reads the same key here and in oneTrainDict, so both
        /// must hold an entry for any train it is opened with.
        /// </summary>
        public static Dictionary<string, HSRTrain> trainDict = new Dictionary<string, HSRTrain>();

        public static Dictionary<string, OneTrain> oneTrainDict = new Dictionary<string, OneTrain>();

        /// <summary>
        /// Entries "from", "to" and "sdate" are read by oneTrainPage; for "sdate" the Key must be a
        /// date string that DateTime.Parse accepts.
        /// </summary>
        public static Dictionary<string, KeyValuePair<String, String>> queryParameters = new Dictionary<string, KeyValuePair<String, String>>();

        public static string versionNo = "1.0.2";

        public static string versionStr = "";


        public static bool listPickerOptionsLoaded = false;

        public static Dictionary<string, string> cityList = new Dictionary<string, string>();

        public static Dictionary<string, string> sdateList = new Dictionary<string, string>();

        public static Dictionary<string, string> timetableList = new Dictionary<string, string>();

        public static Dictionary<string, string> FromOrDestList = new Dictionary<string, string>();



        public static IsolatedStorageSettings userSettings = IsolatedStorageSettings.ApplicationSettings;
        public static bool settingsLoaded = false;


        public static String getVersion()
        {
            // Yields the version number followed by "t" or "p" in parentheses once CheckLicense
            // has run; before that the parentheses are empty.
            return "版本編號 " + versionNo + "(" + versionStr + ")";
        }


        /// <summary>
        /// Rebuilds every picker list from scratch, so calling it again replaces rather than
        /// appends entries.
        /// </summary>
        public static void loadListPickerOptions()
        {
            cityList.Clear();
            cityList["1"] = "台北";
            cityList["2"] = "板橋";
            cityList["3"] = "桃園";
            cityList["4"] = "新竹";
            cityList["5"] = "台中";
            cityList["6"] = "嘉義";
            cityList["7"] = "台南";
            cityList["8"] = "左營";

            sdateList.Clear();
            String[] week = { "(日)", "(一)", "(二)", "(三)", "(四)", "(五)", "(六)" };

            // Trial users get five selectable days starting today instead of thirty; this depends
            // on CheckLicense having set _isTrial first.
            int dayRange = 30;
            if (_isTrial == true)
            {
                dayRange = 5;
            }

            for (int i = 0; i < dayRange; i++)
            {
                // Day 0 is today, so the range ends at day 29 (or day 4 in trial).
                DateTime aDay = DateTime.Now.AddDays(i);
                // DayOfWeek counts Sunday as 0, matching the order of the week array.
                sdateList[aDay.ToString("yyyy/MM/dd")] = aDay.ToString("yyyy/MM/dd") + week[Convert.ToInt32(aDay.DayOfWeek)];
            }


            timetableList.Clear();

            timetableList["06:30"] = "06:30";
            timetableList["07:00"] = "07:00";
            timetableList["07:30"] = "07:30";
            timetableList["08:00"] = "08:00";
            timetableList["08:30"] = "08:30";
            timetableList["09:00"] = "09:00";
            timetableList["09:30"] = "09:30";
            timetableList["10:00"] = "10:00";
            timetableList["10:30"] = "10:30";
            timetableList["11:00"] = "11:00";
            timetableList["11:30"] = "11:30";
            timetableList["12:00"] = "12:00";
            timetableList["12:30"] = "12:30";
            timetableList["13:00"] = "13:00";
            timetableList["13:30"] = "13:30";
            timetableList["14:00"] = "14:00";
            timetableList["14:30"] = "14:30";
            timetableList["15:00"] = "15:00";
            timetableList["15:30"] = "15:30";
            timetableList["16:00"] = "16:00";
            timetableList["16:30"] = "16:30";
            timetableList["17:00"] = "17:00";
            timetableList["17:30"] = "17:30";
            timetableList["18:00"] = "18:00";
            timetableList["18:30"] = "18:30";
            timetableList["19:00"] = "19:00";
            timetableList["19:30"] = "19:30";
            timetableList["20:00"] = "20:00";
            timetableList["20:30"] = "20:30";
            timetableList["21:00"] = "21:00";
            timetableList["21:30"] = "21:30";
            timetableList["22:00"] = "22:00";
            timetableList["22:30"] = "22:30";
            timetableList["23:00"] = "23:00";
            timetableList["23:30"] = "23:30";


            FromOrDestList.Clear();
            FromOrDestList["From"] = "出發";
            FromOrDestList["Dest"] = "抵達";

            listPickerOptionsLoaded = true;
        }


        public static void loadSettings()
        {

            try
            {
                // Reading a key that was never stored throws, and the catch then writes the
                // current in-memory defaults so the next load succeeds.
                trainDict = userSettings["trainDict"] as Dictionary<string, HSRTrain>;
                oneTrainDict = userSettings["oneTrainDict"] as Dictionary<string, OneTrain>;
                queryParameters = userSettings["queryParameters"] as Dictionary<string, KeyValuePair<String, String>>;
            }
            catch (Exception)
            {
                // A failure partway through leaves earlier dictionaries already replaced by stored
                // values before saving.
                saveSettings();
            }

            settingsLoaded = true;
        }

        public static void saveSettings()
        {

            setSetting("trainDict", trainDict);
            setSetting("oneTrainDict", oneTrainDict);
            setSetting("queryParameters", queryParameters);


        }

        private static void setSetting(String key, Object value)
        {
            // The indexer would also add a missing key, but this keeps add and update explicit;
            // Save is called on every write, so saveSettings persists three times.
            if (userSettings.Contains(key))
            {
                userSettings[key] = value;
            }
            else
            {
                userSettings.Add(key, value);
            }
            userSettings.Save();
        }



        public static Popup mySplash = new Popup();
        public static bool mySplashInited = false;
        public static void showSplash(bool show)
        {
            // mySplashInited is never set to true here, so each call creates a new SplashPopup
            // child.
            // The child and the popup state must change on the UI thread; BeginInvoke allows this
            // to be called from network callbacks.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                if (mySplashInited == false)
                {
                    mySplash.Child = new SplashPopup();
                }
                if (show == true)
                {
                    mySplash.IsOpen = true;
                }
                else
                {
                    mySplash.IsOpen = false;
                }
            });
        }



        public static Popup loadingPopup = new Popup();
        public static bool loadingInited = false;
        public static void showLoading(bool show)
        {
            // loadingInited is never set, so a new LoadingPopup replaces the child on every call.
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                if (loadingInited == false)
                {
                    loadingPopup.Child = new LoadingPopup();
                }
                if (show == true)
                {
                    loadingPopup.IsOpen = true;
                }
                else
                {
                    loadingPopup.IsOpen = false;
                }
            });
        }



        public static License license = new License();
        public static bool _isTrial = true;
        private void CheckLicense()
        {
            if (Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator)
            {
                // Exits on the emulator before the license check runs.
                new Game().Exit();
            }

            // The license result decides the day range in loadListPickerOptions and the version
            // suffix.
            _isTrial = license.IsTrial();

            if (_isTrial == true)
            {
                versionStr = "t";
            }
            else
            {
                versionStr = "p";

            }
        }

        static MarketplaceDetailTask _marketPlaceDetailTask = new MarketplaceDetailTask();

        /// <summary>
        /// With show_dialog false the store page opens without asking the user first.
        /// </summary>
        public static void showMarketPlace(bool show_dialog)
        {
            if (show_dialog == true)
            {
                String HSR_Purchase_Dialog_Msg = "完整版可以解除所有功能限制，前往購買完整版？";
                if (MessageBox.Show(HSR_Purchase_Dialog_Msg, "感謝您使用試用版", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    _marketPlaceDetailTask.Show();
                }
            }
            else
            {
                _marketPlaceDetailTask.Show();
            }
        }



        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard XAML initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            if (Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Prevent the screen from turning off while under the debugger by disabling
                // the application's idle detection.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Runs only on a fresh launch, so _isTrial keeps its default of true after
            // reactivation if the process was torn down.
            CheckLicense();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
