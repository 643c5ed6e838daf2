/*
 * Holds a message's recipient, subject, body, attachments and sale as strings; ProcessedDate stays
 * null until something sets it.
 */
using System;

namespace Bririlix.Database
{
    public class Message
    {
        public int Id { get; set; }

        public DateTime MessageTime { get; set; }

        public int MessageType { get; set; }

        public string Receipient { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string Attachments { get; set; }

        public string Sale { get; set; }

        public DateTime? ProcessedDate { get; set; }
    }
}
