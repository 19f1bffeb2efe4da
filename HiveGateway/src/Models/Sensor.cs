/*
 * Describes one sensor as a SQLite row, found by its auto-assigned ID, device Guid or address. The
 * low 16 bits of its type are split into two bytes.
 */
using HiveGateway.Services;
using SQLite;
using System;

namespace HiveGateway.Models
{
    public class Sensor
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [Indexed]
        public System.Guid Guid { get; set; }

        [Indexed]
        public byte[] Address { get; set; }

        public Services.SensorType Type { get; set; }

        public string Name { get; set; }

        public byte[] Key { get; set; }

        public long TimeOffset { get; set; }

        public bool ResetOccured { get; set; }

        public uint LastRecordTimeAtConnect { get; set; }

        public int DataLength { get; set; }

        /// <summary>
        /// The high byte of the type. For example, Type 0x0102 gives ClassByte 1 and TypeByte 2.
        /// </summary>
        public byte ClassByte { get { return (byte)((ushort)Type >> 8); } }
        public byte TypeByte { get { return (byte)((ushort)Type); } }
    }
}
