/*
 * Maps an UninstallResponse to and from XML rooted at "uninstallResponse", with results and errors
 * inside "applications" and "errors" wrapper elements as "application" and "error" items. Time is
 * read from and written to the "time" attribute in "u" format, falling back to DateTime.MinValue
 * when the text cannot be parsed. XmlSerializerEx performs the string and stream serialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    [Serializable]
    [XmlRoot("uninstallResponse")]
    public class UninstallResponseDto
    {
        [XmlArray("applications")]
        [XmlArrayItem(ElementName = "application")]
        public List<UninstallResultDto> UninstallResults { get; set; }

        [XmlArray("errors")]
        [XmlArrayItem(ElementName = "error")]
        public List<String> Errors { get; set; }

        [XmlAttribute(AttributeName = "time")]
        public String TimeString { get; set; }

        [XmlIgnore]
        public DateTime Time
        {
            get
            {
                DateTime time;
                // TryParseExact fails on null, so an instance from the parameterless constructor,
                // which never sets Time, reports DateTime.MinValue until Time or TimeString is
                // assigned.
                if (
                    DateTime.TryParseExact(TimeString, "u", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out time))
                {
                    return time;
                }
                return DateTime.MinValue;
            }
            // Formats without converting to UTC and drops fractions of a second.
            set { TimeString = String.Format("{0:u}", value); }
        }

        public UninstallResponseDto()
        {
            // Empty lists let ToUninstallResponse run on a freshly constructed instance.
            UninstallResults = new List<UninstallResultDto>();
            Errors = new List<String>();
        }

        public UninstallResponseDto(UninstallResponse uninstallResponse)
        {
            // A null source is rejected up front instead of failing on the first member access.
            if (uninstallResponse == null)
            {
                throw new ArgumentNullException("uninstallResponse");
            }

            // Null collections become empty, and null error strings become "" below, so counts and
            // order survive the conversion.
            var results = uninstallResponse.UninstallResults ?? new UninstallResult[0];
            var errors = uninstallResponse.Errors ?? new string[0];

            UninstallResults =
                results.Select(a => new UninstallResultDto(a)).ToList();
            Errors = errors.Select(e => e ?? "").ToList();
            Time = uninstallResponse.Time;
        }

        public UninstallResponse ToUninstallResponse()
        {
            var response = new UninstallResponse
            {
                UninstallResults = UninstallResults.Select(a => a.ToUninstallResultDto()).ToList(),
                Errors = Errors.ToList(),
                Time = Time
            };

            return response;
        }

        public string SerializeToUTFLessXml()
        {
            return XmlSerializerEx.SerializeWithoutUTFEncoding(this);
        }

        public static UninstallResponseDto Deserialize(string s)
        {
            return XmlSerializerEx.Deserialize<UninstallResponseDto>(s);
        }

        public void Serialize(System.IO.Stream stream)
        {
            XmlSerializerEx.SerialiseToUTF8Stream(this, stream);
        }

        public static UninstallResponseDto Deserialize(System.IO.Stream s)
        {
            return XmlSerializerEx.Deserialize<UninstallResponseDto>(s);
        }
    }
}
