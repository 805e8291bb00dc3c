/*
 * Drives the running service over net.tcp as a client does and checks what it wrote, both in the
 * database and in its FILES folders. Every test uses its own inspectorate id, so its rows and log
 * entries stay apart in the one shared database. An upload turns a DataTable into XML with its
 * schema, zips it, and sends it in Chunk-sized pieces. It then asks the service to apply the
 * package and finishes the session. A download prepares the table, pulls chunks until an empty one
 * comes, and unzips the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using IS.GTNExpert.Platform.SyncDB;
using Xunit;

namespace GTNExpertSyncService.Tests
{
    /// <summary>
    /// Each test calls the running service as an inspectorate's client does, one session a channel,
    /// and reads what it wrote through the database and the service's FILES folder.
    /// </summary>
    public class SyncServiceTests : IClassFixture<ServiceFixture>, IDisposable
    {
        /// <summary>
        /// The same bracketed table names the service keys its tables by in Consts.
        /// </summary>
        private const string Options = "[dbo].[RegionOptionSet]", Deletions = "[dbo].[LogDeleteSet]";
        /// <summary>
        /// Equals 512 KiB; the file tests expect every chunk but the last to be exactly this long.
        /// </summary>
        private const int Chunk = 524288;
        private static readonly DateTime DeleteDate = new DateTime(2026, 12, 11, 10, 30, 15, 250);

        /// <summary>
        /// Messages and byte arrays may be twice a chunk, so one chunk plus its message overhead
        /// fits, which the default 65536-byte limit would refuse.
        /// </summary>
        private static readonly NetTcpBinding Binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 2 * Chunk, ReaderQuotas = { MaxArrayLength = 2 * Chunk } };
        private ICommunicationObject session;

        // One session at a time, as one desktop client works. Mono's net.tcp listener now and then leaves a new
        // connection unaccepted until the next one comes, and its client waits for it without a limit: open with
        // a limit and connect again.
        private IGTNExpertSyncService Connect()
        {
            // Closes the previous session first, so at most one is open at a time.
            Dispose();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var client = new ChannelFactory<IGTNExpertSyncService>(Binding, ServiceFixture.Endpoint).CreateChannel();
                var opening = session = (ICommunicationObject)client;
                // Open runs on a pool thread; Wait gives false after five seconds and the channel
                // is aborted.
                if (Task.Run(() => opening.Open()).Wait(TimeSpan.FromSeconds(5)))
                    return client;
                opening.Abort();
            }
            throw new TimeoutException("The service opens no session.");
        }

        public void Dispose()
        {
            session?.Close();
        }

        /// <summary>
        /// Turns a number into a big-endian eight-byte version on little-endian machines, for
        /// example 5 gives 00-00-00-00-00-00-00-05. Byte-wise order then matches numeric order, and
        /// CAST AS bigint in the checks reads it back.
        /// </summary>
        private static byte[] Version(long value)
        {
            var bytes = BitConverter.GetBytes(value);
            Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Each row is { Id, OptionType_Id, ValueData, version }; the version goes into
        /// UpdateTimestamp and ReplicateTimestamp stays null.
        /// </summary>
        private static DataTable OptionRows(params object[][] rows)
        {
            var table = new DataTable("RegionOptionSet");
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add("OptionType_Id", typeof(long));
            table.Columns.Add("ValueData", typeof(string));
            table.Columns.Add("UpdateTimestamp", typeof(byte[]));
            table.Columns.Add("ReplicateTimestamp", typeof(byte[]));
            foreach (var row in rows)
                table.Rows.Add(row[0], row[1], row[2], Version((long)row[3]), null);
            return table;
        }

        /// <summary>
        /// Each row is { Id, TableName, RecordDeletedId, Inspectorate_Id, version }, all with the
        /// same DeleteDate.
        /// </summary>
        private static DataTable DeletionRows(params object[][] rows)
        {
            var table = new DataTable("LogDeleteSet");
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add("TableName", typeof(string));
            table.Columns.Add("RecordDeletedId", typeof(long));
            table.Columns.Add("Inspectorate_Id", typeof(long));
            table.Columns.Add("DeleteDate", typeof(DateTime));
            table.Columns.Add("UpdateTimestamp", typeof(byte[]));
            table.Columns.Add("ReplicateTimestamp", typeof(byte[]));
            foreach (var row in rows)
                table.Rows.Add(row[0], row[1], row[2], row[3], DeleteDate, Version((long)row[4]), null);
            return table;
        }

        private static List<ServerResult> Upload(IGTNExpertSyncService client, string tableName, long inspectorateId, DataTable table, bool optimize = false)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            var xml = new StringBuilder();
            // The schema travels with the data, so the column types survive the round trip.
            dataSet.WriteXml(new StringWriter(xml), XmlWriteMode.WriteSchema);
            byte[] package = ZipMethods.Archive(xml).ToArray();
            // Calls GetMinVersion, then the chunks, then UploadPackage and UploadFinish, in the
            // order a client uses; the minimum version is not used here.
            client.GetMinVersion(tableName, inspectorateId);
            // A 600000-byte package goes as two calls, of 524288 and 75712 bytes.
            for (int offset = 0; offset < package.Length; offset += Chunk)
                client.GetPackage(tableName, inspectorateId, package.Skip(offset).Take(Chunk).ToArray());
            var results = client.UploadPackage(tableName, inspectorateId, optimize);
            client.UploadFinish(inspectorateId, 1, "Иванов", true);
            return results;
        }

        private static DataTable Download(IGTNExpertSyncService client, string tableName, long inspectorateId, long minVersion, bool isFull, byte[] lastTimestamp)
        {
            // The count announced here is checked below against the rows actually received.
            int count = client.PrepareDownloadTable(tableName, inspectorateId, minVersion, 1, isFull, false, lastTimestamp);
            var package = new MemoryStream();
            for (byte[] chunk; (chunk = client.DownloadPackage(tableName, inspectorateId)).Length > 0;)
                package.Write(chunk, 0, chunk.Length);
            client.DownloadFinish(inspectorateId, 1, "Иванов", true, "");
            var dataSet = new DataSet();
            package.Position = 0;
            // An empty package gives an empty DataTable, so count must then be 0.
            if (package.Length > 0)
                dataSet.ReadXml(ZipMethods.Extract(package), XmlReadMode.ReadSchema);
            var table = dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new DataTable();
            Assert.Equal(count, table.Rows.Count);
            return table;
        }

        private static List<object[]> Query(string sql)
        {
            var table = new DataTable();
            // Under Mono's test host Transaction.Current is set; the checks read outside it.
            using (var cn = new SqlConnection(ServiceFixture.ConnectionString + ";Enlist=false"))
                new SqlDataAdapter(sql, cn).Fill(table);
            // Whole rows come back as arrays, so a test can compare them with one Assert.Equal;
            // integers arrive as long.
            return table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
        }

        private static long[] LogTypes(long inspectorateId)
        {
            // Sorting by Id gives the log entries in the order they were written.
            return Query("SELECT SynchronizationLogType_Id FROM dbo.SynchronizationLogSet WHERE Inspectorate_Id = " + inspectorateId + " ORDER BY Id").Select(r => (long)r[0]).ToArray();
        }

        private static long[] Ids(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => (long)r["Id"]).ToArray();
        }

        [Fact]
        public void Ping_answers()
        {
            Assert.True(Connect().Ping());
        }

        [Fact]
        public void GetServiceVersion_gives_the_version()
        {
            // Must match the version the service reports for itself.
            Assert.Equal("1.6.2.0", Connect().GetServiceVersion());
        }

        [Fact]
        public void GetServiceFolder_gives_the_service_folder()
        {
            // Normalizes the returned path and drops a trailing slash before comparing it with the
            // fixture's folder.
            Assert.Equal(ServiceFixture.ServiceFolder, Path.GetFullPath(Connect().GetServiceFolder()).TrimEnd('/'));
        }

        [Fact]
        public void CheckVersion_accepts_a_matching_database_and_logs_the_start()
        {
            // An empty answer means the client was accepted, and one SystemMessage is logged for
            // it.
            Assert.Equal("", Connect().CheckVersion(501, 5, "Иванов", 1, 1, 5));
            Assert.Equal(new[] { SynchronizationLogTypeConsts.SystemMessage }, LogTypes(501));
        }

        [Fact]
        public void CheckVersion_refuses_another_region_version_or_a_wrong_code()
        {
            var client = Connect();
            // The fifth argument is checked against the server's region and the fourth against its
            // database version, both 1 here; a last argument of 0 gives the wrong-code answer.
            Assert.Equal("Регионы баз данных не совпадают. На сервере: 1 на клиенте: 2", client.CheckVersion(502, 5, "Иванов", 1, 2, 5));
            Assert.Equal("Версии баз данных не совпадают. На сервере: 1 на клиенте: 3", client.CheckVersion(502, 5, "Иванов", 3, 1, 5));
            Assert.Equal("Неверный код инспекции.", client.CheckVersion(502, 5, "Иванов", 1, 1, 0));
            // Each of the three refusals logs one ErrorIncompatibility.
            Assert.Equal(Enumerable.Repeat(SynchronizationLogTypeConsts.ErrorIncompatibility, 3), LogTypes(502));
        }

        [Fact]
        public void CheckVersion_refuses_while_another_district_is_syncing()
        {
            // Setting option 89 to "1" makes another inspectorate's CheckVersion refuse. The
            // finally block sets it back to "0" with a higher version, so later tests on the
            // shared database are not refused.
            Upload(Connect(), Options, 503, OptionRows(new object[] { 89L, 89L, "1", 1L }));
            try
            {
                Assert.Equal("Уже проводится обмен данными с другим районом. Пожалуйста подождите.", Connect().CheckVersion(504, 5, "Иванов", 1, 1, 5));
                // This refusal writes no log entry for the refused inspectorate.
                Assert.Empty(LogTypes(504));
            }
            finally
            {
                Upload(Connect(), Options, 503, OptionRows(new object[] { 89L, 89L, "0", 2L }));
            }
        }

        [Fact]
        public void Upload_merges_rows_and_keeps_their_versions()
        {
            var client = Connect();
            // LastTimestamp is the largest version sent (1000000), not the last row's (5);
            // ReplicateTimestamp keeps each row's own version.
            var result = Assert.Single(Upload(client, Options, 601, OptionRows(new object[] { 601L, 601L, "Москва", 1000000L }, new object[] { 602L, 602L, "Тверь", 5L })));
            Assert.Equal(ServerResultConsts.Success, result.Result);
            Assert.Equal(2, result.NumberRecords);
            Assert.Equal(Version(1000000), result.LastTimestamp);
            var rows = Query("SELECT Id, ValueData, CAST(ReplicateTimestamp AS bigint) FROM dbo.RegionOptionSet WHERE Id IN (601, 602) ORDER BY Id");
            Assert.Equal(new[] { new object[] { 601L, "Москва", 1000000L }, new object[] { 602L, "Тверь", 5L } }, rows);
            // After the upload, GetMinVersion gives the highest version as a number.
            Assert.Equal(1000000L, client.GetMinVersion(Options, 601));
            Assert.Equal(new[] { SynchronizationLogTypeConsts.PackageUpload, SynchronizationLogTypeConsts.ActionUpload, SynchronizationLogTypeConsts.SystemMessage }, LogTypes(601));

            // The same Id with a newer version overwrites the stored value.
            Upload(client, Options, 601, OptionRows(new object[] { 602L, 602L, "Тверь 2", 6L }));
            Assert.Equal("Тверь 2", Query("SELECT ValueData FROM dbo.RegionOptionSet WHERE Id = 602")[0][0]);
        }

        [Fact]
        public void Upload_reports_a_taken_key_and_a_failing_row()
        {
            // Row 611 is stored. Row 612 reuses OptionType_Id 611 and is reported as a duplicate
            // with its Id as Value. Row 613 has no OptionType_Id and fails with a message ending
            // in its Id. Neither of the last two is stored.
            var results = Upload(Connect(), Options, 611, OptionRows(new object[] { 611L, 611L, "a", 1L }, new object[] { 612L, 611L, "b", 2L }, new object[] { 613L, null, "c", 3L }));
            Assert.Equal(new[] { ServerResultConsts.DuplicateRecord, ServerResultConsts.RecordError, ServerResultConsts.Success }, results.Select(r => r.Result).ToArray());
            Assert.Equal(612L, results[0].Value);
            Assert.EndsWith("Id=613", (string)results[1].Value);
            Assert.Equal(new[] { new object[] { 611L } }, Query("SELECT Id FROM dbo.RegionOptionSet WHERE Id BETWEEN 611 AND 613"));
            Assert.Equal(4, LogTypes(611).Count(t => t == SynchronizationLogTypeConsts.ErrorActionUpload));
        }

        [Fact]
        public void Upload_with_optimize_skips_rows_already_applied()
        {
            Upload(Connect(), Options, 621, OptionRows(new object[] { 621L, 621L, "applied", 4L }));
            // With optimize, a row whose version is already on the server is not applied again,
            // yet LastTimestamp still reports that version.
            var result = Assert.Single(Upload(Connect(), Options, 621, OptionRows(new object[] { 621L, 621L, "changed", 4L }), true));
            Assert.Equal(Version(4), result.LastTimestamp);
            Assert.Equal("applied", Query("SELECT ValueData FROM dbo.RegionOptionSet WHERE Id = 621")[0][0]);
        }

        [Fact]
        public void Upload_of_deletions_deletes_the_named_record()
        {
            Upload(Connect(), Options, 701, OptionRows(new object[] { 701L, 701L, "old", 1L }));
            // The deletion row names the option table and record 701. Uploading it removes that
            // record and stores the log row itself with its DeleteDate.
            var result = Assert.Single(Upload(Connect(), Deletions, 701, DeletionRows(new object[] { 701L, Options, 701L, 701L, 2L })));
            Assert.Equal(ServerResultConsts.Success, result.Result);
            Assert.Empty(Query("SELECT Id FROM dbo.RegionOptionSet WHERE Id = 701"));
            Assert.Equal(new[] { new object[] { 701L, 701L, DeleteDate } }, Query("SELECT RecordDeletedId, Inspectorate_Id, DeleteDate FROM dbo.LogDeleteSet WHERE Id = 701"));
        }

        [Fact]
        public void Upload_of_deletions_ignores_other_inspectorates_and_refuses_bad_table_names()
        {
            Upload(Connect(), Options, 711, OptionRows(new object[] { 711L, 711L, "kept", 1L }));
            // The first row belongs to inspectorate 799, not the uploader 711, and the second
            // carries a statement in its table name. Neither row deletes or is stored, and only
            // the bad name gives a RecordError.
            var results = Upload(Connect(), Deletions, 711, DeletionRows(
                new object[] { 711L, Options, 711L, 799L, 2L },
                new object[] { 712L, Options + "; DELETE FROM dbo.RegionOptionSet", 711L, 711L, 3L }));
            Assert.Equal(new[] { ServerResultConsts.RecordError, ServerResultConsts.Success }, results.Select(r => r.Result).ToArray());
            Assert.StartsWith("Недопустимое имя таблицы", (string)results[0].Value);
            Assert.Single(Query("SELECT Id FROM dbo.RegionOptionSet WHERE Id = 711"));
            Assert.Empty(Query("SELECT Id FROM dbo.LogDeleteSet WHERE Id IN (711, 712)"));
        }

        [Fact]
        public void Download_gives_the_table_in_version_order()
        {
            Upload(Connect(), Options, 801, OptionRows(new object[] { 801L, 801L, "first", 1L }, new object[] { 802L, 802L, "second", 2L }));
            var table = Download(Connect(), Options, 801, 0, false, null);
            // A non-full download from version 0 returns every row of the table, from all tests.
            Assert.Equal(Query("SELECT COUNT(*) FROM dbo.RegionOptionSet")[0][0], (long)table.Rows.Count);
            var versions = table.Rows.Cast<DataRow>().Select(r => BitConverter.ToString((byte[])r["UpdateTimestamp"])).ToList();
            // The versions are big-endian hex strings of one length, so sorting them as text sorts
            // them as numbers.
            Assert.Equal(versions.OrderBy(v => v), versions);
            Assert.Equal("second", table.Select("Id = 802")[0]["ValueData"]);
            Assert.Contains(SynchronizationLogTypeConsts.PackageDownload, LogTypes(801));
        }

        [Fact]
        public void Download_takes_changes_up_to_the_session_start_unless_full_and_after_the_last_timestamp()
        {
            Upload(Connect(), Deletions, 811, DeletionRows(new object[] { 811L, Options, 899L, 811L, 1L }));
            var client = Connect();
            Upload(client, Deletions, 811, DeletionRows(new object[] { 812L, Options, 899L, 811L, 2L }));
            // Reads the version the database gave row 811 and converts it from big-endian to a
            // number.
            long first = BitConverter.ToInt64(((byte[])Query("SELECT UpdateTimestamp FROM dbo.LogDeleteSet WHERE Id = 811")[0][0]).Reverse().ToArray(), 0);
            // The session began before row 812 was uploaded, so a non-full download stops at 811;
            // a full one also gives 812. Intersect drops rows left by other tests.
            Assert.Equal(new[] { 811L }, Ids(Download(client, Deletions, 811, first - 1, false, null)));
            Assert.Equal(new[] { 811L, 812L }, Ids(Download(client, Deletions, 811, first - 1, true, null)).Intersect(new[] { 811L, 812L }));
            // A last timestamp of 811's version gives only rows written after it.
            Assert.Equal(new[] { 812L }, Ids(Download(client, Deletions, 811, 0, true, Version(first))).Intersect(new[] { 811L, 812L }));
        }

        [Fact]
        public void Files_download_in_chunks_and_are_deleted()
        {
            string folder = Path.Combine(ServiceFixture.ServiceFolder, "FILES/OUT/901");
            Directory.CreateDirectory(folder);
            // Chunk + 1000 bytes arrive as chunks of 524288 and 1000; the loop stops at the
            // shorter one.
            var bytes = new byte[Chunk + 1000];
            new Random(901).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(folder, "report.bin"), bytes);
            var client = Connect();
            Assert.Equal(new[] { "report.bin" }, client.GetFileNames("901", 901));
            client.PrepareFile("report.bin", "901", 901);
            var received = new MemoryStream();
            byte[] chunk;
            do
            {
                chunk = client.DownloadPackageOfFile(901);
                received.Write(chunk, 0, chunk.Length);
            } while (chunk.Length == Chunk);
            Assert.Equal(bytes, received.ToArray());
            Assert.True(client.DeleteDownloadedFile("report.bin", "901", 901));
            Assert.False(File.Exists(Path.Combine(folder, "report.bin")));
            // The download and the delete each log one FileTransfer.
            Assert.Equal(new[] { SynchronizationLogTypeConsts.FileTransfer, SynchronizationLogTypeConsts.FileTransfer }, LogTypes(901));
        }

        [Fact]
        public void Files_upload_in_chunks_when_not_yet_on_the_server()
        {
            string folder = Path.Combine(ServiceFixture.ServiceFolder, "FILES/IN/1001");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
            // Removes new.bin left by an earlier run, so CheckFiles reports it as missing.
            File.Delete(Path.Combine(folder, "new.bin"));
            var bytes = new byte[Chunk + 1000];
            new Random(1001).NextBytes(bytes);
            var client = Connect();
            // CheckFiles returns the names not yet in FILES/IN/1001.
            Assert.Equal(new[] { "new.bin" }, client.CheckFiles(new List<string> { "old.txt", "new.bin" }, "1001", 1001));
            // The chunks are held by the server for the inspectorate until SaveFile writes them
            // out in the order received.
            client.GetPackageOfFile(bytes.Take(Chunk).ToArray(), 1001);
            client.GetPackageOfFile(bytes.Skip(Chunk).ToArray(), 1001);
            Assert.True(client.SaveFile("new.bin", "1001", 1001));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "new.bin")));
        }

        [Fact]
        public void Files_folders_are_made_when_missing()
        {
            string outFolder = Path.Combine(ServiceFixture.ServiceFolder, "FILES/OUT/1101"), inFolder = Path.Combine(ServiceFixture.ServiceFolder, "FILES/IN/1101");
            foreach (string folder in new[] { outFolder, inFolder }.Where(Directory.Exists))
                Directory.Delete(folder, true);
            var client = Connect();
            // For a missing folder, each call returns one entry starting with "###" and creates
            // the folder.
            Assert.StartsWith("###", Assert.Single(client.GetFileNames("1101", 1101)));
            Assert.StartsWith("###", Assert.Single(client.CheckFiles(new List<string> { "a.txt" }, "1101", 1101)));
            Assert.True(Directory.Exists(outFolder));
            Assert.True(Directory.Exists(inFolder));
        }
    }
}
