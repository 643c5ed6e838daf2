/*
 * Groups Selections under Days, a start and end time and a Default flag; deleting it cascades to
 * its Selections.
 */
using System;
using System.Collections.Generic;

namespace Bririlix.Database
{
    public class Displayogram
    {
        public int Id { get; set; }

        public string Days { get; set; }

        public bool Default { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
        public List<DisplayogramSelection> Selections { get; set; }
    }
}
