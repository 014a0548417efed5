/*
 * One terminal: id, name, whether it is the main one, online state, and the plugin and front
 * versions.
 */
using System;

namespace Brarovo.Front.Api.TallaRel.Models
{
    public class TerminalInfo
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public bool is_main { get; set; }
        public bool online { get; set; }
        public string plugin_version { get; set; }
        public string iiko_front_version { get; set; }
    }
}
