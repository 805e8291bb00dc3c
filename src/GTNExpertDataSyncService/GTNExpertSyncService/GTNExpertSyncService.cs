/*
 * Declares the WCF service contract that a client uses to exchange table packages and files with a
 * sync server, plus the data contracts carried in its replies and faults. Every operation is
 * scoped by an inspectorate_Id. Several operations split one transfer across calls: GetPackage and
 * GetPackageOfFile carry bytes with no file name, while SaveFile and PrepareFile take a name but
 * no bytes. Because the contract requires a session, those calls travel over one sessionful
 * channel per client.
 */
namespace GTNExpertSyncService {
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using System.Runtime.Serialization;
	using System.ServiceModel;
    using IS.GTNExpert.Platform.SyncDB;
    using System.Data.SqlTypes;

	/// <summary>
	/// A class which represents a WCF serializable exception type.
	/// </summary>
	[DataContract(Namespace = "http://Microsoft.ServiceModel.Samples")]
	public class WCFSQLException {
		/// <summary>
		/// Gets or sets the serializable error string.
		/// </summary>
		[DataMember]
		public string WCFSQLError { get; set; }
	}

    /// <summary>
    /// Reply item for UploadPackage, which returns a list of these.
    /// </summary>
    [DataContract(Namespace = "http://Microsoft.ServiceModel.Samples")]
    public class ServerResult {
        [DataMember]
        public ServerResultConsts Result { get; set; }

        /// <summary>
        /// Declared as object, so any concrete type stored here must be a primitive or a registered
        /// known type, or serializing the reply fails.
        /// </summary>
        [DataMember]
        public object Value { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null unless assigned after construction.
        /// </summary>
        [DataMember]
        public byte[] LastTimestamp { get; set; }

        [DataMember]
        public int NumberRecords { get; set; }

        /// <summary>
        /// The only constructor; the data contract serializer builds instances on the receiving
        /// side without calling it.
        /// </summary>
        public ServerResult(ServerResultConsts r, object v, int numberRecords) {
            Result = r;
            Value = v;
            NumberRecords = numberRecords;
        }
    }

    /// <summary>
    /// Unlike the other classes here, it has no DataContract attribute and appears in no operation
    /// of the service contract.
    /// </summary>
    public class TableVersionInfo {
        public long inspectorate_Id { get; set; }
        public string TableName { get; set; }
        public long Version { get; set; }
    }

    /// <summary>
    /// Holds a whole file in memory as one byte array rather than a stream, with Length kept
    /// alongside it.
    /// </summary>
    [DataContract(Namespace = "http://Microsoft.ServiceModel.Samples")]
    public class RemoteFileInfo {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public long Length { get; set; }


        [DataMember]
        public byte[] FileByteStream { get; set; }
    }

	/// <summary>
	/// SessionMode.Required means the service can only be hosted on a binding that supports
	/// sessions, and each client proxy keeps one session across its calls.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.Required, Namespace = "http://Microsoft.ServiceModel.Samples")]
	public interface IGTNExpertSyncService {

		/// <summary>
		/// A service operation.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(System.Exception))]
        [FaultContract(typeof(WCFSQLException))]
        string CheckVersion(long inspectorate_Id, int inspectorateCode, string inspector, int? dbVersion, int? dbregionCode, int? dbinspectorateCode);

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        long GetMinVersion(string tableName, long inspectorate_Id);

		/// <summary>
		/// Another service operation.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(WCFSQLException))]
        List<ServerResult> UploadPackage(string tableName, long inspectorate_Id, bool optimize);

		/// <summary>
		/// A service operation.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(WCFSQLException))]
		void GetPackage(string tableName, long inspectorate_Id, byte[] data);

		/// <summary>
		/// A service operation.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(WCFSQLException))]
        int PrepareDownloadTable(string tableName, long inspectorate_Id, long minVersion, int inspectorateCode, bool isFull, bool regionOnly, byte [] lastTimestamp);

		/// <summary>
		/// Takes no version, timestamp or flag arguments, so any filtering of what it returns
		/// cannot come from its own parameters; PrepareDownloadTable is the operation that receives
		/// them.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(WCFSQLException))]
		byte[] DownloadPackage(string tableName, long inspectorate_Id);

		/// <summary>
		/// A service operation.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(WCFSQLException))]
        bool UploadFinish(long inspectorate_Id, int inspectorateCode, string inspector, bool isCorrect);

		/// <summary>
		/// A service operation.
		/// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        bool DownloadFinish(long inspectorate_Id, int inspectorateCode, string inspector, bool isCorrect, string errorText);

        /// <summary>
        /// Takes nothing and returns a bool, so a client can use it as a connectivity check.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        bool Ping();

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        string GetServiceVersion();

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        string GetServiceFolder();

        /// <summary>
        /// InspectorateCode is a string here, while CheckVersion and the finish operations take it
        /// as an int.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        List<string> GetFileNames(string InspectorateCode, long inspectorate_Id);

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        void PrepareFile(string fileName, string InspectorateCode, long inspectorate_Id);

        /// <summary>
        /// Names no file, so which file's bytes come back is not chosen by its own arguments;
        /// PrepareFile is the operation that takes a file name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        byte[] DownloadPackageOfFile(long inspectorate_Id);

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        bool DeleteDownloadedFile(string fileName, string InspectorateCode, long inspectorate_Id);

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        List<string> CheckFiles(List<string> startList, string InspectorateCode, long inspectorate_Id);

        /// <summary>
        /// Sends bytes without a file name, while SaveFile takes a name but no bytes.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        void GetPackageOfFile(byte[] data, long inspectorate_Id);

        [OperationContract]
        [FaultContract(typeof(WCFSQLException))]
        bool SaveFile(string filename, string InspectorateCode, long inspectorate_Id);
	}
}
