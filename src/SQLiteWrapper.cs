/*
 * Maps the public fields of a type onto SQLite tables by reflection. CreateTable derives column
 * types from field types, InsertData flattens objects into name/value rows and writes them in
 * batched INSERT OR REPLACE statements, and ReadData rebuilds objects by matching result column
 * names to field names. One connection is opened in the constructor and shared by every call until
 * Dispose closes it. Doubles map to real, integer-like types to INTEGER, and everything else to
 * TEXT, including DateTime, which is written as text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace CounterExplorer
{
    public class SQLiteWrapper : IDisposable
    {
        private SQLiteConnection sqlite_conn;
        public SQLiteWrapper(string? databaseName = null)
        {
            // Without a name the file database.db is used, a relative path resolved against the
            // current working directory.
            sqlite_conn = new SQLiteConnection("Data Source=" + (databaseName ?? "database.db") + "; Version = 3; New = True; Compress = True; ");
            sqlite_conn.Open();
        }

        #region IDisposable

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Runs for both explicit disposal and the finalizer; the flag makes repeated calls
                // do nothing.
                sqlite_conn.Close();
                sqlite_conn = null;
                disposedValue = true;
            }
        }

        ~SQLiteWrapper()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private static bool IsIntegerSQLiteType(TypeCode typeCode)
        {
            // UInt64 and Char are not in this list, so fields of those types become TEXT columns.
            return typeCode == TypeCode.Boolean || typeCode == TypeCode.SByte || typeCode == TypeCode.Byte || typeCode == TypeCode.UInt16 || typeCode == TypeCode.Int16 || typeCode == TypeCode.Int32 || typeCode == TypeCode.UInt32 || typeCode == TypeCode.Int64;
        }

        public void CreateTable<T>(string tableName, string[] uniquieColumns)
        {
            var type = typeof(T);
            var fields = type.GetFields();
            var fieldsString = new string[fields.Length];
            int ii = 0;
            foreach (var item in fields)
            {
                var typeCode = Type.GetTypeCode(item.FieldType);
                // Example: fields double Value, int Id and string Name give "Value real,Id
                // INTEGER,Name TEXT". Properties are ignored.
                fieldsString[ii++] = item.Name + " " + (typeCode == TypeCode.Double ? "real" : (IsIntegerSQLiteType(typeCode) ? "INTEGER" : "TEXT"));
            }

            using SQLiteCommand sql_cmd = sqlite_conn.CreateCommand();
            sql_cmd.CommandText = "CREATE TABLE IF NOT EXISTS " + tableName + " (" + (string.Join(",", fieldsString)) + ")";
            sql_cmd.ExecuteNonQuery();

            // This unique index is what lets InsertData's INSERT OR REPLACE overwrite a row with
            // the same key instead of adding a duplicate. The index is named unique_ plus the
            // table name, so a later call with other columns keeps the first index.
            sql_cmd.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS unique_" + tableName + " ON " + tableName + " (" + (string.Join(",", uniquieColumns)) + ")";
            sql_cmd.ExecuteNonQuery();
        }

        public void DeleteData(string tableName, string sql = "")
        {
            using SQLiteCommand sql_cmd = sqlite_conn.CreateCommand();
            // sql is appended verbatim, so it must be empty or begin with a clause such as WHERE;
            // an empty string deletes every row.
            sql_cmd.CommandText = "DELETE FROM " + tableName + " " + sql;
            sql_cmd.ExecuteNonQuery();
        }

        public T[] ReadData<T>(string TableName, string selectColumns = "*", string sql = "")
        {
            var type = typeof(T);

            var items = new List<T>();
            using SQLiteCommand sql_cmd = sqlite_conn.CreateCommand();
            sql_cmd.CommandText = "SELECT " + selectColumns + " FROM " + TableName + " " + sql;
            using SQLiteDataReader sqlite_datareader = sql_cmd.ExecuteReader();

            var fields = type.GetFields();
            while (sqlite_datareader.Read()) // Read() returns true if there is still a result line to read
            {
                int index = 0;
                // T needs a public parameterless constructor. A column with no field of the same
                // name, or a value that fails to convert (e.g. NULL into a double), throws inside
                // the try and leaves that field at its default.
                object? item = Activator.CreateInstance(type);
                for (int i = 0; i < sqlite_datareader.VisibleFieldCount; i++)
                {
                    string fieldName = sqlite_datareader.GetName(i);

                    try
                    {
                        var fld = fields.FirstOrDefault(item => item.Name == fieldName);
                        var typeCode = Type.GetTypeCode(fld.FieldType);
                        // Integer columns are read as Int64 and converted to the field's own type,
                        // e.g. 1 becomes true for a bool field. Other fields receive the column's
                        // text form.
                        object? value = typeCode switch
                        {
                            TypeCode.Double => sqlite_datareader.GetDouble(index),
                            TypeCode.DateTime => sqlite_datareader.GetDateTime(index),
                            _ => IsIntegerSQLiteType(typeCode) ? Convert.ChangeType(sqlite_datareader.GetInt64(index), fld.FieldType) : sqlite_datareader.GetValue(index).ToString() ?? "",
                        };
                        fld.SetValue(item, value);
                    }
                    catch
                    {
                    }
                    index++;
                }
                items.Add((T)item);
            }
            return items.ToArray();
        }

        private static List<List<KeyValuePair<string, object>>> ConvertToRows(object[] items)
        {
            var data = new List<List<KeyValuePair<string, object>>>();
            foreach (var item in items)
            {
                var r = new List<KeyValuePair<string, object>>();
                var fields = item.GetType().GetFields();
                foreach (var field in fields)
                {
                    object value = field.GetValue(item);
                    var typeCode = Type.GetTypeCode(field.FieldType);
                    // Values are turned into what SQLite stores. DateTime becomes "yyyy-MM-dd
                    // HH:mm:ss" text, which drops milliseconds. Integer types become Int64, and
                    // everything else is turned into text with ToString.
                    value = typeCode switch
                    {
                        TypeCode.Double => (double)value,
                        TypeCode.DateTime => ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"),
                        _ => IsIntegerSQLiteType(typeCode) ? (object)Convert.ToInt64(value) : value.ToString(),
                    };
                    r.Add(new KeyValuePair<string, object>(field.Name, value));
                }
                data.Add(r);
            }
            return data;
        }

        // выполнить вставку.
        public void InsertData(string TableName, object[] items)
        {
            var data = ConvertToRows(items);

            if (data.Count == 0)
                return;

            if (data[0].Count == 0)
                return;

            // Column names come only from the first row. Later rows are bound by position, so
            // every item must have the same field layout as the first.
            var keys = new string[data[0].Count];
            for (int p = 0; p < keys.Length; p++)
                keys[p] = data[0][p].Key;

            string qh = "INSERT OR REPLACE INTO " + TableName + "(" + (string.Join(",", keys)) + ")  VALUES";
            using SQLiteCommand sql_cmd = sqlite_conn.CreateCommand();

            // Writes up to 100 rows per statement. Parameters are named @<column><slot in batch>,
            // e.g. @Value0 to @Value99, and are cleared before each batch.
            for (int r = 0; r < data.Count;)
            {
                sql_cmd.Parameters.Clear();
                var sb = new System.Text.StringBuilder(qh, 30000);
                for (int p = 0; p < 100; p++)
                {
                    if (r >= data.Count)
                    {
                        break;
                    }
                    string c = p.ToString();
                    var row = data[r++];
                    sb.Append("(");
                    for (int i = 0; i < keys.Length; i++)
                    {
                        string f = "@" + keys[i] + c;
                        sb.Append(f);
                        if (i < keys.Length - 1)
                            sb.Append(",");
                        sql_cmd.Parameters.AddWithValue(f, row[i].Value);
                    }
                    sb.Append("),");
                }
                string str = sb.ToString();
                // Drops the trailing comma after the last tuple, e.g.
                // "VALUES(@Id0,@Value0),(@Id1,@Value1)". With 250 rows the outer loop runs three
                // statements of 100, 100 and 50 rows.
                sql_cmd.CommandText = str.Remove(str.Length - 1);
                sql_cmd.ExecuteNonQuery();
            }
        }
    }
}
