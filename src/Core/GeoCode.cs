/*
 * Queries a geocoding web service by address text or by coordinates and turns each entry of the
 * JSON results array into a GeoCode. Both Search overloads download the response, treat a
 * WebException as no results, and hand each result token to the private constructor. That
 * constructor sorts the address components into named properties and reads the coordinates. The
 * text search is asynchronous, while the coordinate search blocks the caller. The properties are
 * plain settable values with no checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ReaderUtils {
    public class GeoCode {
        public static string GoogleGeoURL = "https://maps.googleapis.com/maps/api/geocode/json?address={0}&sensor=false";
        public static string GoogleGeoReverseURL = "https://maps.googleapis.com/maps/api/geocode/json?latlng={0},{1}&sensor=false";

        public static async Task<List<GeoCode>> Search(string text) {
            List<GeoCode> result = new List<GeoCode>();
            var jsonResult = string.Empty;
            try {
                WebClient client = new WebClient();
                // The text is percent-escaped so spaces, commas and ampersands stay inside the
                // address parameter.
                using (Stream data = await client.OpenReadTaskAsync(string.Format(GoogleGeoURL, Uri.EscapeDataString(text)))) {
                    using (StreamReader reader = new StreamReader(data)) {
                        jsonResult = await reader.ReadToEndAsync();
                        reader.Close();
                    }
                }
            } catch (WebException) { jsonResult = ""; }

            if (!string.IsNullOrEmpty(jsonResult)) {
                // A body that is not valid JSON, or one without a results array, throws here
                // because the parsing sits outside the try.
                var obj = JObject.Parse(jsonResult);
                result = obj["results"].Children().Select(item => new GeoCode(item)).ToList();
            }
            return result;
        }

        /// <summary>
        /// Run a reverse geocode search based upon one location.
        /// </summary>
        public static List<GeoCode> Search(double latitude, double longitude) {
            List<GeoCode> result = new List<GeoCode>();
            var jsonResult = string.Empty;
            try {
                // InvariantCulture keeps a decimal point, e.g. 48.5 and 2.25 become "48.5,2.25"
                // even under a culture that writes decimal commas, which would otherwise blur the
                // comma-separated pair.
                string url = string.Format(CultureInfo.InvariantCulture, GoogleGeoReverseURL, latitude, longitude);
                var wc = new System.Net.WebClient();
                var data = wc.OpenRead(url);
                var sr = new System.IO.StreamReader(data);
                jsonResult = sr.ReadToEnd();
                sr.Close();
            } catch (WebException) { jsonResult = string.Empty; }

            if (!string.IsNullOrEmpty(jsonResult)) {
                var obj = JObject.Parse(jsonResult);
                result = obj["results"].Children().Select(item => new GeoCode(item)).ToList();
            }
            return result;
        }

        private GeoCode(JToken jObj) {
            // A null token leaves every property at its default.
            if (jObj != null) {
                Address = (string)jObj["formatted_address"];
                var components = jObj["address_components"];
                if (components != null) {
                    foreach (var component in components.Children()) {
                        var shortName = (string)component["short_name"];
                        var longName = (string)component["long_name"];
                        var types = component["types"].Children();
                        // The else-if order sets precedence, so a component is assigned only to
                        // the first type it matches, e.g. one typed both establishment and route
                        // fills PointOfInterest, not StreetName. A later component of the same
                        // type overwrites an earlier one. Long names are stored, and short names
                        // are kept only for state and country.
                        if (types.Contains("point_of_interest") || types.Contains("establishment")) { PointOfInterest = longName; }
                        else if (types.Contains("neighborhood")) { Neighborhood = longName; }
                        else if (types.Contains("street_number")) { StreetNumber = longName; }
                        else if (types.Contains("route")) { StreetName = longName; }
                        else if (types.Contains("locality")) { City = longName; }
                        else if (types.Contains("administrative_area_level_1")) { State = longName; StateShort = shortName; }
                        else if (types.Contains("administrative_area_level_2")) { District = longName; }
                        else if (types.Contains("country")) { Country = longName; CountryShort = shortName; }
                        else if (types.Contains("postal_code")) { PostalCode = longName; }
                    }
                }

                // Coordinates are set only when both lat and lng are present; otherwise Latitude
                // and Longitude stay 0 and Location stays null.
                var geoData = jObj?["geometry"];
                var location = geoData?["location"];
                var latitude = location?["lat"];
                var longitude = location?["lng"];
                if (latitude != null && longitude != null) {
                    Latitude = double.Parse(latitude.ToString());
                    Longitude = double.Parse(longitude.ToString());
                    Location = new Tuple<double, double>(Latitude, Longitude);
                }
            }
        }

        public string PointOfInterest {
            get { return _PointOfInterest; }
            set { _PointOfInterest = value; }
        }
        private string _PointOfInterest;

        public string Neighborhood {
            get { return _Neighborhood; }
            set { _Neighborhood = value; }
        }
        private string _Neighborhood;

        public string Address {
            get { return _Address; }
            set { _Address = value; }
        }
        private string _Address;

        public string StreetNumber {
            get { return _StreetNumber; }
            set { _StreetNumber = value; }
        }
        private string _StreetNumber;

        public string StreetName {
            get { return _StreetName; }
            set { _StreetName = value; }
        }
        private string _StreetName;

        public string City {
            get { return _City; }
            set { _City = value; }
        }
        private string _City;

        public string District {
            get { return _District; }
            set { _District = value; }
        }
        private string _District;

        public string State {
            get { return _State; }
            set { _State = value; }
        }
        private string _State;

        public string StateShort {
            get { return _StateShort; }
            set { _StateShort = value; }
        }
        private string _StateShort;

        public string Country {
            get { return _Country; }
            set { _Country = value; }
        }
        private string _Country;

        public string CountryShort {
            get { return _CountryShort; }
            set { _CountryShort = value; }
        }
        private string _CountryShort;

        public string PostalCode {
            get { return _PostalCode; }
            set { _PostalCode = value; }
        }
        private string _PostalCode;

        /// <summary>
        /// Holds Latitude first and Longitude second.
        /// </summary>
        public Tuple<double, double> Location {
            get { return _Location; }
            set { _Location = value; }
        }
        private Tuple<double, double> _Location;

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>
        /// Built from the two numbers on every read using the current culture, e.g. 40.5 and -3.25
        /// give "40.5,-3.25".
        /// </summary>
        public string LatLong { get { return string.Format("{0},{1}", Latitude, Longitude); } }
    }
}
