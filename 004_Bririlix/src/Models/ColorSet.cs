/*
 * Pairs a background colour with a foreground colour, both Avalonia Color values.
 */
using Avalonia.Media;

namespace Bririlix.Models
{
    public class ColorSet
    {
        public Color Back { get; set; }

        public Color Front { get; set; }
    }
}
