/*
 * Maps an InstallResponse to and from XML rooted at "installResponse", holding per-application
 * install results, error strings and a "time" attribute. Time is a view over TimeString in the "u"
 * pattern, reading as DateTime.MinValue when the text does not parse. Serialization goes through
 * XmlSerializerEx, to a string or a UTF-8 stream.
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
    [Serializable]
    [XmlRoot("installResponse")]
    public class InstallResponseDto
    {
        /// <summary>
        /// XmlElement on a list writes each result as its own "applications" element directly under
        /// the root, with no wrapper, and each error likewise as an "errors" element.
        /// </summary>
        [XmlElement(ElementName = "applications")]
        public List<InstallResultDto> InstallResults { get; set; }

        [XmlElement("errors")]
        public List<String> Errors { get; set; }

        [XmlAttribute(AttributeName = "time")]
        public String TimeString { get; set; }

        [XmlIgnore]
        public DateTime Time
        {
            get
            {
                DateTime time;
                if (
                    DateTime.TryParseExact(TimeString, "u", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out time))
                {
                    return time;
                }
                return DateTime.MinValue;
            }
            set { TimeString = String.Format("{0:u}", value); }
        }

        public InstallResponseDto()
        {
            // A fresh instance is stamped with the current UTC time and gets empty lists, so
            // ToInstallResponse works on it without further setup.
            Time = DateTime.UtcNow;
            InstallResults = new List<InstallResultDto>();
            Errors = new List<String>();
        }

        public InstallResponseDto(InstallResponse installResponse)
        {
            if (installResponse == null)
            {
                throw new ArgumentNullException("installResponse");
            }

            // Null collections become empty and null error strings become "", so counts and order
            // are kept.
            var results = installResponse.InstallResults ?? new InstallResult[0];
            var errors = installResponse.Errors ?? new string[0];

            InstallResults =
                results.Select(a => new InstallResultDto(a)).ToList();
            Errors = errors.Select(e => e ?? "").ToList();
            Time = installResponse.Time;
        }

        public InstallResponse ToInstallResponse()
        {
            return new InstallResponse
            {
                InstallResults = InstallResults.Select(a => a.ToInstallResultDto()).ToList(),
                Errors = Errors.ToList(),
                Time = Time
            };
        }

        public string SerializeToUTFLessXml()
        {
            return XmlSerializerEx.SerializeWithoutUTFEncoding(this);
        }

        public static InstallResponseDto Deserialize(string s)
        {
            return XmlSerializerEx.Deserialize<InstallResponseDto>(s);
        }

        public void Serialize(Stream stream)
        {
            XmlSerializerEx.SerialiseToUTF8Stream(this, stream);
        }

        public static InstallResponseDto Deserialize(Stream s)
        {
            return XmlSerializerEx.Deserialize<InstallResponseDto>(s);
        }
    }
}
