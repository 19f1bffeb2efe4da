/*
 * Opens the app's SQLite database and migrates it when its schema text differs from the one that
 * CreateSchema builds for the three model tables. The two schemas are compared as dumps of
 * sqlite_master, one from the live file and one from a throwaway in-memory database. On a
 * mismatch, a fresh upgrade file gets the new tables and the shared columns are copied into it
 * with triggers suspended. The upgrade file then replaces the data file and is reopened.
 */
using HiveGateway.Models;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace HiveGateway.Services
{
    static class SensorDb
    {
        public static SQLiteConnection Connection { get; private set; }

        public static void Initialize()
        {
            try
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var file = Path.Combine(folder, "data.db3");
                var upgradeFile = Path.Combine(folder, "upgrade.db3");
                // A leftover upgrade file is used only if the data file is missing, as after a
                // stop between the delete and the move below. When both files exist the data file
                // wins and the upgrade file is discarded, so a half-copied upgrade is never kept.
                if (File.Exists(upgradeFile))
                {
                    if (!File.Exists(file))
                    {
                        File.Move(upgradeFile, file);
                    }
                    else
                    {
                        File.Delete(upgradeFile);
                    }
                }

                Connection = new SQLiteConnection(file, true);
                var current = GetSchema(Connection);
                var required = GetRequiredSchema();
                if (current != required)
                {
                    // At this point no upgrade file exists, since the step above moved or deleted
                    // it, so the new tables are created in an empty file.
                    using (var con = new SQLiteConnection(upgradeFile, true))
                    {
                        CreateSchema(con);
                        CopyData(Connection, file, con);
                    }

                    // The live connection must be closed before its file can be deleted and
                    // replaced.
                    Connection.Dispose();
                    File.Delete(file);
                    File.Move(upgradeFile, file);
                    Connection = new SQLiteConnection(file, true);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private static string GetRequiredSchema()
        {
            // A :memory: database holds exactly what CreateSchema produces from the current model
            // attributes, with nothing left over from earlier versions.
            using (var con = new SQLiteConnection(":memory:", true))
            {
                CreateSchema(con);
                return GetSchema(con);
            }
        }

        private static void CreateSchema(SQLiteConnection con)
        {
            con.CreateTable<Models.Sensor>();
            con.CreateTable<SensorRecord>();
            con.CreateTable<SensorLog>();
        }

        class sqlite_master
        {
            public string type { get; set; }
            public string tbl_name { get; set; }
            public string name { get; set; }
            public string sql { get; set; }
        }

        private static string GetSchema(SQLiteConnection con)
        {
            var sb = new StringBuilder();
            // The ORDER BY makes the text independent of creation order, so two databases with the
            // same objects produce equal strings.
            var objs = con.Query<sqlite_master>("SELECT type, tbl_name, name, sql FROM sqlite_master ORDER BY type, tbl_name, name");
            foreach (var o in objs)
            {
                sb.AppendFormat("-- type: {0}, tbl_name: {1}, name: {2}", o.type, o.tbl_name, o.name);
                sb.AppendLine();
                // Indexes that SQLite creates automatically have no SQL text, so a placeholder
                // keeps them in the comparison.
                sb.AppendLine(o.sql ?? "-- <NULL>");
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static List<string> GetTables(SQLiteConnection con)
        {
            return con.Query<sqlite_master>("SELECT [name] FROM [sqlite_master] WHERE [type] = 'table'")
                .ConvertAll(m => m.name);
        }

        private static List<string> GetColumns(SQLiteConnection con, string table)
        {
            // PRAGMAS don't accept parameters
            return con.Query<sqlite_master>("PRAGMA table_info('" + table.Replace("'", "''") + "')")
                .ConvertAll(m => m.name);
        }

        private static void CopyData(SQLiteConnection src, string srcFile, SQLiteConnection dst)
        {
            // The source's triggers are listed up front. Inside the transaction each one is
            // dropped by name, the copy runs, and each is then recreated from its stored SQL.
            var triggers = src.Query<sqlite_master>("SELECT [name], [sql] FROM [sqlite_master] WHERE [type] = 'trigger'");
            var queries = new List<string>();

            foreach (var table in GetTables(src))
            {
                var srcCols = GetColumns(src, table);
                var dstCols = GetColumns(dst, table);
                // Only columns found in both versions are copied, matched case-insensitively. New
                // columns get their defaults and removed ones are lost. A table with no shared
                // columns, such as one missing from the new schema, is skipped.
                var cols = srcCols.Intersect(dstCols, StringComparer.OrdinalIgnoreCase).ToList();
                if (cols.Count == 0)
                {
                    continue;
                }
                // Closing brackets inside names are doubled so each name stays a single quoted
                // identifier.
                var cs = "[" + string.Join("], [", cols.Select(c => c.Replace("]", "]]"))) + "]";
                var quotedTable = table.Replace("]", "]]");
                var query = new StringBuilder();
                // REPLACE keeps the copy from failing on a row whose key already exists in the
                // target.
                query.Append("REPLACE INTO [");
                query.Append(quotedTable);
                query.Append("] (");
                query.Append(cs);
                query.Append(") SELECT ");
                query.Append(cs);
                query.Append(" FROM [source].[");
                query.Append(quotedTable);
                query.Append("]");
                queries.Add(query.ToString());
            }

            // Attaching the old file lets one INSERT-SELECT per table move the rows entirely
            // inside SQLite.
            dst.Execute("ATTACH ? AS [source]", srcFile);
            dst.BeginTransaction();
            try
            {
                foreach (var trigger in triggers)
                {
                    dst.Execute("DROP TRIGGER [" + trigger.name.Replace("]", "]]") + "]");
                }

                foreach (var q in queries)
                {
                    dst.Execute(q);
                }

                foreach (var trigger in triggers)
                {
                    dst.Execute(trigger.sql);
                }

                dst.Commit();
            }
            catch
            {
                // A failed copy is rolled back and rethrown, so Initialize keeps the data file.
                dst.Rollback();
                throw;
            }
            finally
            {
                // Runs whether the copy committed or rolled back, so the destination connection no
                // longer references the old file.
                dst.Execute("DETACH [source]");
            }
        }
    }
}
