/*
 * A process-wide logger that stamps each line with the time of day and the gap since the previous
 * line, queues it in memory as UTF-8 bytes, and lets a background wThread append the queue to one
 * log file per day. The static log methods create the single instance on first use. _log formats
 * and enqueues a line, then calls setEvent. Each pass of run waits for that event, opens the dated
 * file, writes and clears the queue, and closes the file again, so the file is held only while a
 * batch is written. _flush and _deinitialize depend on run setting flushEvent at the end of a pass
 * that began with isFlushing set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

namespace norveRio
{
    public class wLogger : wThread
    {
        // Instância
        private static wLogger? logger;
        /// <summary>
        /// Guards the lazy creation in the two log methods so that two first calls build one
        /// logger; initialize and deinitialize do not take it.
        /// </summary>
        private static readonly object initializeLock = new object();

        // Constantes
        protected const int bufferSize = 1024 * 1024;

        // Variáveis
        DateTime currentLogFileTime;
        FileStream? fileStream;
        /// <summary>
        /// Set by _log when a line is dropped; the next pass writes one marker line and clears it.
        /// </summary>
        bool isBufferOverflowed;
        /// <summary>
        /// Set by _flush; the next pass clears it and sets flushEvent, which releases the waiting
        /// caller.
        /// </summary>
        bool isFlushing;
        wEvent flushEvent;
        string logFileName;
        string logPath;
        /// <summary>
        /// Bytes not yet written to disk; every change to it locks on the stream itself.
        /// </summary>
        MemoryStream logQueue;
        bool printConsole;
        bool printDebug;
        /// <summary>
        /// Supplies the microsecond gap between successive lines for the delta column.
        /// </summary>
        wTimestamp timestamp;

        // Inicializar e desinicializar
        public static void initialize(string? logFileName = null, string? logPath = null)
        {
            // Any earlier logger is flushed and stopped before it is replaced, so its queued lines
            // reach the file first.
            logger?._deinitialize();
            logger = new wLogger();
            logger._initialize(logFileName, logPath);
        }

        public static void deinitialize()
        {
            logger?._deinitialize();
            logger = null;
        }

        public static bool isInitialized()
        {
            return logger != null;
        }

        // Métodos
        public static void log(Exception exception, string? message = null)
        {
            // Under the lock, two first calls create one logger, and none sees it half made.
            lock (initializeLock)
            {
                if (logger == null)
                {
                    initialize();
                }
            }

            logger!._log(exception, message);
        }

        public static void log(string message)
        {
            lock (initializeLock)
            {
                if (logger == null)
                {
                    initialize();
                }
            }

            logger!._log(message);
        }

        /// <summary>
        /// Acts on the current instance, so initialize or a first log call must come before it.
        /// </summary>
        public static void setPrintConsole(bool value)
        {
            logger!.printConsole = value;
        }

        public static void setPrintDebug(bool value)
        {
            logger!.printDebug = value;
        }

        // Inicializar e desinicializar
        public void _initialize(string? logFileName = null, string? logPath = null)
        {
            // By default the file name is the app domain's friendly name and the folder is "_logs"
            // under wCommon.baseDirectory.
            this.logFileName = logFileName ?? AppDomain.CurrentDomain.FriendlyName;
            this.logPath = logPath ?? Path.Combine(wCommon.baseDirectory, "_logs");
            currentLogFileTime = new DateTime();
            flushEvent = new wEvent();
            logQueue = new MemoryStream();
            printConsole = false;
            printDebug = true;
            timestamp = new wTimestamp();

            // Starts the worker; begin creates the folder, and run then handles each signalled
            // pass.
            start("_wLogger",
                initialStateRun: true
            );
        }

        public void _deinitialize()
        {
            // Flushing first makes the worker write every queued line before stop(true) ends it
            // and the queue is disposed.
            _flush();
            stop(true);
            flushEvent.Dispose();
            logQueue.Dispose();
        }

        public void _flush()
        {
            // The flag is set before the signal so that the pass it triggers sees it and sets
            // flushEvent; wait(true) then clears flushEvent for the next flush.
            isFlushing = true;

            setEvent();
            flushEvent.wait(true);
        }

        public void _log(Exception exception, string? message = null, int elapsedMs = 0)
        {
            if (exception == null)
            {
                return;
            }

            // Obter a lista de inner exceptions
            var list = new List<Exception>();

            // Flattening turns nested aggregates into their leaf exceptions, and each is logged as
            // its own entry; an aggregate with no inner exceptions is logged as itself.
            if (exception is AggregateException aggregate)
            {
                ReadOnlyCollection<Exception> innerExceptions = aggregate.Flatten().InnerExceptions;

                if (innerExceptions.Count == 0)
                {
                    list.Add(aggregate);
                }
                else
                {
                    list.AddRange(innerExceptions);
                }
            }
            else
            {
                list.Add(exception);
            }

            // Escrever os logs
            foreach (var ex in list)
            {
                // Each entry holds the optional message on its own line, then the HResult as 0x
                // and eight upper-case hex digits, then the type and message, then the stack
                // trace.
                _log($"{(message == null ? "" : message + Environment.NewLine)}0x{ex.HResult:X8} {ex.GetType()}: {ex.Message}{Environment.NewLine}{ex.StackTrace}",
                    elapsedMs
                );
            }
        }

        public void _log(string message, int elapsedMs = 0)
        {
            if (message == null)
            {
                return;
            }

            // Obter data e Timestamp
            DateTime date = DateTime.Now;
            // The delta column prints this value as seconds.milliseconds.microseconds, so
            // 12,345,678 µs becomes 0012.345.678. It is read even when elapsedMs replaces it, so
            // the next line's delta still counts from this call.
            ulong timestampDelta = timestamp.getDeltaMicro();

            // A positive elapsedMs back-dates the line to when the timed work began, so 1500 turns
            // 10:00:02.000 into 10:00:00.500, and the delta column shows zero.
            if (elapsedMs > 0)
            {
                date = date.AddMilliseconds(-elapsedMs);
                timestampDelta = 0;
            }

            // Escrever o Log
            var log = $"{date.Hour:D2}:{date.Minute:D2}:{date.Second:D2}.{date.Millisecond:D3} {timestampDelta / 1000000:D4}.{timestampDelta / 1000 % 1000:D3}.{timestampDelta % 1000:D3} {message}{Environment.NewLine}";

            if (printConsole)
            {
                Console.Write(log);
            }

            // Adicionar na fila
            var logBuffer = Encoding.UTF8.GetBytes(log);

            lock (logQueue)
            {
                // The queue is capped at 1 MiB: with 1,048,000 bytes queued, a 600-byte line would
                // reach 1,048,600, which is over 1,048,576, so it is dropped instead of waiting
                // for the worker to drain.
                if (logQueue.Length + logBuffer.Length > bufferSize)
                {
                    isBufferOverflowed = true; // Ao invés de bloquear para obter o espaço de escrita, então define que houve 'buffer overflow'
                }
                else
                {
                    logQueue.Write(logBuffer, 0, logBuffer.Length);
                }
            }

            // Definir evento para escrever no arquivo
            setEvent();
        }

        // wThread
        protected override bool begin()
        {
            try
            {
                // A failure here is ignored; opening the file in run then fails as well, and the
                // queue is kept for a later pass.
                Directory.CreateDirectory(logPath);
            }
            catch
            {
            }

            return true;
        }

        protected override bool run()
        {
            // Aguardar evento
            waitEvent(true);

            // Verificar se o dia atual mudou
            DateTime now = DateTime.Now;

            // _close at the end of every pass nulls fileStream, so this branch runs on each pass
            // and the file name always follows the current date.
            if (
                fileStream == null ||
                now.Day != currentLogFileTime.Day ||
                now.Month != currentLogFileTime.Month ||
                now.Year != currentLogFileTime.Year
            )
            {
                _close(); // Fechar arquivo caso já tenha sido criado previamente

                // Abrir o arquivo
                var filePath = Path.Combine(logPath, logFileName + $" {now.Year:D4}-{now.Month:D2}-{now.Day:D2}.log");

                // The path is the log file name, a space, the date as year-month-day, and ".log".
                try
                {
                    // Append keeps the day's earlier lines, and the share flags let other
                    // processes read, write or delete the file while it is open.
                    fileStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Delete | FileShare.Read | FileShare.Write);
                }
                catch
                {
                }

                // If the open failed, fileStream stays null and the queue waits for the next pass.
                if (fileStream != null)
                {
                    try
                    {
                        // Only a new, empty file gets the three-byte UTF-8 byte order mark, so
                        // reopening the file on each pass does not repeat it.
                        if (fileStream.Length == 0)
                        {
                            _writeFile(new byte[] { 0xEF, 0xBB, 0xBF }); // Adicionar o BOM na raiz do arquivo. Necessário para indicar que o código é UTF-8 no Windows.
                        }
                    }
                    catch
                    {
                    }

                    this.currentLogFileTime = now;
                }
            }

            // Salvar os logs na fila
            if (fileStream != null)
            {
                // The queue is copied and emptied under the lock and written outside it, so _log
                // callers never wait on disk I/O. The loop runs again if lines arrived during the
                // write.
                while (logQueue.Length > 0)
                {
                    byte[] logClone;

                    lock (logQueue)
                    {
                        logClone = logQueue.ToArray();
                        logQueue.SetLength(0);
                    }

                    _writeFile(logClone);
                }

                // The marker follows the drained lines and tells a reader that one or more lines
                // were lost before this point.
                if (isBufferOverflowed)
                {
                    isBufferOverflowed = false;
                    _writeFile(Encoding.UTF8.GetBytes("[Buffer Overflow]" + Environment.NewLine));
                }

                // Fechar o arquivo
                _close();
            }

            // Definir evento para indicar conclusão da fila
            if (isFlushing)
            {
                // This point is reached even when no file could be opened, so a _flush caller is
                // released after the pass either way.
                isFlushing = false;
                flushEvent.set();
            }

            return true;
        }

        protected override void end()
        {
            _close();
        }

        // Métodos
        protected void _close()
        {
            if (fileStream == null)
            {
                return;
            }

            // Errors from Close and Dispose are ignored; the stream is dropped regardless.
            try
            {
                fileStream.Close();
            }
            catch
            {
            }

            try
            {
                fileStream.Dispose();
            }
            catch
            {
            }

            // Resetting the date to its default makes the next pass treat the file as changed and
            // open it again.
            fileStream = null;
            currentLogFileTime = new DateTime();
        }

        public void _setPrintDebug(bool value)
        {
            printDebug = value;
        }

        protected void _writeFile(byte[] buffer)
        {
            try
            {
                // Write errors are swallowed, so a failing disk loses lines instead of throwing
                // into the worker.
                fileStream?.Write(buffer, 0, buffer.Length);
            }
            catch
            {
            }
        }
    }
}
