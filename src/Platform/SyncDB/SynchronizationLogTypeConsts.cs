/*
 * Numeric ids of the synchronization log record types. Most come in pairs, an event and then its
 * error at the next number, such as ActionUpload 3 and ErrorActionUpload 4.
 */
namespace IS.GTNExpert.Platform.SyncDB
{
    /// <summary>
    /// Типы записей журнала синхронизации (SynchronizationLogSet.SynchronizationLogType_Id)
    /// </summary>
    public static class SynchronizationLogTypeConsts
    {
        public const long SystemMessage = 1;
        public const long ErrorIncompatibility = 2;
        public const long ActionUpload = 3;
        public const long ErrorActionUpload = 4;
        public const long PackageUpload = 5;
        public const long ErrorPackageUpload = 6;
        public const long ActionDownload = 7;
        public const long ErrorActionDownload = 8;
        /// <summary>
        /// Download errors 9 and 10 have no matching non-error type.
        /// </summary>
        public const long ErrorDatabaseDownload = 9;
        public const long ErrorApplicationDownload = 10;
        public const long PackageDownload = 11;
        public const long ErrorPackageDownload = 12;
        public const long FileTransfer = 13;
        public const long ErrorFileTransfer = 14;
    }
}
