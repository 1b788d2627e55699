/*
 * Plain data holder whose only value is the Command string.
 */
namespace NetConfigUDP.Command
{
    public class SearchCmd
    {
        public string Command { get; set; }
    }
}
