using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of a InstalledApplication to XML.
    /// </summary>
    [Serializable]
    public class InstalledApplicationDto
    {
        /// <summary>
        ///     The application id
        /// </summary>
        [XmlIgnore]
        private String id;

        /// <summary>
        ///     The internal id
        /// </summary>
        [XmlIgnore]
        private String internalId;

        public InstalledApplicationDto()
        {
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from an InstalledApplication.
        /// </summary>
        public InstalledApplicationDto(InstalledApplication application)
        {
            Id = application.Id;
            InternalId = application.InternalId;
        }

        /// <summary>
        ///     The id of the app
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public String Id
        {
            get { return id ?? ""; }
            set { id = value; }
        }

        /// <summary>
        ///     The internal id
        /// </summary>
        [XmlAttribute(AttributeName = "internalId")]
        public String InternalId
        {
            get { return internalId ?? ""; }
            set { internalId = value; }
        }

        public InstalledApplication ToInstalledApplication()
        {
            return new InstalledApplication
            {
                Id = Id,
                InternalId = InternalId
            };
        }
    }
}
