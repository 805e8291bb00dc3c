/*
 * Implements a per-session synchronization service between client databases and a central SQL
 * Server database, plus a file exchange through folders on the server. Each client session gets
 * its own instance, so the stream fields carry data between calls. Uploads run CheckVersion, then
 * GetMinVersion (which resets the upload buffer), then GetPackage once per chunk, then
 * UploadPackage, which unzips the buffered DataSet XML and merges it row by row. Downloads run
 * PrepareDownloadTable, which zips a batch into _downloadStream, then DownloadPackage until it
 * returns an empty or short chunk. Files move the same way through the IN and OUT folders, and
 * almost every step writes a row to SynchronizationLogSet.
 */
using System;
using System.ServiceModel.Activation;
using System.ServiceModel;
using System.Collections.Generic;
using IS.GTNExpert.Platform.SyncDB;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using IS.GTNExpert.Platform.Common;

namespace GTNExpertSyncService
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class GTNExpertSyncService : IGTNExpertSyncService
    {
        /// <summary>
        /// Chunk size for every download reply, 524288 bytes (512 KiB); DownloadPackage and
        /// DownloadPackageOfFile both treat a read shorter than this as the end of their stream.
        /// </summary>
        private const int messageMaxSize = 524288;
        /// <summary>
        /// Upper bound of the rowversion window for incremental downloads. It is fixed once per
        /// session in the constructor, so every table in the session is cut at the same point.
        /// </summary>
        private long maxVersion;
        private String folder;
        /// <summary>
        /// Collects the zipped chunks sent by GetPackage until UploadPackage consumes them.
        /// GetMinVersion and UploadPackage each replace it with a fresh stream.
        /// </summary>
        private MemoryStream _uploadStream;
        private MemoryStream _uploadFileStream; //поток для передачи файла
        /// <summary>
        /// Zipped DataSet XML for the current download table. It is null when nothing is prepared
        /// or after the last chunk has been read.
        /// </summary>
        private MemoryStream _downloadStream;
        private MemoryStream _downloadFileStream; //поток для передачи файла
        private string ServiceVersion = "1.6.2.0";

        public GTNExpertSyncService()
        {
            // Runs once per session, because the instance context mode is PerSession.
            using (var cn = new System.Data.SqlClient.SqlConnection(ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
            {
                cn.Open();
                // MIN_ACTIVE_ROWVERSION returns the lowest rowversion still held by an open
                // transaction. One less than that is the highest rowversion whose rows are all
                // committed. Rows above it are left out of incremental downloads, so a batch never
                // includes changes that are still in flight.
                maxVersion = (long)new SqlCommand("SELECT CAST(MIN_ACTIVE_ROWVERSION() AS bigint)", cn).ExecuteScalar() - 1;

                // All file exchange paths are built from this root: FILES\OUT\<code> for files
                // going to clients and FILES\IN\<code> for files coming from them.
                folder = System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath + "\\FILES";
                cn.Close();
            }
        }

        /// <summary>
        /// Appends one log row stamped with the server's local time. CheckVersion reads
        /// MAX(RecordDate) from this same table to decide whether another exchange is running, so
        /// every logged step by any client keeps that five-minute window open.
        /// </summary>
        public void WriteLog(string recordText, long synchronizationLogTypeId, long inspectorate_Id)
        {
            using (var cn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
            {
                cn.Open();
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(String.Format(@"INSERT INTO dbo.SynchronizationLogSet (RecordDate,RecordText,SynchronizationLogType_Id,Inspectorate_Id) Values(@p2,@p3,@p4,@p5)"), cn);
                command.Parameters.AddWithValue("p2", DateTime.Now);
                command.Parameters.AddWithValue("p3", recordText);
                command.Parameters.AddWithValue("p4", synchronizationLogTypeId);
                command.Parameters.AddWithValue("p5", inspectorate_Id);
                command.ExecuteNonQuery();
                cn.Close();
            }
        }

        /// <summary>
        /// Returns an empty string when the client may start, or a user-facing message explaining
        /// why it may not. The message is what the client shows. A failed region, version or code
        /// check is also written to the log, but the busy check is not.
        /// </summary>
        public string CheckVersion(long inspectorate_Id, int inspectorateCode, string inspector, int? dbVersion, int? dbregionCode, int? dbinspectorateCode)
        {
            //проверка есть ли синхронизация по данному региону на сервере
            using (var cn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
            {
                cn.Open();

                // dbVersionSet is read as one row; each scalar takes the first row's value.
                int serverVersion = (int)new System.Data.SqlClient.SqlCommand(String.Format(@"Select Version From dbo.dbVersionSet"), cn).ExecuteScalar();
                int serverInspCode = (int)new System.Data.SqlClient.SqlCommand(String.Format(@"Select InspectorateCode From dbo.dbVersionSet"), cn).ExecuteScalar();
                int serverRegion = (int)new System.Data.SqlClient.SqlCommand(String.Format(@"Select RegionCode From dbo.dbVersionSet"), cn).ExecuteScalar();

                // The option with type 89 switches on a single-exchange lock. With no such row,
                // ExecuteScalar returns null, which is not DBNull, and the string compare then
                // fails, so the lock stays off.
                var sync = new System.Data.SqlClient.SqlCommand(String.Format(@"Select ValueData From dbo.RegionOptionSet Where OptionType_Id=89"), cn).ExecuteScalar();
                if ((sync != DBNull.Value)
                    && ((string)sync == "1"))
                {
                    var logTime = new System.Data.SqlClient.SqlCommand(String.Format(@"Select Max(RecordDate) From dbo.SynchronizationLogSet"), cn).ExecuteScalar();
                    if (logTime != DBNull.Value)
                    {
                        // Example: the last log row is at 10:02 and now is 10:06; 10:07 is later
                        // than 10:06, so the exchange is refused. From 10:07 on it is allowed
                        // again.
                        if (((DateTime)logTime).AddMinutes(5) > DateTime.Now)
                        {
                            return "Уже проводится обмен данными с другим районом. Пожалуйста подождите.";
                        }
                    }
                }

                // This compares an int with an int?, so a null client region counts as a mismatch
                // and is rejected.
                if (serverRegion != dbregionCode)
                {
                    WriteLog("Передача данных из инспекции №" + inspectorateCode.ToString() + "невозможна. Регионы баз данных не совпадают. На сервере: " + serverRegion.ToString() + " на клиенте: " + dbregionCode.ToString(), SynchronizationLogTypeConsts.ErrorIncompatibility, inspectorate_Id);
                    return "Регионы баз данных не совпадают. На сервере: " + serverRegion.ToString() + " на клиенте: " + dbregionCode.ToString();
                }

                // A null dbVersion is likewise unequal and rejected.
                if (serverVersion != dbVersion)
                {
                    WriteLog("Передача данных из инспекции №" + inspectorateCode.ToString() + "невозможна. Несоответствие версий баз данных. На сервере: " + ((int?)serverVersion).FormatDbVersion() + " на клиенте: " + dbVersion.FormatDbVersion(), SynchronizationLogTypeConsts.ErrorIncompatibility, inspectorate_Id);
                    return "Версии баз данных не совпадают. На сервере: " + ((int?)serverVersion).FormatDbVersion() + " на клиенте: " + dbVersion.FormatDbVersion();
                }

                // A null dbinspectorateCode makes this lifted comparison false, so only a code
                // that is present and zero or negative is refused here.
                if (dbinspectorateCode <= 0)
                {
                    WriteLog("Передача данных из инспекции №" + inspectorateCode.ToString() + "невозможна. Неверный код инспекции.", SynchronizationLogTypeConsts.ErrorIncompatibility, inspectorate_Id);
                    return "Неверный код инспекции.";
                }

                cn.Close();
            }

            //успшено пройдена проверка, записываем лог
            WriteLog("Начало передачи данных из инспекции №" + inspectorateCode.ToString() + ". Инспектор " + inspector, SynchronizationLogTypeConsts.SystemMessage, inspectorate_Id);

            return String.Empty;
        }

        /// <summary>
        /// Starts an upload for one table. It clears the upload buffer and returns the highest
        /// ReplicateTimestamp the server already holds for this inspectorate, as a bigint, or 0
        /// when there is none.
        /// </summary>
        public long GetMinVersion(string tableName, long inspectorate_Id)
        {
            try
            {
                _uploadStream = new MemoryStream();
                using (var cn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
                {
                    cn.Open();
                    // The whitelist check happens before the name is put into SQL text; an unknown
                    // name throws and comes back to the client as a fault.
                    if (!Consts.TableNames.ContainsKey(tableName))
                        throw new ArgumentException("Недопустимое имя таблицы: " + tableName);
                    // Substring(7, Length - 8) strips the "[dbo].[" prefix and the closing "]".
                    // For example "[dbo].[LogDeleteSet]" (20 characters) gives "LogDeleteSet",
                    // which selects fnReplicationLogDeleteSetData with first argument 1.
                    var functionName = String.Format("SELECT * FROM [dbo].fnReplication{0}Data(1,@p1)", tableName.Substring(7, tableName.Length - 8));
                    System.Data.SqlClient.SqlCommand com = new System.Data.SqlClient.SqlCommand(String.Format(@"SELECT CAST(MAX(ReplicateTimestamp) AS bigint) FROM (SELECT * FROM ({0}) t) tt", functionName), cn);
                    com.Parameters.AddWithValue("p1", inspectorate_Id);
                    // A DBNull from MAX on no rows maps to 0. Otherwise the query is run a second
                    // time to read the value.
                    long res = (com.ExecuteScalar() == DBNull.Value) ? 0 : (long)com.ExecuteScalar();
                    cn.Close();
                    return res;
                }
            }
            catch (Exception ex)
            {
                // Consts.TableNames[tableName] throws for a name outside the whitelist, so an
                // invalid name raises a lookup exception from inside the catch instead of the
                // fault below.
                WriteLog("Ошибка получения максимальной версии записи из таблицы " + Consts.TableNames[tableName] + "(" + tableName + ") базы сервера. " + ex.GetFullMessage(), SynchronizationLogTypeConsts.ErrorActionUpload, inspectorate_Id);
                throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
            }
        }

        /// <summary>
        /// Appends one received chunk to the upload buffer. Chunks must arrive in order, and
        /// GetMinVersion must have run first in this session, or _uploadStream is null and the call
        /// fails.
        /// </summary>
        public void GetPackage(string tableName, long inspectorate_Id, byte[] data)
        {
            try
            {
                _uploadStream.Write(data, 0, data.Length);
                WriteLog("Пакет данных из таблицы " + Consts.TableNames[tableName] + " принят.", SynchronizationLogTypeConsts.PackageUpload, inspectorate_Id);
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка приема пакета из таблицы " + Consts.TableNames[tableName] + "(" + tableName + ") " + ex.GetFullMessage(), SynchronizationLogTypeConsts.ErrorPackageUpload, inspectorate_Id);
                throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
            }
        }

        /// <summary>
        /// Turns the buffered upload into one merge per row. It returns per-row error entries
        /// (DuplicateRecord or RecordError), followed by one summary entry. The summary is Success
        /// even if some rows failed, and PackageError with the message when the package itself
        /// could not be processed. Its NumberRecords holds the total row count and LastTimestamp
        /// the UpdateTimestamp of the last row reached.
        /// </summary>
        public List<ServerResult> UploadPackage(string tableName, long inspectorate_Id, bool optimize)
        {
            long lid = 0;
            var serverResults = new List<ServerResult>();
            var result = new ServerResult(ServerResultConsts.Success, null, 0);
            int errorCount = 0;
            try
            {
                if (_uploadStream.Length > 0)
                {
                    _uploadStream.Position = 0;
                    // The buffer holds an archive of DataSet XML with an embedded schema. It is
                    // unzipped and decoded as UTF-8 before parsing.
                    MemoryStream dsResult = ZipMethods.Extract(_uploadStream);
                    string xmlDS = System.Text.Encoding.UTF8.GetString(dsResult.ToArray());
                    var ds = new DataSet();
                    var xmlTxtReader = new System.Xml.XmlTextReader(new StringReader(xmlDS));
                    // Clearing the resolver stops the reader from fetching external entities or
                    // DTDs that the XML refers to.
                    xmlTxtReader.XmlResolver = null;
                    ds.ReadXml(xmlTxtReader, XmlReadMode.ReadSchema);

                    DataTable dt = ds.Tables[0];
                    StringBuilder updateFields = new StringBuilder();
                    StringBuilder insertFields = new StringBuilder();
                    StringBuilder insertValues = new StringBuilder();
                    StringBuilder sourceFields = new StringBuilder();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // Column names come from the client's XML and go straight into SQL text,
                        // so only word characters are accepted.
                        if (!Regex.IsMatch(dc.ColumnName, @"^\w+$"))
                            throw new ArgumentException("Недопустимое имя столбца: " + dc.ColumnName);
                        // The four builders produce the lists that fill the merge template.
                        // Example with columns Id, Name, InspectorateId, UpdateTimestamp,
                        // ReplicateTimestamp: source becomes "@Id AS Id,@Name AS
                        // Name,@InspectorateId AS InspectorateId,@UpdateTimestamp AS
                        // ReplicateTimestamp". Update becomes "o.Name =
                        // n.Name,o.ReplicateTimestamp = n.ReplicateTimestamp". Insert becomes
                        // "Id,Name,ReplicateTimestamp" with values
                        // "n.Id,n.Name,n.ReplicateTimestamp". The client's UpdateTimestamp is thus
                        // stored as the server's ReplicateTimestamp.
                        if (dc.ColumnName != "UpdateTimestamp")
                        {
                            if (dc.ColumnName != "ReplicateTimestamp")
                            {
                                sourceFields.Append(String.Format("@{0} AS {0},", dc.ColumnName));
                            }
                            if (dc.ColumnName != "InspectorateId")
                            {
                                if (dc.ColumnName != "Id")
                                {
                                    updateFields.Append(String.Format("o.{0} = n.{0},", dc.ColumnName));
                                }
                                insertFields.Append(String.Format("{0},", dc.ColumnName));
                                insertValues.Append(String.Format("n.{0},", dc.ColumnName));
                            }
                        }
                    }
                    sourceFields.Append("@UpdateTimestamp AS ReplicateTimestamp");
                    // Each loop entry ends with a comma, and these calls drop the last one. If a
                    // list is empty, Remove gets index -1 and throws, and the outer catch reports
                    // PackageError.
                    updateFields.Remove(updateFields.Length - 1, 1);
                    insertFields.Remove(insertFields.Length - 1, 1);
                    insertValues.Remove(insertValues.Length - 1, 1);

                    using (var cn = new System.Data.SqlClient.SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
                    {
                        cn.Open();
                        if (!Consts.TableNames.ContainsKey(tableName))
                            throw new ArgumentException("Недопустимое имя таблицы: " + tableName);
                        // Used only in optimize mode. A hit means the server already holds this Id
                        // at exactly this client version, so the merge can be skipped.
                        var existCommand = new System.Data.SqlClient.SqlCommand(String.Format(@"SELECT TOP(1) Id FROM {0} WHERE Id = @Id AND ReplicateTimestamp = @UpdateTimestamp", tableName), cn);

                        // The template from GetRegionMergeInsertCommand has placeholders {0} to
                        // {7}. They receive the table name, the four column lists, the short table
                        // name, the constant 1 and the inspectorate id. The same command object is
                        // reused for every row, and only its parameters change.
                        var com = new System.Data.SqlClient.SqlCommand(String.Format(Consts.GetRegionMergeInsertCommand(cn, tableName), tableName, sourceFields.ToString(), updateFields.ToString(), insertFields.ToString(), insertValues.ToString(), tableName.Substring(7, tableName.Length - 8), 1, inspectorate_Id), cn);
                        result.NumberRecords = dt.Rows.Count;
                        // Rows are processed in ascending UpdateTimestamp, so LastTimestamp grows
                        // and finally points at the newest row reached.
                        foreach (DataRow dr in dt.Select(String.Empty, "UpdateTimestamp"))
                        {
                            long curId = -1;
                            try
                            {
                                long? exist;
                                if (optimize)
                                {
                                    existCommand.Parameters.Clear();
                                    existCommand.Parameters.AddWithValue("Id", dr["Id"]);
                                    existCommand.Parameters.AddWithValue("UpdateTimestamp", dr["UpdateTimestamp"]);
                                    // ExecuteScalar returns null when no row matches, and that
                                    // casts to a null long?, which means the row must be written.
                                    exist = (long?)existCommand.ExecuteScalar();
                                }
                                else exist = null;
                                if (!exist.HasValue)
                                {
                                    com.Parameters.Clear();
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        if (dc.ColumnName == "Id")
                                            curId = Convert.ToInt64(dr[dc]);

                                        // ReplicateTimestamp gets no parameter because the
                                        // template's source takes @UpdateTimestamp in its place.
                                        if (dc.ColumnName != "ReplicateTimestamp")
                                        {
                                            DateTime working;
                                            bool isDateTime = false;

                                            // DateTime values go in as DateTime2. AddWithValue
                                            // would infer datetime, which rounds to about 1/300
                                            // second and cannot hold dates before 1753.
                                            if (dr[dc].GetType() == typeof(System.DateTime))
                                            {
                                                working = (DateTime)dr[dc];
                                                isDateTime = true;
                                            }
                                            else working = default(DateTime);

                                            if (!isDateTime)
                                            {
                                                com.Parameters.AddWithValue(dc.ColumnName, dr[dc]);
                                            }
                                            else
                                            {
                                                SqlParameter p = new SqlParameter(dc.ColumnName, SqlDbType.DateTime2);
                                                p.Value = working;
                                                com.Parameters.Add(p);
                                            }
                                        }
                                        if (dc.ColumnName == "Id")
                                            lid = (long)dr[dc];
                                        if (dc.ColumnName == "UpdateTimestamp")
                                            result.LastTimestamp = (byte[])dr[dc];
                                    }

                                    // LogDeleteSet rows are deletions replicated from the client.
                                    // The referenced record is deleted first, and then the log row
                                    // itself is merged.
                                    if (tableName == "[dbo].[LogDeleteSet]")
                                    {
                                        string sTableName = "";
                                        long sRecordDeletedId = 0;
                                        long sInspectorate_Id = 0;

                                        foreach (DataColumn dc in dt.Columns)
                                        {
                                            if (dc.ColumnName == "Id")
                                                curId = Convert.ToInt64(dr[dc]);

                                            if (dc.ColumnName == "TableName")
                                                sTableName = (string)dr[dc];

                                            if (dc.ColumnName == "RecordDeletedId")
                                                sRecordDeletedId = (long)dr[dc];

                                            if (dc.ColumnName == "Inspectorate_Id")
                                                sInspectorate_Id = dr[dc] is long ? (long)dr[dc] : 0;
                                        }

                                        // A deletion logged for another inspectorate is skipped
                                        // entirely: neither the delete nor the merge of the log
                                        // row runs, and no error is counted.
                                        if (inspectorate_Id == sInspectorate_Id)
                                        {
                                            // The table name comes from the row's data and goes
                                            // into SQL text, so only word characters, dots and
                                            // brackets are allowed, as in "[dbo].[ActSet]". The
                                            // record id is a long, so it formats as digits only.
                                            if (!Regex.IsMatch(sTableName, @"^[\w\.\[\]]+$"))
                                                throw new ArgumentException("Недопустимое имя таблицы: " + sTableName);
                                            //Удаление записи, на которую ссылается данный элемент таблицы LogDeleteSet.
                                            //При этом триггер удаления записи пишет данные в таблицу LogDeleteSet и мы циклим
                                            //Использование таблицы DisableTriggersSet позволит триггеру не писать в LogDeleteSet.
                                            new System.Data.SqlClient.SqlCommand(String.Format("begin transaction; insert into DisableTriggersSet (disable) Values (1); if exists(select * from {0} where Id={1}) Delete from {0} where Id={1}; delete from DisableTriggersSet; commit;", sTableName, sRecordDeletedId.ToString()), cn).ExecuteNonQuery();
                                            com.ExecuteNonQuery();
                                        }
                                    }
                                    else com.ExecuteNonQuery();
                                }
                                else
                                {
                                    // A skipped row still advances the reported timestamp, so the
                                    // client can move past it.
                                    result.LastTimestamp = (byte[])dr["UpdateTimestamp"];
                                }
                            }
                            catch (Exception ex)
                            {
                                // One failing row does not stop the package; it is counted, logged
                                // and reported, and the loop goes on.
                                errorCount++;
                                WriteLog("Ошибка при попытке записи данных из таблицы " + Consts.TableNames[tableName] + "(" + tableName + ") в базу сервера. " + ex.GetFullMessage() + (curId != -1 ? " Id=" + curId.ToString() : ""), SynchronizationLogTypeConsts.ErrorActionUpload, inspectorate_Id);
                                // SQL Server error 2627 is a violation of a primary key or unique
                                // constraint. It is reported separately so the client can tell a
                                // clash on Id apart from other failures.
                                if (ex is SqlException && (ex as SqlException).Number == 2627)
                                {
                                    WriteLog("Ошибка дублирования ID записи. ID=" + lid.ToString() + ". Таблица: " + Consts.TableNames[tableName] + "(" + tableName + "). " + ex.GetFullMessage() + (curId != -1 ? " Id=" + curId.ToString() : ""), SynchronizationLogTypeConsts.ErrorActionUpload, inspectorate_Id);
                                    var item = new ServerResult(ServerResultConsts.DuplicateRecord, lid, 1);
                                    item.Result = ServerResultConsts.DuplicateRecord;
                                    item.Value = lid;
                                    serverResults.Add(item);
                                }
                                else
                                {
                                    var item = new ServerResult(ServerResultConsts.RecordError, lid, 1);
                                    item.Result = ServerResultConsts.RecordError;
                                    item.Value = ex.Message + (curId != -1 ? " Id=" + curId.ToString() : "");
                                    serverResults.Add(item);
                                }
                            }
                        }
                        cn.Close();
                    }
                    // The buffer is only replaced after a package is processed without a
                    // package-level failure. After an exception it is left as it was, and the next
                    // GetMinVersion resets it.
                    _uploadStream.Dispose();
                    _uploadStream = new MemoryStream();

                    if (errorCount == 0)
                        WriteLog("Данные из таблицы " + Consts.TableNames[tableName] + " успешно загружены. Количество загруженных записей: " + dt.Rows.Count.ToString(), SynchronizationLogTypeConsts.ActionUpload, inspectorate_Id);
                    else
                        WriteLog("Данные из таблицы " + Consts.TableNames[tableName] + " загружены c ошибками. Количество загруженных записей: " + (dt.Rows.Count - errorCount).ToString() + " Количество ошибок:" + errorCount.ToString(), SynchronizationLogTypeConsts.ErrorActionUpload, inspectorate_Id);

                }
                else
                    WriteLog("Данные из таблицы " + Consts.TableNames[tableName] + " успешно загружены. Количество загруженных записей: 0", SynchronizationLogTypeConsts.ActionUpload, inspectorate_Id);

                result.Result = ServerResultConsts.Success;
                result.Value = null;
                serverResults.Add(result);
                return serverResults;
            }
            catch (Exception ex)
            {
                result.Result = ServerResultConsts.PackageError;
                result.Value = ex.Message;
                serverResults.Add(result);
                return serverResults;
            }
        }

        /// <summary>
        /// Only records the client's own verdict on the whole upload in the log, and always returns
        /// true.
        /// </summary>
        public bool UploadFinish(long inspectorate_Id, int inspectorateCode, string inspector, bool isCorrect)
        {
            WriteLog("Данные из инспекции №" + inspectorateCode.ToString() + ". Инспектор " + inspector + ". Загружены " + (isCorrect ? "успешно." : "не успешно."), isCorrect ? SynchronizationLogTypeConsts.SystemMessage : SynchronizationLogTypeConsts.ErrorActionUpload, inspectorate_Id);
            return true;
        }

        /// <summary>
        /// Подготавливает все для передачи указанной таблицы
        /// </summary>
        public int PrepareDownloadTable(string tableName, long inspectorate_Id, long minVersion, int inspectorateCode, bool isFull, bool regionOnly, byte[] lastTimestamp)
        {
            try
            {
                WriteLog("Начало передачи данных из таблицы " + Consts.TableNames[tableName] + " данных для инспекции №" +
                         inspectorateCode, SynchronizationLogTypeConsts.ActionDownload, inspectorate_Id);

                DataTable dt = new DataTable();
                try
                {
                    // The previous table's buffer is dropped first. A batch with zero rows leaves
                    // it null, and DownloadPackage then returns an empty array at once.
                    if (_downloadStream != null)
                        _downloadStream.Dispose();

                    _downloadStream = null;

                    using (var cn = new System.Data.SqlClient.SqlConnection(ConfigurationManager.ConnectionStrings["GTNExpertConnectionString"].ConnectionString))
                    {
                        cn.Open();
                        // The first argument of the replication function is 1 when regionOnly is
                        // set, otherwise -1 for a full download and 0 for an incremental one.
                        // regionOnly takes priority over isFull.
                        String sqlText = "SELECT * FROM [dbo].fnReplication{0}Data(" + (regionOnly ? "1" : (isFull ? "-1" : "0")) + ",@p1)";
                        var functionName = String.Format(sqlText, tableName.Substring(7, tableName.Length - 8));
                        System.Data.SqlClient.SqlCommand com = null;
                        // Full downloads and RegionOptionSet ignore the rowversion window and page
                        // only by lastTimestamp. Other tables also need UpdateTimestamp in
                        // (minVersion, maxVersion].
                        if (isFull || tableName == "[dbo].[RegionOptionSet]")
                        {
                            com = new System.Data.SqlClient.SqlCommand(String.Format(@"SELECT TOP {1} * FROM ({0}) t WHERE UpdateTimestamp > @p4 ORDER BY UpdateTimestamp", functionName, Consts.TableCountRecords[tableName]), cn);
                        }
                        else
                        {
                            com = new System.Data.SqlClient.SqlCommand(String.Format(@"SELECT TOP {1} * FROM ({0}) t WHERE UpdateTimestamp > @p2 AND UpdateTimestamp <= @p3 AND UpdateTimestamp > @p4 ORDER BY UpdateTimestamp", functionName, Consts.TableCountRecords[tableName]), cn);
                        }
                        com.Parameters.AddWithValue("p1", inspectorate_Id);
                        com.Parameters.AddWithValue("p2", minVersion);
                        com.Parameters.AddWithValue("p3", maxVersion);
                        // The parameters are already bound above, so this assignment does not
                        // change the query.
                        if (isFull) minVersion = 0;
                        if (lastTimestamp != null)
                        {
                            com.Parameters.AddWithValue("p4", lastTimestamp);
                        }
                        else
                        {
                            // With no lastTimestamp the lower bound is 0, which starts the paging
                            // at the beginning.
                            com.Parameters.AddWithValue("p4", 0);
                        }
                        var dr = com.ExecuteReader();
                        dt.Load(dr);
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (dc.DataType == typeof(DateTime))
                            {
                                // With Unspecified, the XML writer emits DateTime values without a
                                // time zone offset. The client then reads back the same clock time
                                // whatever the two machines' zones are.
                                dc.DateTimeMode = DataSetDateTime.Unspecified;
                            }
                        }
                        dr.Close();
                        cn.Close();
                    }
                    WriteLog("Данные для передачи из таблицы " + Consts.TableNames[tableName] + " успешно сформированы. Количество строк для передачи: " + dt.Rows.Count.ToString(), SynchronizationLogTypeConsts.ActionDownload, inspectorate_Id);
                }
                catch (Exception ex)
                {
                    WriteLog("Ошибка при формировании данных для передачи из таблицы " + Consts.TableNames[tableName] + "(" + tableName + ") " + ex.GetFullMessage(), SynchronizationLogTypeConsts.ErrorDatabaseDownload, inspectorate_Id);
                    // This fault is caught again by the outer catch, which logs a second time as
                    // an application error and throws a new fault with the same message.
                    throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
                }

                if (dt.Rows.Count > 0)
                {
                    DataSet ds = new DataSet();
                    ds.Tables.Add(dt);
                    StringBuilder sb = new StringBuilder();
                    // The schema is written with the data so that UploadPackage-style readers can
                    // rebuild column types with XmlReadMode.ReadSchema.
                    ds.WriteXml(new XmlTextWriter(new StringWriter(sb)), XmlWriteMode.WriteSchema);
                    MemoryStream m = ZipMethods.Archive(sb);
                    _downloadStream = new MemoryStream(m.ToArray());
                }
                return dt.Rows.Count;
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка приложения. " + ex.GetFullMessage(), SynchronizationLogTypeConsts.ErrorApplicationDownload, inspectorate_Id);
                throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
            }
        }

        /// <summary>
        /// Передача пакетов для указанной таблицы
        /// </summary>
        public byte[] DownloadPackage(string tableName, long inspectorate_Id)
        {
            WriteLog("Передача пакета данных для таблицы " + Consts.TableNames[tableName], SynchronizationLogTypeConsts.PackageDownload, inspectorate_Id);
            try
            {
                if (_downloadStream == null)
                {
                    WriteLog("Данные из таблицы " + Consts.TableNames[tableName] + " переданы успешно.", SynchronizationLogTypeConsts.ActionDownload, inspectorate_Id);
                    return new byte[0];
                }
                var buffer = new byte[messageMaxSize];
                int count = _downloadStream.Read(buffer, 0, messageMaxSize);
                // A short read is taken as the end of the data. A MemoryStream fills the whole
                // buffer while data remains, so a short read happens only on the last chunk.
                if (count != messageMaxSize)
                {
                    if (_downloadStream != null)
                        _downloadStream.Dispose();
                    _downloadStream = null;
                    WriteLog("Данные из таблицы " + Consts.TableNames[tableName] + " переданы успешно.", SynchronizationLogTypeConsts.ActionDownload, inspectorate_Id);
                }
                // This copies only the bytes that were read, so the last chunk is not padded to
                // the full size.
                var stream = new MemoryStream(buffer, 0, count);
                WriteLog("Пакет данных для таблицы " + Consts.TableNames[tableName] + " передан успешно.", SynchronizationLogTypeConsts.PackageDownload, inspectorate_Id);
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при передаче пакета данных для таблицы " + Consts.TableNames[tableName] + "(" + tableName + ")" + ex.GetFullMessage(), SynchronizationLogTypeConsts.ErrorPackageDownload, inspectorate_Id);
                throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
            }
        }

        /// <summary>
        /// Records the client's verdict on the download in the log. The error text is logged only
        /// when the download failed. It always returns true.
        /// </summary>
        public bool DownloadFinish(long inspectorate_Id, int inspectorateCode, string inspector, bool isCorrect, string errorText)
        {
            WriteLog("Данные для инспекции №" + inspectorateCode.ToString() + ". Инспектор " + inspector + ". Переданы " + (isCorrect ? "успешно." : "не успешно. " + errorText), isCorrect ? SynchronizationLogTypeConsts.SystemMessage : SynchronizationLogTypeConsts.ErrorActionDownload, inspectorate_Id);
            return true;
        }

        /// <summary>
        /// Lets the client check that the service is reachable without touching the database.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        #region Передачи файлов по типам

        public string GetServiceVersion()
        {
            return ServiceVersion;
        }

        public string GetServiceFolder()
        {
            return System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath;
        }

        #endregion

        #region Новые функции по синхронизации файлов

        /// <summary>
        /// Lists the files waiting in FILES\OUT\&lt;code&gt; for this client. If the folder did not
        /// exist, it creates it and returns a single entry, "###" followed by the folder path,
        /// instead of names. On any failure it returns a single entry starting with "#Ошибка# " and
        /// the message. Callers have to check the first entry for these markers.
        /// </summary>
        public List<String> GetFileNames(string InspectorateCode, long inspectorate_Id)
        {
            List<String> sa = new List<String>();
            try
            {
                // Path.GetFileName keeps only the part after the last directory separator, so the
                // code always names one folder directly under OUT.
                InspectorateCode = Path.GetFileName(InspectorateCode);
                if (!Directory.Exists(folder + @"\OUT\" + InspectorateCode))
                {
                    Directory.CreateDirectory(folder + @"\OUT\" + InspectorateCode);
                    sa.Add("###" + folder + @"\OUT\" + InspectorateCode);
                    return sa;
                }

                DirectoryInfo dr = new DirectoryInfo(folder + @"\OUT\" + InspectorateCode);
                foreach (var it in dr.GetFiles())
                {
                    sa.Add(it.Name);
                }
                WriteLog("Список файлов для передачи с сервера успешно сформирован. Файлов: " + sa.Count, SynchronizationLogTypeConsts.FileTransfer, inspectorate_Id);
                return sa;
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при формировании списка файлов для передачи с сервера. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
                return new List<String>() { "#Ошибка# " + ex.Message };
            }

        }

        /// <summary>
        /// Loads the whole file into memory for DownloadPackageOfFile. Failures are only logged,
        /// and _downloadFileStream keeps its earlier value, which is null after a finished
        /// transfer.
        /// </summary>
        public void PrepareFile(string fileName, string InspectorateCode, long inspectorate_Id)
        {
            try
            {
                // Both parts pass through Path.GetFileName, so the path stays inside
                // FILES\OUT\<code>.
                FileStream fs = new FileStream(folder + @"\OUT\" + Path.GetFileName(InspectorateCode) + "\\" + Path.GetFileName(fileName), FileMode.Open, FileAccess.Read);
                Byte[] b = new byte[fs.Length];
                fs.Read(b, 0, b.Length);
                _downloadFileStream = new MemoryStream(b);
                fs.Close();
                WriteLog("Файл " + fileName + " подготовлен для передачи с сервера.", SynchronizationLogTypeConsts.FileTransfer, inspectorate_Id);
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при подготовке файла " + fileName + " для передачи с сервера. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
            }
        }

        /// <summary>
        /// Works like DownloadPackage for the file prepared by PrepareFile. Chunks are 512 KiB, a
        /// short read ends the file, and later calls return an empty array.
        /// </summary>
        public byte[] DownloadPackageOfFile(long inspectorate_Id)
        {
            try
            {
                if (_downloadFileStream == null)
                {
                    return new byte[0];
                }
                byte[] buffer = new byte[messageMaxSize];
                int count = _downloadFileStream.Read(buffer, 0, messageMaxSize);
                if (count != messageMaxSize)
                {
                    if (_downloadFileStream != null)
                        _downloadFileStream.Dispose();
                    _downloadFileStream = null;
                }

                MemoryStream stream = new MemoryStream(buffer, 0, count);
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при передаче данных с сервера. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
                throw new FaultException<WCFSQLException>(new WCFSQLException() { WCFSQLError = ex.Message }, new FaultReason(ex.Message));
            }
        }

        /// <summary>
        /// Removes a file from the client's OUT folder after the client has received it. It returns
        /// false only when an exception is thrown and logged.
        /// </summary>
        public bool DeleteDownloadedFile(string fileName, string InspectorateCode, long inspectorate_Id)
        {
            try
            {
                File.Delete(folder + @"\OUT\" + Path.GetFileName(InspectorateCode) + "\\" + Path.GetFileName(fileName));
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при удалении файла " + fileName + " с сервера. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
                return false;
            }
        }


        /// <summary>
        /// Begins a file upload. It clears the upload file buffer and returns the names from
        /// startList that are not yet in FILES\IN\&lt;code&gt;, so the client sends only those. The
        /// "###" and "#Ошибка# " markers work as in GetFileNames. A new folder returns only the
        /// marker, not the list.
        /// </summary>
        public List<string> CheckFiles(List<string> startList, string InspectorateCode, long inspectorate_Id)
        {
            _uploadFileStream = new MemoryStream();

            List<String> sa = new List<String>();
            try
            {
                InspectorateCode = Path.GetFileName(InspectorateCode);
                if (!Directory.Exists(folder + @"\IN\" + InspectorateCode))
                {
                    Directory.CreateDirectory(folder + @"\IN\" + InspectorateCode);
                    sa.Add("###" + folder + @"\IN\" + InspectorateCode);
                    return sa;
                }
                foreach (string str in startList)
                {
                    // The existence check compares only the file name part of each entry, but the
                    // entry is returned as the client sent it.
                    if (!File.Exists(folder + @"\IN\" + InspectorateCode + "\\" + Path.GetFileName(str)))
                    {
                        sa.Add(str);
                    }
                }
                WriteLog("Список файлов для приема на сервер успешно проверен.", SynchronizationLogTypeConsts.FileTransfer, inspectorate_Id);
                return sa;
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при проверке списка файлов для приема на сервер. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
                return new List<String>() { "#Ошибка# " + ex.Message };
            }
        }

        /// <summary>
        /// Appends one chunk of the file being uploaded. Errors, including a buffer that was never
        /// created because CheckFiles was not called, are only logged and do not reach the client.
        /// </summary>
        public void GetPackageOfFile(byte[] data, long inspectorate_Id)
        {
            try
            {
                _uploadFileStream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при приеме файлов на сервер. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
            }
        }

        /// <summary>
        /// Writes the collected chunks to FILES\IN\&lt;code&gt;\&lt;name&gt;, replacing any file
        /// with that name, and then clears the buffer for the next file. If the write fails, the
        /// buffer is kept, false is returned, and the error is logged.
        /// </summary>
        public bool SaveFile(string filename, string InspectorateCode, long inspectorate_Id)
        {
            try
            {
                using (FileStream f = new FileStream(Path.Combine(folder + @"\IN\" + Path.GetFileName(InspectorateCode), Path.GetFileName(filename)), FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // ToArray copies the whole buffer regardless of its current position, so the
                    // written file holds every chunk received since the last reset.
                    f.Write(_uploadFileStream.ToArray(), 0, _uploadFileStream.ToArray().Length);
                    f.Close();
                    _uploadFileStream = new MemoryStream();
                }
                WriteLog("Сохранении файла " + filename + " на сервер произведено успешно. ", SynchronizationLogTypeConsts.FileTransfer, inspectorate_Id);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("Ошибка при сохранении файла " + filename + " на сервер. " + ex.Message, SynchronizationLogTypeConsts.ErrorFileTransfer, inspectorate_Id);
                return false;
            }
        }

        #endregion
    }
}
