using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Quest.DataCompare.PL.Progress;

namespace Quest.DataCompare.PL
{
    /// <summary>
    /// Holds a sync script as a sequence of blocks (statements). The text goes to the script file,
    /// or to the caller's stream, as it is written; only each block's start offset and flag stay
    /// in memory, and a block is read back from the file or stream when asked for.
    /// A "comment block" is a transaction marker: its text is the server's begin or commit
    /// statement, so a saved script runs by itself, while ExecuteScript turns the markers into
    /// transaction calls.
    /// </summary>
    public class ScriptKeeper
    {
        private Stream m_stream;
        private readonly bool m_ownsStream;
        private readonly string m_sFilePath;
        private readonly Encoding m_encoding;
        private readonly int m_bytesToLoad;
        /// <summary>
        /// Position of the script's first byte in the stream.
        /// </summary>
        private readonly long m_origin;
        private long m_size;

        private readonly List<long> m_blockStarts = new List<long>();
        private readonly List<bool> m_commentBlocks = new List<bool>();
        private bool m_blockOpen;

        /// <summary>
        /// Writes the script to a file in the given folder; the folder is created if missing.
        /// </summary>
        public ScriptKeeper(string scriptFileName, string tempFolderPath, ConfirmRetryHandler retryHandler)
        {
            m_sFilePath = Path.Combine(tempFolderPath, scriptFileName);
            m_encoding = new UTF8Encoding(false);
            m_ownsStream = true;

            // Access and IO errors let the user retry, as in DataKeeper.BeginAddingRows.
            bool retry = true;
            while (retry)
            {
                try
                {
                    if (!Directory.Exists(tempFolderPath))
                        Directory.CreateDirectory(tempFolderPath);
                    m_stream = new FileStream(m_sFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    retry = false;
                }
                catch (Exception e)
                {
                    if (!(e is IOException || e is UnauthorizedAccessException) || retryHandler == null)
                        throw;
                    if (!retryHandler(e.Message))
                        throw new ProgressCancelException();
                }
            }
        }

        /// <summary>
        /// Writes the script to the caller's stream, which stays open.
        /// </summary>
        public ScriptKeeper(Stream stream, Encoding encoding, int bytesToLoad)
        {
            m_stream = stream;
            m_encoding = encoding;
            m_bytesToLoad = bytesToLoad;
            m_origin = stream.CanSeek ? stream.Position : 0;
        }

        /// <summary>
        /// True when the script goes to the caller's stream.
        /// </summary>
        public bool IsUsedByGenerateScript
        {
            get { return !m_ownsStream; }
        }

        /// <summary>
        /// Bytes of the script, up to bytesToLoad, that the caller loads to show.
        /// </summary>
        public long ScriptSizeInMemory
        {
            get { return Math.Min(m_size, m_bytesToLoad); }
        }

        public int StatementCount
        {
            get { return m_blockStarts.Count; }
        }

        /// <summary>
        /// Appends to the statement being written; a new one is started when none is open.
        /// </summary>
        public void Write(string text)
        {
            if (!m_blockOpen)
                startBlock(false);
            byte[] bytes = m_encoding.GetBytes(text ?? string.Empty);
            m_stream.Write(bytes, 0, bytes.Length);
            m_size += bytes.Length;
        }

        /// <summary>
        /// Ends the statement being written, if any.
        /// </summary>
        public void EndStatement()
        {
            m_blockOpen = false;
        }

        public void WriteStatement(string text)
        {
            WriteStatement(text, false);
        }

        /// <summary>
        /// Writes one whole block; isCommentBlock marks a transaction marker.
        /// </summary>
        public void WriteStatement(string text, bool isCommentBlock)
        {
            EndStatement();
            startBlock(isCommentBlock);
            Write(text);
            EndStatement();
        }

        public void WriteStatements(List<string> statements)
        {
            foreach (string statement in statements)
                WriteStatement(statement);
        }

        private void startBlock(bool isCommentBlock)
        {
            m_blockStarts.Add(m_size);
            m_commentBlocks.Add(isCommentBlock);
            m_blockOpen = true;
        }

        public string GetBlock(int index, out bool isCommentBlock)
        {
            isCommentBlock = m_commentBlocks[index];
            long start = m_blockStarts[index];
            long end = index + 1 < m_blockStarts.Count ? m_blockStarts[index + 1] : m_size;

            // A file closed by CloseScriptFile is opened again for reading.
            if (m_stream == null)
                m_stream = new FileStream(m_sFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            byte[] bytes = new byte[end - start];
            m_stream.Seek(m_origin + start, SeekOrigin.Begin);
            int read = 0;
            while (read < bytes.Length)
                read += m_stream.Read(bytes, read, bytes.Length - read);
            m_stream.Seek(m_origin + m_size, SeekOrigin.Begin);
            return m_encoding.GetString(bytes);
        }

        /// <summary>
        /// Ends the open block and flushes; a file this keeper owns is closed. Can be called again.
        /// </summary>
        public void CloseScriptFile()
        {
            EndStatement();
            if (m_stream == null)
                return;
            m_stream.Flush();
            if (m_ownsStream)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        /// <summary>
        /// Bytes written so far.
        /// </summary>
        public long GetScriptFileSize()
        {
            return m_size;
        }

        public static void DeleteScriptFile(string scriptFilePath)
        {
            if (File.Exists(scriptFilePath))
                File.Delete(scriptFilePath);
        }
    }
}
