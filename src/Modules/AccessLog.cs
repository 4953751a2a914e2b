/*
 * Mirrors the JSON reply of the terminal's AcsEvent search: AcsEvent wraps totalMatches and the
 * InfoList events, whose fields keep the names the reply uses.
 */
using System;
using System.Collections.Generic;

namespace ObreTia.Modules.AccessLog
{
    public class AccessRecord
    {
        public AcsEvent AcsEvent { get; set; }
    }

    public class AcsEvent
    {
        public int totalMatches { get; set; }
        public List<InfoList> InfoList { get; set; }
    }

    public class InfoList
    {
        public int minor { get; set; }
        public string employeeNoString { get; set; }
        public DateTime time { get; set; }
        public int serialNo { get; set; }
        public int deviceNo { get; set; }
        public int cardReaderNo { get; set; }
    }
}
