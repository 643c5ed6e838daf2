/*
 * Stores a badge number with its VendLimit; Id is generated on insert.
 */
namespace Bririlix.Database
{
    public class Badge
    {
        public int Id { get; set; }

        public string BadgeNum { get; set; }

        public int VendLimit { get; set; }
    }
}
