/*
 * Pairs a text label with an amount that is also held as text.
 */
namespace Bririlix.Models
{
    public class CartTotal
    {
        public string Name { get; set; }
        public string Amount { get; set; }
    }
}
