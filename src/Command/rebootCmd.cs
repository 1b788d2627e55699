/*
 * Plain data holder for Command, Ver and DevId, with no behaviour.
 */
namespace NetConfigUDP.Command
{
    public class rebootCmd
    {
        public string Command { get; set; }
        public int Ver { get; set; }
        public string DevId { get; set; }
    }
}
