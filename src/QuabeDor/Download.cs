/*
 * Streams one URL into one file, retrying network failures and resuming from the bytes already on
 * disk when the server offers that. ToFile keeps start as the number of bytes in the file, reports
 * it through onBytes, and on each retry asks an IResumableServer to continue from it. Any failure
 * to open or read is wrapped as NetFailException, the only error that leads to another try.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace QuabeDor
{
    /// <summary>
    /// A download that failed on the way: the connection could not be opened or stopped delivering.
    /// </summary>
    public sealed class NetFailException : Exception
    {
        public NetFailException(string message, Exception? inner) : base(message, inner)
        { }
    }

    /// <summary>
    /// One download to one file, with up to five tries. A later try resumes where the last
    /// one stopped when the server supports it; otherwise it starts from the beginning.
    /// </summary>
    internal static class Download
    {
        public const int Tries = 5;

        /// <summary>
        /// How long a read may wait without a byte before the connection counts as stalled:
        /// 60 seconds, or QUABEDOR_STALL when that is set between 1 and 599.
        /// </summary>
        public static int StallSeconds =
            int.TryParse(Environment.GetEnvironmentVariable("QUABEDOR_STALL"), out var stall)
            && stall > 0 && stall < 600 ? stall : 60;

        public static void ToFile(
            IUpdateServer server, string url, Func<Stream> openFresh, string file,
            Action<long>? onBytes, Action<string> log)
        {
            long start = 0;
            var buffer = new byte[64 * 1024];
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Stream body;
                    var resumed = false;
                    try
                    {
                        // Resuming needs a later try, bytes already written and a server that can
                        // open mid-file; otherwise the download starts over.
                        if (attempt > 1 && start > 0 && server is IResumableServer resumable)
                            body = resumable.OpenAt(url, start, out resumed);
                        else
                            body = openFresh();
                    }
                    catch (Exception broke) { throw new NetFailException(Plain(broke), broke); }
                    // A server may decline to resume; the file is then rewritten from the start
                    // and the count restarts at 0.
                    if (!resumed) start = 0;

                    using var content = body;
                    // Append continues the partial file and Create truncates it. Errors from the
                    // file itself are not wrapped, so they end the download without further tries.
                    using var sink = new FileStream(file,
                        resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
                    // Reports the starting offset so progress shows the resumed amount at once.
                    onBytes?.Invoke(start);
                    while (true)
                    {
                        int read;
                        try
                        {
                            var waiting = content.ReadAsync(buffer, 0, buffer.Length);
                            // A read that never returns is a stalled connection.
                            if (!waiting.Wait(TimeSpan.FromSeconds(StallSeconds)))
                                throw new TimeoutException("the download stopped moving for " + StallSeconds + " s");
                            read = waiting.Result;
                        }
                        catch (Exception broke) { throw new NetFailException(Plain(broke), broke); }
                        // A read of zero bytes means the body has ended, which counts as success.
                        if (read <= 0) break;
                        sink.Write(buffer, 0, read);
                        start += read;
                        onBytes?.Invoke(start);
                    }
                    break;
                }
                catch (NetFailException broke) when (attempt < Tries)
                {
                    // Example: a failure after 30 MB logs "try 2 of 5 from 30 MB"; the pauses grow
                    // 1.5, 3, 4.5 and 6 s. On the fifth failure the filter is false and the
                    // exception reaches the caller.
                    log("download: " + broke.Message + " — try " + (attempt + 1) + " of " + Tries + (start > 0 ? " from " + (start / 1048576) + " MB" : ""));
                    Thread.Sleep(1500 * attempt);
                }
            }
        }

        /// <summary>
        /// The innermost useful message, unwrapping aggregate, HTTP and download-failure wrappers.
        /// </summary>
        public static string Plain(Exception ex)
        {
            // Example: an AggregateException around an HttpRequestException around a socket error
            // yields the socket error's message.
            while ((ex is AggregateException || ex is HttpRequestException || ex is NetFailException)
                   && ex.InnerException != null)
                ex = ex.InnerException;
            return ex.Message;
        }
    }
}
