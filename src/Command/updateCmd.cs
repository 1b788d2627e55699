/*
 * Plain data holding Command, Ver and DevId, plus a major and minor version number.
 */
namespace NetConfigUDP.Command
{
    public class updateCmd
    {
        public string Command { get; set; }
        public int Ver { get; set; }
        public string DevId { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }
}
