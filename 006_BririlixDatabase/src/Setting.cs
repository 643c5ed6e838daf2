/*
 * Name-keyed setting value; the constructor stamps LastModified with the current UTC time and sets
 * LocalOnly false.
 */
using System;

namespace Bririlix.Database
{
    public class Setting
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool LocalOnly { get; set; }

        public DateTime LastModified { get; set; }

        public Setting()
        {
            LastModified = DateTime.UtcNow;
            LocalOnly = false;
        }
    }
}
