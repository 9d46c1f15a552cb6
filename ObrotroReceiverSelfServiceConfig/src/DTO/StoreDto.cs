using System;
using System.Xml.Serialization;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO
{
    /// <summary>
    ///     Data Transfer Object used for serialisation of a Store to XML.
    /// </summary>
    [Serializable]
    public class StoreDto
    {
        /// <summary>
        ///     The id
        /// </summary>
        [XmlIgnore]
        private String id;

        /// <summary>
        ///     The message
        /// </summary>
        [XmlIgnore]
        private String message;

        /// <summary>
        ///     The id of the store
        /// </summary>
        [XmlAttribute("id")]
        public String Id
        {
            get { return id ?? ""; }
            set { id = value; }
        }

        [XmlAttribute("status")]
        public StoreStatus Status { get; set; }

        [XmlAttribute("message")]
        public String Message
        {
            get { return message ?? ""; }
            set { message = value; }
        }

        public StoreDto()
        {
        }

        /// <summary>
        ///     Construct an XML serialisable Data Transfer Object from a Store.
        /// </summary>
        public StoreDto(Store s)
        {
            Id = s.Id;
            Status = s.Status;
            Message = s.Message;
        }

        public Store ToStore()
        {
            return new Store
            {
                Id = Id,
                Status = Status,
                Message = Message
            };
        }
    }
}
