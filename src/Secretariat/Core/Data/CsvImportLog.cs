/*
 * Immutable record of one import event: its message, severity, the row counter it concerns, an
 * optional exception, and the local time it was created.
 */
using System;
using Mvvm.Core.Notification;

namespace Secretariat.Core.Data
{
  public class CsvImportLog
  {
    public CsvImportLog(string message, NotificationSeverity severity, long recordNumber, Exception exception = null)
    {
      Message = message;
      Severity = severity;
      RecordNumber = recordNumber;
      Exception = exception;
      Timestamp = DateTime.Now;
    }

    public string Message { get; }
    public DateTime Timestamp { get; }
    public NotificationSeverity Severity { get; }
    public long RecordNumber { get; }
    public Exception Exception { get; }
  }
}
