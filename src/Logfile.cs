/*
 * Writes numbered messages to the console and a log file and counts errors for the exit status.
 * Open must run before any logging, since every write uses the shared writer, and Close flushes it
 * at the end.
 */
using System;
using System.IO;

/// <summary>
/// The first letter of each name, I, W or E, becomes part of the message code.
/// </summary>
enum LogType
{
    Info,
    Warn,
    Error
};

class Logfile
{
    static readonly string logFilename = "logfile.txt";
    static StreamWriter logfile;

    /// <summary>
    /// Incremented before formatting, so the first numbered message is CONV001.
    /// </summary>
    static int msgNum = 0;
    static int errorCount = 0;

    internal static void Open(string logfileDirectoryName) {
        // The directory name is joined directly to logfile.txt, so a non-empty name needs its own
        // trailing separator; an existing file is replaced.
        logfile = new StreamWriter(logfileDirectoryName + logFilename);
    }

    internal static void Close() {
        logfile.Close();
    }

    internal static void WriteToLog(string msg, params object[] args) {
        logfile.WriteLine(string.Format(msg, args));
    }

    internal static void Write(LogType logType, string msg, params object[] args) {
        // E.g. the third numbered message, an error, starts "CONV003E ".
        string logString = string.Format("CONV{0:D3}{1} ", ++msgNum, logType.ToString()[0]);       // First letter
        logString += string.Format(msg, args);
        Console.WriteLine(logString);
        logfile.WriteLine(logString);
    }

    /// <summary>
    /// An unnumbered variant that does not count toward errors. It is used to pass converter output
    /// through, so a message without arguments is written as it is.
    /// </summary>
    internal static void Write(string msg, params object[] args) {
        // Converter output may contain braces, which string.Format would reject when no arguments
        // are given.
        string logString = args.Length == 0 ? msg : string.Format(msg, args);
        Console.WriteLine(logString);
        logfile.WriteLine(logString);
    }

    internal static void LogInfo(string msg, params object[] args) {
        Write(LogType.Info, msg, args);
    }

    internal static void LogWarn(string msg, params object[] args) {
        Write(LogType.Warn, msg, args);
    }

    internal static void LogError(string msg, params object[] args) {
        // Counted before writing; GetErrorCount feeds this total to Goodbye as the exit code.
        errorCount++;
        Console.ForegroundColor = ConsoleColor.Red;
        Write(LogType.Error, msg, args);
        Console.ResetColor();
    }

    internal static int GetErrorCount() { return errorCount; }
}
