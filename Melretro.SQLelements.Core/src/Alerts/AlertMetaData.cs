/*
 * Describes one alert type as a data contract: its identity, category, which severities it
 * supports, display and ranking settings, its text template and a list of reference links. Links
 * can be carried either as the Links member or as one JSON string through the LinkJSON property.
 * Reading LinkJSON turns the list into JSON. Assigning it parses the string back and falls back to
 * an empty list when the text is empty or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using TracerX;
using Melretro.SQLelements.Common.Extensions;
using Melretro.SQLelements.Common.Helpers;

namespace Melretro.SQLelements.Core.Alerts
{
    [DataContract]
    public class AlertMetaData
    {
        private static Logger _logX = Logger.GetLogger("AlertMetaData");

        public AlertMetaData()
        {
             
        }

        [DataMember(Order = 1)]
        public int ID { get; set; }

        [DataMember(Order = 2)]
        public String Name { get; set; }

        [DataMember(Order = 3)]
        public String Category { get; set; }

        [DataMember(Order = 4)]
        public String Description { get; set; }
        
        [DataMember(Order = 5)]
        public bool IsCriticalSupported { get; set; }

        [DataMember(Order = 6)]
        public bool IsWarningSupported { get; set; }

        [DataMember(Order = 7)]
        public bool IsInformationalSupported { get; set; }

        [DataMember(Order = 8)]
        public bool IsMoreBetter { get; set; }

        [DataMember(Order = 9)]
        public String ValueType { get; set; }

        [DataMember(Order = 10)]
        public String DisplayFormat { get; set; }

        [DataMember(Order = 11)]
        public int Rank { get; set; }

        [DataMember(Order = 12)]
        public AlertTemplate Template { get; set; }

        [DataMember(Order = 13)]
        public bool Alertable { get; set; }

        [DataMember(Order = 14)]
        public bool Enabled { get; set; }

        [DataMember(Order = 15)]
        public bool Exclusive { get; set; }

        [DataMember(Order = 16)]
        public LinkCollection Links { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so the data contract serializer skips it; it is a text view
        /// over Links for code that stores the links as a string.
        /// </summary>
        public String LinkJSON
        {
            get
            {
                return FormatLinks();
            }
            set
            {
                LoadLinks(value);
            }
        }

        private void LoadLinks(string value)
        {
            // Null or empty text resets Links to an empty list rather than null, so readers of
            // Links after this setter runs need no null check.
            if (String.IsNullOrEmpty(value))
            {
                Links = new LinkCollection();
                return;
            }
            LinkCollection links = null;
            try
            {
                links = JsonHelper.FromJSON<LinkCollection>(value);
            }
            catch (Exception ex)
            {
                // A parse failure is logged at debug level with the alert ID and the raw text,
                // then swallowed; links stays null and the next line substitutes an empty list.
                _logX.DebugFormat("Error deserializing links for alert ({0}) JSON={1}: {2}", ID, value, ex);
            }
            // Also covers deserialization returning null without throwing.
            Links = (links == null ? new LinkCollection() : links);
        }

        private string FormatLinks()
        {
            LinkCollection links = Links;
            // Null and empty lists both format as null rather than an empty JSON array, so an
            // empty list round-trips through LinkJSON as null text and comes back as an empty
            // list.
            if (links == null || links.Count == 0)
                return null;
            return links.ToJSON();
        }
    }

    [DataContract]
    public class Link
    {
        [DataMember]
        public String Url { get; set; }
        [DataMember]
        public String Description { get; set; }
    }

    [CollectionDataContract]
    public class LinkCollection : List<Link>
    { }

    [CollectionDataContract]
    public class AlertMetaDataCollection : List<AlertMetaData>
    {
    }
}
