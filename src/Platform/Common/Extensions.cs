using System;

namespace IS.GTNExpert.Platform.Common
{
    public static class Extensions
    {
        /// <summary>
        /// Версия базы данных для сообщений
        /// </summary>
        public static string FormatDbVersion(this int? version)
        {
            return version.HasValue ? version.Value.ToString() : "не указана";
        }

        /// <summary>
        /// Сообщение исключения вместе с сообщениями вложенных исключений
        /// </summary>
        public static string GetFullMessage(this Exception ex)
        {
            string message = ex.Message;
            for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message += " " + inner.Message;
            return message;
        }
    }
}
