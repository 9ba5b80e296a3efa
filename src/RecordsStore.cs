/*
 * Lazily loads the run records table from a UTF-8 text file on the first access to Table, and
 * rewrites the whole file after each Submit. Read or save failures are logged by exception type
 * only; the game keeps running with an empty table or the in-memory one.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SelvoVio
{
    // Disk adapter around the pure RunRecords table. The local file is optional progress state:
    // permission failure disables local persistence without affecting the game itself.
    public static class RecordsStore
    {
        /// <summary>
        /// Null or empty falls back to records.txt under persistentDataPath. A change affects saves
        /// right away, but reads only after Forget and the next access.
        /// </summary>
        public static string PathOverride;
        private static RunRecords table;

        public static string FilePath =>
            string.IsNullOrEmpty(PathOverride)
                ? Path.Combine(Application.persistentDataPath, "records.txt")
                : PathOverride;

        public static RunRecords Table
        {
            get
            {
                if (table == null)
                    Load();
                return table;
            }
        }

        public static void Load()
        {
            // A missing file gives an empty table, and any read or parse exception also resets to
            // an empty table rather than keeping partial data.
            table = new RunRecords();
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                    table = RunRecords.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelvoVio] Could not read records: " + e.GetType().Name);
                table = new RunRecords();
            }
        }

        public static int Submit(RunRecord record)
        {
            // The place is returned even when the save fails.
            int place = Table.Submit(record);
            Save();
            return place;
        }

        private static void Save()
        {
            try
            {
                string path = FilePath;
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                // The table is written to a .tmp file first, so a failed write leaves the previous
                // records file untouched.
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, Table.Serialize(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SelvoVio] Could not save records: " + e.GetType().Name);
            }
        }

        public static void Forget()
        {
            // The next access to Table reloads from disk.
            table = null;
        }
    }
}
