/*
 * Holds the library's localized log texts, one process-wide flag and thin logging wrappers that
 * pass each line to System.Diagnostics.Trace at information, warning or error level, so the
 * listeners the application has configured decide where it goes. The texts are looked up once
 * through ResStrHelper.GetResString, when the static class is first touched.
 * ConflictRecordsInScript is a single static field shared by every caller and thread, and no
 * method here resets it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Quest.DataCompare.PL.Helpers;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Library-wide state and logging. Log lines go to System.Diagnostics.Trace, so the
    /// application chooses where they end up.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Each text is fetched by a key spelled exactly like its field, including spellings such
        /// as Comparision, so a rename must keep the key string matching the resource entry. These
        /// are static initializers, so an exception thrown by GetResString surfaces as a
        /// TypeInitializationException on the first use of any Settings member.
        /// </summary>
        public static readonly string Log__CannotDeleteTempDir = ResStrHelper.GetResString("Log__CannotDeleteTempDir");
        public static readonly string Log__CannotDeleteTempFile = ResStrHelper.GetResString("Log__CannotDeleteTempFile");
        public static readonly string Log__ComparisionCompleted = ResStrHelper.GetResString("Log__ComparisionCompleted");
        public static readonly string Log__ComparisionStarted = ResStrHelper.GetResString("Log__ComparisionStarted");
        public static readonly string Log__ComparisonCanceled = ResStrHelper.GetResString("Log__ComparisonCanceled");
        public static readonly string Log__ExecutionError = ResStrHelper.GetResString("Log__ExecutionError");
        public static readonly string Log__ExecutionError_Command = ResStrHelper.GetResString("Log__ExecutionError_Command");
        public static readonly string Log__PreparingToGenerateScript = ResStrHelper.GetResString("Log__PreparingToGenerateScript");
        public static readonly string Log__QueryingRecordCount = ResStrHelper.GetResString("Log__QueryingRecordCount");
        public static readonly string Log__RollbackError = ResStrHelper.GetResString("Log__RollbackError");
        public static readonly string Log__ScriptExecution_Completed = ResStrHelper.GetResString("Log__ScriptExecution_Completed");
        public static readonly string Log__ScriptExecution_Started = ResStrHelper.GetResString("Log__ScriptExecution_Started");
        public static readonly string Log__ScriptGenerationCompleted = ResStrHelper.GetResString("Log__ScriptGenerationCompleted");
        public static readonly string Log__ScriptGenerationStarted = ResStrHelper.GetResString("Log__ScriptGenerationStarted");
        public static readonly string Log__TableReadingError = ResStrHelper.GetResString("Log__TableReadingError");

        /// <summary>
        /// Set when a conflict row is scripted, so the caller can warn that the script holds one.
        /// </summary>
        public static bool ConflictRecordsInScript;

        public static void LogInfo(string message)
        {
            Trace.TraceInformation(message);
        }

        public static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }

        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }

        public static void LogException(Exception e)
        {
            // Takes the unexpected-error path, so the logged text is Exception.ToString(), which
            // includes the stack trace and any inner exceptions.
            LogException(e, false);
        }

        /// <summary>
        /// An expected server error is logged by its message alone, without the stack trace.
        /// </summary>
        public static void LogException(Exception e, bool expectedServerError)
        {
            // Both branches dereference e, so a null exception throws here instead of being
            // logged.
            Trace.TraceError(expectedServerError ? e.Message : e.ToString());
        }

        public static bool IsThreadAbortExceptionOnlyByType(Exception e)
        {
            // Only the object itself is tested, so a ThreadAbortException wrapped as the
            // InnerException of another exception gives false.
            return e is ThreadAbortException;
        }
    }
}
