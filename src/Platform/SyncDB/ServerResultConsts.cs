namespace IS.GTNExpert.Platform.SyncDB
{
    /// <summary>
    /// Результат применения пакета на сервере (ServerResult.Result)
    /// </summary>
    public enum ServerResultConsts
    {
        Success = 0,
        DuplicateRecord = 1,
        RecordError = 2,
        PackageError = 3
    }
}
