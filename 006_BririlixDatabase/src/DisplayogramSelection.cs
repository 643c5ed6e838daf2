/*
 * Places a ProductCode at a Row and Position in its parent Displayogram, linked by DisplayogramId
 * and deleted with it.
 */
namespace Bririlix.Database
{
    public class DisplayogramSelection
    {
        public int Id { get; set; }

        public int DisplayogramId { get; set; }

        public Displayogram Displayogram { get; set; }

        public string AlternateName { get; set; }

        public string ProductCode { get; set; }

        public int Row { get; set; }

        public int Position { get; set; }
    }
}
