/*
 * Holds one text log entry for a sensor. The composite SensorLog_Lookup index on SensorID and then
 * ID serves per-sensor lookups ordered by ID.
 */
using HiveGateway.Services;
using SQLite;
using System;

namespace HiveGateway.Models
{
    public class SensorLog
    {
        [PrimaryKey, AutoIncrement, Indexed(Name = "SensorLog_Lookup", Order = 2)]
        public int ID { get; set; }

        [Indexed(Name = "SensorLog_Lookup", Order = 1)]
        public int SensorID { get; set; }

        public long Time { get; set; }

        public byte Type { get; set; }

        public int Index { get; set; }

        public string Text { get; set; }
    }
}
