/*
 * Holds one message's sender id, receiver id, text and time sent.
 */
using System;

namespace InstaVibe.Models
{
    public class MessageModel
    {
        public int sender_id { get; set; }
        public int receiver_id { get; set; }
        public string message_text { get; set; }
        public DateTime SentAt { get; set; }
    }
}
