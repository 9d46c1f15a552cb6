/*
 * Maps an EnumerationResponse to and from an XML document rooted at "resources", with available
 * applications, installed applications, stores and errors as wrapped lists and time and status as
 * string attributes. The converting constructor turns each domain item into its DTO and
 * ToEnumerationResponse converts them back. Time and Status are XmlIgnore views over TimeString
 * and StatusString, so only the strings reach the XML. Reading and writing is delegated to
 * XmlSerializerEx, as a string or through a stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of a EnumerationResponse to XML.
    /// </summary>
    [Serializable]
    [XmlRoot("resources")]
    public class EnumerationResponseDto
    {
        /// <summary>
        /// Used by XmlSerializer; seeds TimeString with DateTime.MinValue in "u" form and leaves
        /// all four lists null.
        /// </summary>
        public EnumerationResponseDto()
        {
            Time = DateTime.MinValue;
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from an EnumerationResponse.
        /// </summary>
        public EnumerationResponseDto(EnumerationResponse enumerationResponse)
        {
            // Null source collections become empty ones so the Select calls below never see null
            // and the XML gets empty wrapper elements.
            var availableApplications = enumerationResponse.AvailableApplications ?? new AvailableApplication[0];
            var installedApplications = enumerationResponse.InstalledApplications ?? new InstalledApplication[0];
            var stores = enumerationResponse.Stores ?? new Store[0];
            var errors = enumerationResponse.Errors ?? new string[0];

            AvailableApplications = availableApplications.Select(a => new AvailableApplicationDto(a)).ToList();
            InstalledApplications = installedApplications.Select(a => new InstalledApplicationDto(a)).ToList();
            Stores = stores.Select(s => new StoreDto(s)).ToList();
            // Null error strings become "" so each error keeps its place in the list.
            Errors = errors.Select(e => e ?? "").ToList();
            Time = enumerationResponse.Time;
        }


        /// <summary>
        ///     XML serialisable string version of Time
        /// </summary>
        [XmlAttribute(AttributeName = "time")]
        public string TimeString { get; set; }

        /// <summary>
        ///     XML serialisable string version of EnumerationStatus
        /// </summary>
        [XmlAttribute(AttributeName = "status")]
        public string StatusString { get; set; }

        /// <summary>
        ///     The status of the enumeration
        /// </summary>
        [XmlIgnore]
        public EnumerationResult Status
        {
            get
            {
                // A missing or empty status attribute reads as Failed; other text goes to a
                // case-sensitive Enum.Parse, which throws ArgumentException when it matches no
                // member name or number.
                if (String.IsNullOrEmpty(StatusString))
                {
                    return EnumerationResult.Failed;
                }
                return (EnumerationResult) Enum.Parse(typeof (EnumerationResult), StatusString);
            }
            // Enum.GetName returns null for an undefined value, leaving StatusString null, which
            // the getter then reads as Failed.
            set { StatusString = Enum.GetName(typeof (EnumerationResult), value); }
        }

        /// <summary>
        ///     The time the enumeration completed at
        /// </summary>
        [XmlIgnore]
        public DateTime Time
        {
            get
            {
                DateTime time;
                // "u" is the pattern yyyy-MM-dd HH:mm:ssZ; null, empty or differently shaped text
                // falls back to DateTime.MinValue instead of throwing.
                if (
                    DateTime.TryParseExact(TimeString, "u", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out time))
                {
                    return time;
                }
                return DateTime.MinValue;
            }
            // Formatted as is, without conversion to UTC, and fractions of a second are dropped,
            // so a round trip keeps whole seconds only.
            set { TimeString = String.Format("{0:u}", value); }
        }


        /// <summary>
        ///     The Available applications
        /// </summary>
        [XmlArray("availableApplications")]
        [XmlArrayItem(ElementName = "application")]
        public List<AvailableApplicationDto> AvailableApplications { get; set; }

        /// <summary>
        ///     The installed applications
        /// </summary>
        [XmlArray("installedApplications")]
        [XmlArrayItem(ElementName = "application")]
        public List<InstalledApplicationDto> InstalledApplications { get; set; }

        /// <summary>
        ///     The stores
        /// </summary>
        [XmlArray("stores")]
        [XmlArrayItem(ElementName = "store")]
        public List<StoreDto> Stores { get; set; }

        /// <summary>
        ///     The errors
        /// </summary>
        [XmlArray("errors")]
        [XmlArrayItem(ElementName = "error")]
        public List<string> Errors { get; set; }

        public string SerializeToUTFLessXml()
        {
            return XmlSerializerEx.SerializeWithoutUTFEncoding(this);
        }

        public static EnumerationResponseDto Deserialize(string s)
        {
            return XmlSerializerEx.Deserialize<EnumerationResponseDto>(s);
        }

        public void Serialize(Stream stream)
        {
            XmlSerializerEx.SerialiseToUTF8Stream(this, stream);
        }

        public static EnumerationResponseDto Deserialize(Stream s)
        {
            return XmlSerializerEx.Deserialize<EnumerationResponseDto>(s);
        }

        public EnumerationResponse ToEnumerationResponse()
        {
            // Needs all four lists to be non-null, as they are after the converting constructor; a
            // null list makes Select throw ArgumentNullException.
            return new EnumerationResponse
            {
                AvailableApplications =
                    AvailableApplications.Select(a => a.ToAvailableApplication()).ToList(),
                InstalledApplications =
                    InstalledApplications.Select(a => a.ToInstalledApplication()).ToList(),
                Stores = Stores.Select(s => s.ToStore()).ToList(),
                Errors = Errors.ToList(),
                Time = Time
            };
        }
    }
}
