/*
 * Holds one named chat message with its repeat period, active flag and last send time.
 */
using System;

namespace App
{
    public class AutoMessage
    {
        public string Name { get; set; }
        public string Message { get; set; }
        public int TimePeriod { get; set; }
        public bool Active { get; set; }
        public DateTime LastSent { get; set; } = DateTime.MinValue;
    }
}
