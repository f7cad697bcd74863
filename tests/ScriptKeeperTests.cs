/*
 * Checks ScriptKeeper over its two backings: a script file made through TAPLRoot.InitScript, and a
 * stream the caller owns. The same six statements are written to each with writeSample and read
 * back with assertSample after CloseScriptFile. Block count, block text, block flags and byte size
 * must all match what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quest.DataCompare.PL;
using Xunit;

namespace Quest.DataCompare.PL.Tests
{
    public class ScriptKeeperTests
    {
        /// <summary>
        /// Writes six blocks in three ways: whole statements, one statement built from two Write
        /// calls that becomes a block only at EndStatement, and a list. Only BEGIN and COMMIT pass
        /// true as the second argument.
        /// </summary>
        private static void writeSample(ScriptKeeper sk)
        {
            sk.WriteStatement("/* header */");
            sk.WriteStatement("BEGIN;", true);
            sk.Write("INSERT INTO t ");
            sk.Write("VALUES (1);");
            sk.EndStatement();
            sk.WriteStatements(new List<string> { "DELETE FROM t;", "UPDATE t SET a = 'é';" });
            sk.WriteStatement("COMMIT;", true);
        }

        private static void assertSample(ScriptKeeper sk)
        {
            Assert.Equal(6, sk.StatementCount);
            string[] texts = { "/* header */", "BEGIN;", "INSERT INTO t VALUES (1);", "DELETE FROM t;", "UPDATE t SET a = 'é';", "COMMIT;" };
            for (int i = 0; i < texts.Length; i++)
            {
                bool isComment;
                Assert.Equal(texts[i], sk.GetBlock(i, out isComment));
                // The out flag is the one passed to WriteStatement, so only index 1 (BEGIN) and
                // index 5 (COMMIT) report true. The header looks like a comment but reports false.
                Assert.Equal(i == 1 || i == 5, isComment);
            }
        }

        [Fact]
        public void FileScriptIsReadBackAfterClosingAndDeleted()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sk_" + Guid.NewGuid().ToString("N"));
            TAPLRoot root = new TAPLRoot();
            ScriptKeeper sk = root.InitScript("script.sql", folder, null);
            Assert.False(sk.IsUsedByGenerateScript);
            writeSample(sk);
            // Closing twice in a row must not throw, and the blocks must still be readable
            // afterwards.
            sk.CloseScriptFile();
            sk.CloseScriptFile();
            assertSample(sk);
            sk.CloseScriptFile();

            string path = Path.Combine(folder, "script.sql");
            string all = File.ReadAllText(path);
            // The size is in UTF-8 bytes, not characters; the 'é' takes two bytes, so the byte
            // count is one more than the character count.
            Assert.Equal(Encoding.UTF8.GetByteCount(all), sk.GetScriptFileSize());
            // Blocks are stored back to back with no separator between them.
            Assert.StartsWith("/* header */BEGIN;INSERT INTO t VALUES (1);", all);
            root.DeleteScriptFile(path);
            Assert.False(File.Exists(path));
            Directory.Delete(folder);
        }

        [Fact]
        public void StreamScriptStaysInTheCallersStream()
        {
            MemoryStream ms = new MemoryStream();
            // A byte already in the stream shows that the keeper writes from the current position
            // and leaves earlier content alone; the reported size leaves that byte out.
            ms.WriteByte((byte)'#');
            ScriptKeeper sk = new ScriptKeeper(ms, Encoding.Unicode, 10);
            // Stream-backed keepers report true here; the file-backed one from InitScript reported
            // false.
            Assert.True(sk.IsUsedByGenerateScript);
            writeSample(sk);
            sk.CloseScriptFile();
            assertSample(sk);
            Assert.Equal(10, sk.ScriptSizeInMemory);
            Assert.Equal(ms.Length - 1, sk.GetScriptFileSize());
            Assert.StartsWith("/* header */", Encoding.Unicode.GetString(ms.ToArray(), 1, (int)ms.Length - 1));
        }
    }
}
