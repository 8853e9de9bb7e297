/*
 * Plain data classes for bound list items and saved results. MainPage fills HSRTrain per search
 * result and OneTrain with the prices and TimeTable stops of one train. Both alternate a
 * background colour string per row for the item templates.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

using System.IO.IsolatedStorage;
using System.Windows.Resources;

namespace hsr
{
    public class datastore
    {
        public datastore()
        { }
    }

    public class HSRTrain
    {
        public override string ToString()
        {
            // Joins the train id, departure time and arrival time with fixed text labels.
            return "車次" + trid + " " + depart + "出發 " + arrive + "抵達";
        }

        public String trid { get; set; }
        public String depart { get; set; }
        public String arrive { get; set; }
        public String discount { get; set; }
        public String url { get; set; }
        public String background { get; set; }
    }

    public class OneTrain
    {
        public OneTrain()
        {
            // Both lists are created here, so callers can Add to them right away.
            prices = new List<String>();
            timetables = new List<TimeTable>();
        }
        public List<String> prices { get; set; }
        public List<TimeTable> timetables { get; set; }
    }
    public class TimeTable
    {
        public String name { get; set; }
        String _time { get; set; }
        public String time
        {
            get
            {
                // Only an exactly empty string is shown as "-". A time never set is null and is
                // returned as null.
                if (_time != "")
                    return _time;
                else
                    return "-";
            }
            set { _time = value; }
        }
        public String background { get; set; }
    }
}
