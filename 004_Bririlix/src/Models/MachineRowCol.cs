/*
 * Plain holder for a machine number with a row and column.
 */
namespace Bririlix.Models
{
    public class MachineRowCol
    {
        public int Machine { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
    }
}
