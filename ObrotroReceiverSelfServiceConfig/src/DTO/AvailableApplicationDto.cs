/*
 * Converts an AvailableApplication to and from a shape that XmlSerializer writes as one element
 * with id and internalId attributes.
 */
using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of an AvailableApplication to XML.
    /// </summary>
    [Serializable]
    public class AvailableApplicationDto
    {
        [XmlIgnore]
        private String id;

        [XmlIgnore]
        private String internalId;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances while
        /// reading.
        /// </summary>
        public AvailableApplicationDto()
        {
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from an AvailableApplication.
        /// </summary>
        public AvailableApplicationDto(AvailableApplication application)
        {
            Id = application.Id;
            InternalId = application.InternalId;
        }

        [XmlAttribute(AttributeName = "id")]
        public String Id
        {
            // A null field reads as "", so the attribute is always written (XmlSerializer omits
            // null attributes), and a round trip through ToAvailableApplication turns null into
            // "".
            get { return id ?? ""; }
            set { id = value; }
        }

        [XmlAttribute(AttributeName = "internalId")]
        public String InternalId
        {
            get { return internalId ?? ""; }
            set { internalId = value; }
        }

        public AvailableApplication ToAvailableApplication()
        {
            return new AvailableApplication
            {
                Id = Id,
                InternalId = InternalId
            };
        }
    }
}
