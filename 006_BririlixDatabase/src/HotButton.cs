/*
 * Has no DbSet or configuration in EFDBContext; Product.HotButton is a string, not this type.
 */
namespace Bririlix.Database
{
    public class HotButton
    {
        public int ProductId { get; set; }
        public string ShortName { get; set; }
        public string GlyphiconName { get; set; }
        public int SortOrder { get; set; }
    }
}
