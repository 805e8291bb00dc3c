using System.Collections.Generic;
using System.Data.SqlClient;

namespace IS.GTNExpert.Platform.SyncDB
{
    public static class Consts
    {
        /// <summary>
        /// Названия синхронизируемых таблиц для журнала
        /// </summary>
        public static readonly Dictionary<string, string> TableNames = new Dictionary<string, string>
        {
            { "[dbo].[RegionOptionSet]", "Настройки региона" },
            { "[dbo].[LogDeleteSet]", "Журнал удалений" }
        };

        /// <summary>
        /// Количество записей в одной порции передачи с сервера
        /// </summary>
        public static readonly Dictionary<string, int> TableCountRecords = new Dictionary<string, int>
        {
            { "[dbo].[RegionOptionSet]", 1000 },
            { "[dbo].[LogDeleteSet]", 1000 }
        };

        /// <summary>
        /// Команда слияния записи: {0} таблица, {1} источник, {2} обновляемые поля, {3} вставляемые поля, {4} их значения
        /// </summary>
        public static string GetRegionMergeInsertCommand(SqlConnection cn, string tableName)
        {
            return "MERGE {0} AS o USING (SELECT {1}) AS n ON o.Id = n.Id WHEN MATCHED THEN UPDATE SET {2} WHEN NOT MATCHED THEN INSERT ({3}) VALUES ({4});";
        }
    }
}
