/*
 * Holds one SMS message record with its schedule, reply, appointment and delivery fields as plain
 * properties with no logic.
 */
using System;

namespace AlveLix
{
    /// <summary>
    /// Only SMSMsgID and MsgSent are non-nullable, so a new instance starts with 0 and false while
    /// every other property starts null.
    /// </summary>
    public class SMSMsg
    {
        public int SMSMsgID { get; set; }
        public int? ClientID { get; set; }
        public DateTime? DateTimeStamp { get; set; }
        public string Mobile { get; set; }
        public bool? DirectReply { get; set; }
        public bool? ReplyEmail { get; set; }
        public string ReplyEmailAddress { get; set; }
        public string Msg { get; set; }
        public DateTime? DateScheduled { get; set; }
        public int? AppointmentID { get; set; }
        public string SenderID { get; set; }
        public int? MessageCount { get; set; }
        public DateTime? AppointmentTime { get; set; }
        public int? PracID { get; set; }
        public string ShortURL { get; set; }
        /// <summary>
        /// Being a plain bool, this reads false both for an unsent message and one never marked.
        /// </summary>
        public bool MsgSent { get; set; }
        public string DeliveryStatus { get; set; }
        public DateTime? DeliveryTimeStamp { get; set; }
        public string UserName { get; set; }
        public int? SendResult { get; set; }
        public int? MemRecNo { get; set; }
    }
}
