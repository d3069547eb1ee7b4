// Stand-in for Vector's MDF4 Lib .NET assembly, which no package registry serves: only the members
// that CommentEdit calls. It cannot verify a registration, so VMdf4Lib.Init refuses every one and
// hands out no file manager; behind that, FileManager reads and writes MDF 4 header comments.
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

namespace Vector.Mdf4LibDotNet
{
    public enum ErrorCode { RET_OK = 0, RET_NOT_REGISTERED, RET_FILE_ERROR }

    public enum LogSinkLevel { LOG_SINK_LEVEL_INFO, LOG_SINK_LEVEL_ERROR }

    public enum OpenFileMode { MF4_READ_BUT_DONT_SORT_OR_PREPARE, MF4_READ_WRITE }

    [Flags]
    public enum CommentMergeFlags { USE_EVENT_TIME = 1, USE_EVENT_FT = 2 }

    public class FieldProperties { }

    public interface ILogSink : IDisposable
    {
        string GetIdentifier();
        void OnLogEntry(LogSinkLevel level, string msg);
    }

    public interface IFileManager
    {
        void LogMessage(LogSinkLevel level, string msg);
        IFile OpenFile(string path, ref ErrorCode ec, OpenFileMode mode, bool logErrors);
    }

    public interface IFile
    {
        Comment GetComment(ref ErrorCode ec);
        ErrorCode SetCommentTextAndFields(string text, string author, string department, string project, string subject, FieldProperties[] fields, CommentMergeFlags flags);
    }

    public class Comment
    {
        readonly string text;

        public Comment(string text)
        {
            this.text = text;
        }

        public string GetText()
        {
            return text;
        }
    }

    public class VMdf4Lib : IDisposable
    {
        public ErrorCode Init(string customerName, string serialNumber, string registrationKey, ILogSink logSink, bool logToSink, bool logErrors)
        {
            if (null != logSink)
            {
                logSink.OnLogEntry(LogSinkLevel.LOG_SINK_LEVEL_ERROR, "Registration refused: the stand-in library cannot verify a registration.");
            }
            return ErrorCode.RET_NOT_REGISTERED;
        }

        public IFileManager GetFileManager()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// What GetFileManager would hand out after a registration: opens MDF 4 files and logs to the sink.
    /// </summary>
    public class FileManager : IFileManager, IDisposable
    {
        readonly ILogSink logSink;

        public FileManager(ILogSink logSink)
        {
            this.logSink = logSink;
        }

        public void LogMessage(LogSinkLevel level, string msg)
        {
            logSink.OnLogEntry(level, msg);
        }

        public IFile OpenFile(string path, ref ErrorCode ec, OpenFileMode mode, bool logErrors)
        {
            // ID block (64 bytes) and the first bytes of the HD block behind it.
            byte[] head = new byte[68];
            if (File.Exists(path))
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    stream.Read(head, 0, head.Length);
                }
            }
            if ("MDF     " != Encoding.ASCII.GetString(head, 0, 8) || "##HD" != Encoding.ASCII.GetString(head, 64, 4))
            {
                ec = ErrorCode.RET_FILE_ERROR;
                return null;
            }
            ec = ErrorCode.RET_OK;
            return new Mf4File(path, OpenFileMode.MF4_READ_WRITE == mode);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// An open MDF 4 file; it keeps the path and opens the file for each call. Only a file opened
    /// for writing takes a comment.
    /// </summary>
    class Mf4File : IFile
    {
        // File offset of hd_md_comment, the sixth link of the HD block at offset 64.
        const long CommentLinkOffset = 128;
        readonly string path;
        readonly bool writable;

        public Mf4File(string path, bool writable)
        {
            this.path = path;
            this.writable = writable;
        }

        public Comment GetComment(ref ErrorCode ec)
        {
            string text = "";
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                reader.BaseStream.Position = CommentLinkOffset;
                long block = reader.ReadInt64();
                if (0 != block)
                {
                    reader.BaseStream.Position = block;
                    string id = Encoding.ASCII.GetString(reader.ReadBytes(8), 0, 4);
                    long length = reader.ReadInt64();
                    long links = reader.ReadInt64();
                    reader.BaseStream.Position += 8 * links;
                    text = Encoding.UTF8.GetString(reader.ReadBytes((int)(length - 24 - 8 * links))).Split('\0')[0];
                    if ("##MD" == id)
                    {
                        XmlDocument xml = new XmlDocument();
                        xml.LoadXml(text);
                        XmlElement tx = xml.DocumentElement["TX"];
                        text = null != tx ? tx.InnerText : "";
                    }
                }
            }
            ec = ErrorCode.RET_OK;
            return new Comment(text);
        }

        /// <summary>
        /// Appends an MD block with the comment and points the HD block's comment link at it.
        /// </summary>
        public ErrorCode SetCommentTextAndFields(string text, string author, string department, string project, string subject, FieldProperties[] fields, CommentMergeFlags flags)
        {
            if (!writable)
            {
                return ErrorCode.RET_FILE_ERROR;
            }
            byte[] xml = Encoding.UTF8.GetBytes("<HDcomment><TX>" + SecurityElement.Escape(text) + "</TX></HDcomment>\0");
            try
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Open, FileAccess.Write)))
                {
                    // Blocks start and end on 8-byte boundaries.
                    long block = (writer.BaseStream.Length + 7) / 8 * 8;
                    long length = 24 + (xml.Length + 7) / 8 * 8;
                    writer.BaseStream.Position = block;
                    writer.Write(Encoding.ASCII.GetBytes("##MD\0\0\0\0"));
                    writer.Write(length);
                    writer.Write(0L);
                    writer.Write(xml);
                    writer.Write(new byte[length - 24 - xml.Length]);
                    writer.BaseStream.Position = CommentLinkOffset;
                    writer.Write(block);
                }
            }
            catch (IOException)
            {
                return ErrorCode.RET_FILE_ERROR;
            }
            return ErrorCode.RET_OK;
        }
    }
}
