using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of a InstallResult to XML.
    /// </summary>
    [Serializable]
    public class InstallResultDto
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
        public InstallStatus Status { get; set; }

        [XmlAttribute(AttributeName = "message")]
        public String Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        public InstallResultDto()
        {
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from an InstallResult.
        /// </summary>
        public InstallResultDto(InstallResult result)
        {
            Id = result.Id;
            InternalId = result.InternalId;
            Status = result.Status;
            Message = result.Message;
        }

        public InstallResult ToInstallResultDto()
        {
            return new InstallResult
            {
                Id = Id,
                InternalId = InternalId,
                Status = Status,
                Message = Message
            };
        }
    }
}
