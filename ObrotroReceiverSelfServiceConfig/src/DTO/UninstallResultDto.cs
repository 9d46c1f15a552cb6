using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of a UninstallResult to XML.
    /// </summary>
    [Serializable]
    public class UninstallResultDto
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

        /// <summary>
        ///     The message
        /// </summary>
        [XmlIgnore]
        private String message;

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

        [XmlAttribute(AttributeName = "status")]
        public UninstallStatus Status { get; set; }

        [XmlAttribute(AttributeName = "message")]
        public String Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        public UninstallResultDto()
        {
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from an UninstallResult.
        /// </summary>
        public UninstallResultDto(UninstallResult result)
        {
            Id = result.Id;
            InternalId = result.InternalId;
            Status = result.Status;
            Message = result.Message;
        }

        public UninstallResult ToUninstallResultDto()
        {
            return new UninstallResult
            {
                Id = Id,
                InternalId = InternalId,
                Status = Status,
                Message = Message
            };
        }
    }
}
