/*
 * The plugin and front version strings reported for a terminal.
 */
namespace Brarovo.Front.Api.TallaRel.Models
{
    public class TerminalState
    {
        public string plugin_version { get; set; }
        public string iiko_front_version { get; set; }
    }
}
