/*
 * Wraps a single integer timeout so it can travel inside DialogWindowMessage.
 */
namespace Bririlix.Models
{
    public class DialogTimeout
    {
        public int Timeout { get; set; }
    }
}
