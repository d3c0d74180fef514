/*
 * Holds a generated header's text, its creation time and the (user, change time) pairs that
 * SqlModule.ScriptAsAlter writes into the autocomment block.
 */
using System;
using System.Collections.Generic;

namespace DalbeTra.Model
{
    public class AutoComment
    {
        public string Comment { get; set; }
        public DateTime InsertDatetime { get; set; }
        public List<Tuple<string, DateTimeOffset>> VersionHistory { get; set; } = new List<Tuple<string, DateTimeOffset>>();
    }
}
