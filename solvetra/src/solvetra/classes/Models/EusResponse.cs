/*
 * Holds upoId, upoXml and a message as plain strings.
 */
namespace solvetra.classes.Models
{
    public class EusResponse
    {
        public string upoId { get; set; }
        public string upoXml { get; set; }
        public string message { get; set; }
    }
}
