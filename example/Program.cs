/*
 * Compares two SQLite databases, syncs the target to the source, and compares them again. After
 * the servers are refreshed and the tables auto-mapped, the first compare prints its row counts.
 * Every difference row of each compared pair is then checked, and a script wrapped in a single
 * transaction is generated for tables only. The script is printed, run on the target, and followed
 * by a second compare of both sides. One temporary cache folder serves both compares and the
 * script, and it is deleted at the end.
 */
using System;
using System.Collections;
using System.IO;
using Quest.DataCompare.PL;
using Quest.DataCompare.PL.CommonThings;
using Quest.DataCompare.PL.DataCompareOptions;
using Quest.DataCompare.PL.Enumerators;
using Quest.DataCompare.PL.Progress;
using Quest.DataCompare.Stubs;

namespace Quest.DataCompare.Example
{
    /// <summary>
    /// Prints progress captions and messages to the console.
    /// </summary>
    class ConsoleProgress : ICommandProgress
    {
        /// <summary>
        /// Only captions are printed; the other members ignore their input or just store what the
        /// library sets.
        /// </summary>
        public void SetCaption(string caption) { Console.WriteLine("  [" + caption + "]"); }
        public void SetMessage(string message) { }
        public void SetDescription(string description) { }
        public void SetIndexInterval(int min, int max) { }
        public void SetStepInterval(int min, int max) { }
        public int CurrentIndex { get; set; }
        public int CurrentStep { get; set; }
    }

    /// <summary>
    /// Compares two SQLite files, syncs the target with the source, and compares again.
    /// Usage: Example.exe source.db target.db
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Returns 1 unless exactly two paths are given.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe source.db target.db");
                return 1;
            }
            TAPLRoot root = new TAPLRoot();
            root.SourceServer = new TASqliteServer(args[0]);
            root.TargetServer = new TASqliteServer(args[1]);
            ConsoleProgress progress = new ConsoleProgress();
            // A new GUID in "N" form (32 hex digits, no dashes) gives each run its own cache
            // folder, so runs do not share files.
            string cache = Path.Combine(Path.GetTempPath(), "datacompare_" + Guid.NewGuid().ToString("N"));

            root.RefreshServers(progress, null);
            root.RefreshTablelist(true, true);
            root.AutoMapping();
            compare(root, progress, cache);

            foreach (TAPairObjectWithColumns pair in root.TableList)
            {
                // Pairs that were not compared, or that have no Differ keeper, are skipped.
                // Checking all five keepers selects every insert, update, delete and conflict row,
                // since only checked rows are scripted.
                if (!pair.NeedCompare || pair.DataDiff.Differ == null)
                    continue;
                pair.DataDiff.Source.CheckAll(true);
                pair.DataDiff.Target.CheckAll(true);
                pair.DataDiff.Differ.CheckAll(true);
                pair.DataDiff.SourceConflict.CheckAll(true);
                pair.DataDiff.TargetConflict.CheckAll(true);
            }

            // Views are compared but not written to.
            SynchOptions options = new SynchOptions();
            options.TransactionType = TranType.WholeScriptInTransaction;
            ScriptKeeper script = root.InitScript("sync.sql", cache, null);
            root.GenerateScript(script, true, root.TableList.FindAll(p => p.NeedCompare && p.EntityType == SQLObject.Table), options, progress);
            Console.WriteLine("Sync script:");
            // Transaction-marker blocks are followed by a line break; other blocks print as
            // written.
            for (int i = 0; i < script.StatementCount; i++)
            {
                bool marker;
                Console.Write(script.GetBlock(i, out marker));
                if (marker)
                    Console.WriteLine();
            }

            root.TargetServer.Connection.Connect();
            string errors = root.ExecuteScript(true, script, options, true, progress);
            // An empty return means success; any other text is printed as errors.
            Console.WriteLine(errors == string.Empty ? "Script executed." : "Errors: " + errors);

            // The target is flagged with NeedUpdate, then the servers and the table list are
            // refreshed before the second compare.
            root.TargetServer.NeedUpdate = true;
            root.RefreshServers(progress, null);
            root.RefreshTablelist(false, false);
            compare(root, progress, cache);

            root.DeleteDataKeeperFiles(cache);
            return 0;
        }

        /// <summary>
        /// Runs FillResults with default options and the shared cache. Each result prints its error
        /// message if it has one, otherwise its six counts, with conflicts shown as source/target.
        /// </summary>
        static void compare(TAPLRoot root, ICommandProgress progress, string cache)
        {
            ArrayList results = root.FillResults(null, new CompareTypesOptions(), new ComparisionOptions(), cache,
                null, progress, null, null, false, -1);
            foreach (TAPLWizardResults result in results)
            {
                if (result.ErrorMessage != string.Empty)
                    Console.WriteLine(result.Name + ": error: " + result.ErrorMessage);
                else
                    Console.WriteLine(string.Format("{0}: equal {1}, different {2}, source only {3}, target only {4}, conflicts {5}/{6}",
                        result.Name, result.Equal, result.Different, result.SourceOnly, result.TargetOnly,
                        result.SourceConflicted, result.TargetConflicted));
            }
        }
    }
}
