/*
 * Shows a single station on a map. OnNavigatedTo runs before Loaded, so the station name from the
 * query string is set by the time MapPage_Loaded uses it. Loaded sets the title, reads the
 * embedded station XML and takes the first station whose name matches exactly. It puts the pushpin
 * there and centres the map on it. If no station matches, the pushpin layer and map centre are
 * left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Shell;
using System.Xml.Linq;

namespace hsr
{
    public partial class MapPage : PhoneApplicationPage
    {
        /// <summary>
        /// Stays empty when no station parameter arrives. Then the title has no name and no station
        /// matches.
        /// </summary>
        String station = "";

        // Constructor
        public MapPage()
        {
            InitializeComponent();
            this.Loaded += MapPage_Loaded;
        }

        void MapPage_Loaded(object sender, RoutedEventArgs e)
        {
            titleText.Text = "高鐵" + station + "站";
            // A pack URI into this assembly's embedded resources, so no network access is needed.
            String stationsXmlUri = "/hsr;component/hsr_stations.xml";
            var stationsXmlResource = Application.GetResourceStream(new Uri(stationsXmlUri, UriKind.Relative));
            XElement stationsXmlElement;
            using (System.IO.Stream stationsXmlStream = stationsXmlResource.Stream)
                stationsXmlElement = XElement.Load(stationsXmlStream);
            var query = from el in stationsXmlElement.Elements("station")
                        where el.Attribute("name").Value == station
                        select el;

            foreach (XElement el in query)
            {
                // Repeats the query's filter. The break keeps only the first matching element.
                if (el.Attribute("name").Value == station)
                {
                    // Parsed with the invariant culture, so coordinates written with a dot parse
                    // the same under any phone locale.
                    double lat = Convert.ToDouble(el.Attribute("lat").Value, System.Globalization.CultureInfo.InvariantCulture);
                    double lon = Convert.ToDouble(el.Attribute("lon").Value, System.Globalization.CultureInfo.InvariantCulture);
                    GeoCoordinate pushpinGeo = new GeoCoordinate(lat, lon);
                    pushpin.SetValue(MapLayer.PositionProperty, pushpinGeo);
                    pushpinLayer.Visibility = Visibility.Visible;
                    map.Center = pushpinGeo;
                    break;
                }
            }
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            IDictionary<string, string> queryParameters = this.NavigationContext.QueryString;
            if (queryParameters.ContainsKey("station"))
            {
                station = queryParameters["station"];
            }
            base.OnNavigatedTo(e);
        }
    }
}
