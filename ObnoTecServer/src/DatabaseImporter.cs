/*
 * Merges another data folder's database into an open connection by attaching it under the name
 * source, creating each table main lacks from the source's own CREATE statement, and copying rows
 * table by table. Detaching always follows, even when a step throws.
 */
namespace ObnoTec
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Data.Sqlite;
    using ObnoTecServer;

    /// <summary>
    /// Copies the tables of the database in another data folder into the open database.
    /// </summary>
    public class DatabaseImporter
    {
        /// <summary>
        /// Where a single-workstation installation keeps its data.
        /// </summary>
        public static String GetDefaultDataPath()
        {
            // A per-user folder, unlike App.DataPath, which is machine-wide.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoTec");
        }

        /// <summary>
        /// Rows already present are replaced when overwrite is set and stay otherwise; progress
        /// gets the percentage done after each table.
        /// </summary>
        public void Import(SqliteConnection database, String folder, Boolean overwrite, Action<Int32> progress)
        {
            // The file name is taken from App.DatabaseFile, so the folder must hold a Database.db.
            var source = Path.Combine(folder, Path.GetFileName(App.DatabaseFile));
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("No database in " + folder, source);
            }

            Run(database, "ATTACH DATABASE @source AS source", source);
            try
            {
                // All table names are read and the reader closed before any table is created or
                // copied.
                var tables = new List<(String Name, String Sql)>();
                using (var command = new SqliteCommand("SELECT name, sql FROM source.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", database))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add((reader.GetString(0), reader.GetString(1)));
                    }
                }

                for (var i = 0; i < tables.Count; i++)
                {
                    using (var command = new SqliteCommand("SELECT count(*) FROM main.sqlite_master WHERE type = 'table' AND name = @name", database))
                    {
                        command.Parameters.AddWithValue("@name", tables[i].Name);
                        if ((Int64)command.ExecuteScalar() == 0)
                        {
                            // Tables already in main are left as they are; since SELECT * copies
                            // by column position, they need the source's columns in the same
                            // order.
                            Run(database, tables[i].Sql, null);
                        }
                    }

                    // Double quotes inside a name are doubled, so a"b becomes "a""b".
                    var name = "\"" + tables[i].Name.Replace("\"", "\"\"") + "\"";
                    Run(database, "INSERT OR " + (overwrite ? "REPLACE" : "IGNORE") + " INTO main." + name + " SELECT * FROM source." + name, null);
                    // Integer percentage: with 3 tables it reports 33, 66 and 100; with no tables
                    // nothing is reported.
                    progress((i + 1) * 100 / tables.Count);
                }
            }
            finally
            {
                Run(database, "DETACH DATABASE source", null);
            }
        }

        private static void Run(SqliteConnection database, String sql, String source)
        {
            using (var command = new SqliteCommand(sql, database))
            {
                if (source != null)
                {
                    // Only the ATTACH statement uses @source; the other calls pass null.
                    command.Parameters.AddWithValue("@source", source);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
