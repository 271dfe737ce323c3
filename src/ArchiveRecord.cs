using System;
using System.Collections.Generic;

namespace PG_411_Configurator
{
    /// <summary>
    /// Запись архива
    /// </summary>
    /// <remarks>
    /// The grid builds its columns in the order of these properties; Archive.RefreshGrid formats
    /// the second one, Date.
    /// </remarks>
    [Serializable]
    public class ArchiveRecord
    {
        public uint ID { get; set; }
        public DateTime Date { get; set; }
        public ushort Status { get; set; }
        public sbyte Температура { get; set; }
        public byte Ошибки { get; set; }
        public string Тип_записи { get; set; }
        public double Концентрация { get; set; }
    }

    /// <summary>
    /// Архив для сохранения в файл
    /// </summary>
    [Serializable]
    public class FullArchive
    {
        public List<ArchiveRecord> records = new List<ArchiveRecord>();
        public uint lastNumber;
    }
}
