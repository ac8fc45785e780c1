using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MivoTix.Revit.Link
{
    /// <summary>A failure that can cross the process boundary: a stable code plus a friendly message.</summary>
    public sealed class LinkException : Exception
    {
        public LinkException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }

    /// <summary>
    /// The shared wire codec: one message per line of UTF-8 JSON over a byte pipe.
    /// DataContractJsonSerializer is in the .NET Framework box and the .NET Core app alike, so the same DataMember
    /// attributes carry the contract to both processes with no external dependency.
    /// </summary>
    public static class LinkCodec
    {
        /// <summary>
        /// Without a byte order mark, no line starts with a BOM that the JSON reader on the other
        /// side would have to skip.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Dictionaries travel as JSON objects of any key, never as the key/value pair arrays the default format emits,
        /// so the connector and the bindings decode what either side writes.
        /// </summary>
        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            UseSimpleDictionaryFormat = true,
        };

        /// <summary>The message as its wire JSON with no line terminator.</summary>
        public static string Serialize<T>(T value)
        {
            // A new serializer is built on each call, so concurrent calls share no serializer
            // state.
            var serializer = new DataContractJsonSerializer(typeof(T), Settings);
            using (var buffer = new MemoryStream())
            {
                serializer.WriteObject(buffer, value);
                // GetBuffer returns the whole backing array, which can be longer than what was
                // written. Decoding only the first Length bytes drops the unused tail without
                // copying it out through ToArray.
                return Utf8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        /// <summary>
        /// Turns one line without its terminator into a message. Any read failure is reported as
        /// PayloadInvalid, so the peer gets a coded error rather than a raw serializer exception.
        /// </summary>
        public static T Deserialize<T>(string line) where T : class
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T), Settings);
                using (var stream = new MemoryStream(Utf8.GetBytes(line)))
                    return serializer.ReadObject(stream) as T
                        ?? throw new LinkException(LinkErrors.PayloadInvalid, "The message is empty.");
            }
            catch (Exception e) when (e is SerializationException or InvalidCastException or
                                             ArgumentException or FormatException)
            {
                throw new LinkException(LinkErrors.PayloadInvalid, "The message could not be read: " + e.Message);
            }
        }

        /// <summary>A line reader over one pipe with a large read buffer.</summary>
        public static LineReader Reader(Stream pipe) =>
            new LineReader(new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: false, 64 * 1024, leaveOpen: true));

        /// <summary>A line writer over one pipe that flushes after every write.</summary>
        public static StreamWriter Writer(Stream pipe) =>
            new StreamWriter(pipe, Utf8, 64 * 1024, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };

        public static Task WriteAsync<T>(StreamWriter writer, T value) => writer.WriteLineAsync(Serialize(value));

        /// <summary>Null at end of stream. The reader is owned by the caller and outlives it.</summary>
        public static async Task<T?> ReadAsync<T>(LineReader reader, CancellationToken ct) where T : class
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // A clean end of stream gives null, while a line that cannot be read throws. A caller
            // can therefore tell a peer that hung up from one that sent a bad message.
            return line is null ? null : Deserialize<T>(line);
        }
    }

    /// <summary>
    /// One-line reads over a buffered pipe reader. Reads the pipe a chunk at a time and cuts lines in
    /// memory. Owns and keeps the StreamReader alive for the whole conversation.
    /// </summary>
    public sealed class LineReader : IDisposable
    {
        private readonly StreamReader _reader;
        private readonly char[] _buffer = new char[64 * 1024];
        /// <summary>
        /// Characters from _pos up to _len are read from the pipe but not yet returned. They carry
        /// over to the next call, so one chunk can hold the tail of one line and the start of the
        /// next.
        /// </summary>
        private int _pos, _len;

        public LineReader(StreamReader reader) => _reader = reader;

        /// <summary>
        /// Cancellation is checked only before a refill. The token is not passed to the pipe read,
        /// so a read that is already waiting keeps waiting until data or end of stream arrives.
        /// </summary>
        public async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            var sb = new StringBuilder();
            while (true)
            {
                if (_pos == _len)
                {
                    ct.ThrowIfCancellationRequested();
                    _len = await _reader.ReadAsync(_buffer, 0, _buffer.Length).ConfigureAwait(false);
                    _pos = 0;
                    // At end of stream, a last line with no newline is still returned. Null comes
                    // back only when nothing at all was pending.
                    if (_len == 0)
                        return sb.Length == 0 ? null : sb.ToString();
                }

                // Example: with "ab\ncd" in the buffer, _pos 0 and _len 5, the newline is found at
                // 2. "ab" is appended and _pos moves to 3, so "cd" starts the next line.
                var newline = Array.IndexOf(_buffer, '\n', _pos, _len - _pos);
                var end = newline < 0 ? _len : newline;
                sb.Append(_buffer, _pos, end - _pos);
                _pos = newline < 0 ? _len : newline + 1;
                // The limit is checked once per appended chunk. A line can therefore grow up to
                // one buffer (64K chars) past MaxLineChars before it is refused.
                if (sb.Length > RevitLink.MaxLineChars)
                    throw new LinkException(LinkErrors.PayloadInvalid, "The message is too large.");
                if (newline >= 0)
                    break;
            }

            // Dropping a trailing '\r' lets a peer that writes CRLF line ends be read the same as
            // one that writes "\n".
            if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
                sb.Length--;
            return sb.ToString();
        }

        /// <summary>
        /// Disposing here disposes the StreamReader. The pipe stays open because it was created
        /// with leaveOpen.
        /// </summary>
        public void Dispose() => _reader.Dispose();
    }

    /// <summary>What both sides of the pipe agree on before any message is exchanged.</summary>
    public static class RevitLink
    {
        /// <summary>The lock-step request/reply contract. A side speaking another version is refused rather than misapplied.</summary>
        public const int Protocol = 1;

        public const string PipePrefix = "MivoTix.Revit.v1.";

        /// <summary>A line longer than this is refused; a peer that never sends a newline is cut off here.</summary>
        public const int MaxLineChars = 32 * 1024 * 1024;

        /// <summary>
        /// Example: process 4120 gives "MivoTix.Revit.v1.4120". The name is unique per host
        /// process.
        /// </summary>
        public static string PipeName(int processId) => PipePrefix + processId;
    }

    // ------------------------------------------------------------------
    // Messages. A pipe carries one request and then its replies.
    // ------------------------------------------------------------------

    [DataContract]
    public sealed class LinkRequest
    {
        [DataMember(Name = "protocol", Order = 0)] public int Protocol { get; set; } = RevitLink.Protocol;
        [DataMember(Name = "method", Order = 1)] public string Method { get; set; } = LinkMethods.Info;
        /// <summary>
        /// When Push is null the "push" field is left out entirely, as in an info request.
        /// </summary>
        [DataMember(Name = "push", Order = 2, EmitDefaultValue = false)] public LinkPush? Push { get; set; }
    }

    [DataContract]
    public sealed class LinkPush
    {
        [DataMember(Name = "pushId", Order = 0)] public string PushId { get; set; } = "";
        [DataMember(Name = "mode", Order = 1)] public string Mode { get; set; } = "append";
        [DataMember(Name = "projectName", Order = 2)] public string ProjectName { get; set; } = "";
        [DataMember(Name = "analytical", Order = 3)] public bool Analytical { get; set; } = true;
        [DataMember(Name = "sections", Order = 4)] public List<LinkSection> Sections { get; set; } = new List<LinkSection>();
        [DataMember(Name = "members", Order = 5)] public List<LinkMember> Members { get; set; } = new List<LinkMember>();
    }

    [DataContract]
    public sealed class LinkSection
    {
        [DataMember(Name = "name", Order = 0)] public string Name { get; set; } = "";
        [DataMember(Name = "shape", Order = 1)] public string Shape { get; set; } = "";
        [DataMember(Name = "h", Order = 2)] public double H { get; set; }
        [DataMember(Name = "bf", Order = 3)] public double Bf { get; set; }
        [DataMember(Name = "tw", Order = 4)] public double Tw { get; set; }
        [DataMember(Name = "tf", Order = 5)] public double Tf { get; set; }
    }

    [DataContract]
    public sealed class LinkMember
    {
        [DataMember(Name = "mark", Order = 0)] public string Mark { get; set; } = "";
        [DataMember(Name = "section", Order = 1)] public string Section { get; set; } = "";
        [DataMember(Name = "role", Order = 2)] public string Role { get; set; } = "chord";
        /// <summary>
        /// Start and End default to three components each.
        /// </summary>
        [DataMember(Name = "start", Order = 3)] public double[] Start { get; set; } = new double[3];
        [DataMember(Name = "end", Order = 4)] public double[] End { get; set; } = new double[3];
        [DataMember(Name = "rotationDeg", Order = 5)] public double RotationDeg { get; set; }
        [DataMember(Name = "depthDir", Order = 6)] public double[] DepthDir { get; set; } = new double[3];
        [DataMember(Name = "pinnedStart", Order = 7)] public bool PinnedStart { get; set; }
        [DataMember(Name = "pinnedEnd", Order = 8)] public bool PinnedEnd { get; set; }
    }

    /// <summary>One reply line: info, progress, a final result or an error.</summary>
    [DataContract]
    public sealed class LinkReply
    {
        [DataMember(Name = "kind", Order = 0)] public string Kind { get; set; } = LinkReplyKinds.Error;
        [DataMember(Name = "info", Order = 1, EmitDefaultValue = false)] public LinkInfo? Info { get; set; }
        [DataMember(Name = "stage", Order = 2, EmitDefaultValue = false)] public string? Stage { get; set; }
        /// <summary>
        /// Done and Total are always written, so replies that are not progress replies carry zeros.
        /// </summary>
        [DataMember(Name = "done", Order = 3)] public int Done { get; set; }
        [DataMember(Name = "total", Order = 4)] public int Total { get; set; }
        [DataMember(Name = "result", Order = 5, EmitDefaultValue = false)] public LinkResult? Result { get; set; }
        [DataMember(Name = "code", Order = 6, EmitDefaultValue = false)] public string? Code { get; set; }
        [DataMember(Name = "message", Order = 7, EmitDefaultValue = false)] public string? Message { get; set; }

        /// <summary>
        /// Fills only the error fields. Info, Stage and Result stay null and are left out of the
        /// JSON.
        /// </summary>
        public static LinkReply Fail(string code, string message) =>
            new LinkReply { Kind = LinkReplyKinds.Error, Code = code, Message = message };

        public static LinkReply Step(string stage, int done, int total) =>
            new LinkReply { Kind = LinkReplyKinds.Progress, Stage = stage, Done = done, Total = total };
    }

    [DataContract]
    public sealed class LinkInfo
    {
        [DataMember(Name = "protocol", Order = 0)] public int Protocol { get; set; } = RevitLink.Protocol;
        [DataMember(Name = "addinVersion", Order = 1)] public string AddinVersion { get; set; } = "";
        [DataMember(Name = "revitVersion", Order = 2)] public string RevitVersion { get; set; } = "";
        /// <summary>
        /// The state defaults to no document until the add-in reports otherwise.
        /// </summary>
        [DataMember(Name = "state", Order = 3)] public string State { get; set; } = LinkStates.NoDocument;
        [DataMember(Name = "document", Order = 4)] public string Document { get; set; } = "";
        [DataMember(Name = "units", Order = 5)] public string Units { get; set; } = "";
    }

    [DataContract]
    public sealed class LinkResult
    {
        [DataMember(Name = "ok", Order = 0)] public bool Ok { get; set; }
        [DataMember(Name = "members", Order = 1)] public int Members { get; set; }
        [DataMember(Name = "analytical", Order = 2)] public int Analytical { get; set; }
        [DataMember(Name = "sections", Order = 3)] public int Sections { get; set; }
        [DataMember(Name = "deleted", Order = 4)] public int Deleted { get; set; }
        [DataMember(Name = "warnings", Order = 5)] public List<string> Warnings { get; set; } = new List<string>();
        [DataMember(Name = "errors", Order = 6)] public List<string> Errors { get; set; } = new List<string>();
        [DataMember(Name = "document", Order = 7)] public string Document { get; set; } = "";
        [DataMember(Name = "durationMs", Order = 8)] public long DurationMs { get; set; }
    }

    public static class LinkErrors
    {
        /// <summary>Another operation holds the host.</summary>
        public const string TargetBusy = "TARGET_BUSY";
        public const string NoDocument = "NO_TARGET";
        public const string PayloadInvalid = "PAYLOAD_INVALID";
        public const string UnsupportedVersion = "UNSUPPORTED_VERSION";
        public const string Internal = "INTERNAL";
    }

    public static class LinkMethods
    {
        public const string Info = "info";
        public const string Push = "push";
    }

    public static class LinkReplyKinds
    {
        public const string Info = "info";
        public const string Progress = "progress";
        public const string Result = "result";
        public const string Error = "error";
    }
}
