/*
 * Opens a file found under the configured SPL directory as a Jet 4.0 OLE DB database and looks up
 * the SAMPLE_LOCATION of rows in its ANALYSIS table by index. The constructor opens a single
 * connection that both query methods share. A missing file or a failed open leaves that connection
 * null, and every lookup then returns an empty result. Both query paths build the same
 * parameterised IN query through SqlParameterGenerate and parse each location with
 * SampleCell.ParseSampleLocation. Disposing closes the connection.
 */
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace MassLynxSampleMonitor
{
    public class SPLReader : IDisposable
    {
        /// <summary>
        /// Read on every access, so a reader takes whatever directory the current settings hold at
        /// the moment it is constructed.
        /// </summary>
        public static string SPLDirPath => ConfigSettings.CurrentSettings.SPLDirectory;
        /// <summary>
        /// Null when the file was missing or could not be opened; both query methods check this and
        /// return an empty sequence instead of throwing.
        /// </summary>
        private readonly OleDbConnection? _dbConnection;
        private bool _disposed;

        public SPLReader(string filePath)
        {
            // If filePath is rooted, Path.Combine returns it unchanged and the SPL directory is
            // ignored; GetFullPath then normalises segments such as .. before the existence check.
            string fullPath = Path.Combine(SPLDirPath, filePath);
            fullPath = Path.GetFullPath(fullPath);

            // A missing file is not an error here: the reader is still built, just without a
            // connection.
            if (!File.Exists(fullPath))
            {
                _dbConnection = null;
                return;
            }

            try
            {
                // 简洁安全的连接串
                var builder = new OleDbConnectionStringBuilder
                {
                    Provider = "Microsoft.Jet.OLEDB.4.0",
                    DataSource = fullPath
                };
                _dbConnection = new OleDbConnection(builder.ConnectionString);
                _dbConnection.Open();
            }
            catch (OleDbException ex)
            {
                Console.WriteLine($"OLEDB连接异常（Jet 4.0）：{ex.Message} | 错误码：{ex.ErrorCode} | 文件路径：{fullPath}");
                // Releases a connection that was created but failed to open, so the object never
                // keeps a half-initialised connection.
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
            catch (IOException ioEx)
            {
                Console.WriteLine($"文件IO异常：{ioEx.Message} | 文件路径：{fullPath}");
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化SPLReader异常（Jet 4.0）：{ex.Message}");
                _dbConnection?.Dispose();
                _dbConnection = null;
            }
        }

        // 同步索引器
        public IEnumerable<KeyValuePair<int, SampleCellPosition?>> this[params int[] indexes] => GetSampleLocations(indexes);

        // SQL生成工具
        private static Tuple<string, IEnumerable<OleDbParameter>> SqlParameterGenerate(params int[] indexes)
        {
            // One named placeholder per index, so for indexes {3, 7} the query ends with IN
            // (@Index0,@Index1) and the parameter values are 2 and 6, each requested index lowered
            // by one.
            string[] paramNames = new string[indexes.Length];
            OleDbParameter[] oleDbParameters = new OleDbParameter[indexes.Length];
            for (int i = 0; i < indexes.Length; i++)
            {
                string paramName = $"@Index{i}";
                paramNames[i] = paramName;
                oleDbParameters[i] = new OleDbParameter(paramName, OleDbType.Integer) { Value = indexes[i] - 1 };
            }

            string sql = $"SELECT [Index], SAMPLE_LOCATION FROM ANALYSIS WHERE [Index] IN ({string.Join(",", paramNames)})";
            return new(sql, oleDbParameters);
        }

        // 同步版本（非UI线程）
        public IEnumerable<KeyValuePair<int, SampleCellPosition?>> GetSampleLocations(params int[] indexes)
        {
            // A null or empty index list returns an empty array without touching the database.
            if (_dbConnection == null || indexes == null || indexes.Length == 0)
                return Array.Empty<KeyValuePair<int, SampleCellPosition?>>();
            try
            {
                var sqlAndParams = SqlParameterGenerate(indexes);
                using var cmd = new OleDbCommand(sqlAndParams.Item1, _dbConnection);
                cmd.Parameters.AddRange(sqlAndParams.Item2.ToArray());
                using OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult);
                Dictionary<int, SampleCellPosition?> result = [];
                while (reader.Read())
                {
                    // The key is the stored [Index] value, so for a request of 5 the entry comes
                    // back under key 4.
                    int key = Convert.ToInt32(reader[0]);        // Index字段
                    // A NULL location is passed to the parser as an empty string rather than null.
                    string? val = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);    // SAMPLE_LOCATION字段
                    // Assigning by key means a repeated [Index] keeps only the last row read.
                    result[key] = SampleCell.ParseSampleLocation(val);
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any failure while building, executing or reading is logged and becomes an empty
                // dictionary, which callers cannot tell apart from no matches.
                App.LogError($"同步查询样本位置异常: {ex.Message}", ex);
                return new Dictionary<int, SampleCellPosition?>();
            }
        }

        // UI线程专用异步版本
        public async Task<IEnumerable<KeyValuePair<int, SampleCellPosition?>>> GetSampleLocationsAsync(params int[] indexes)
        {
            // Same query and parsing as GetSampleLocations, but the reader is awaited instead of
            // blocking the caller.
            if (_dbConnection == null || indexes == null || indexes.Length == 0)
                return Array.Empty<KeyValuePair<int, SampleCellPosition?>>();
            try
            {
                var sqlAndParams = SqlParameterGenerate(indexes);
                using var cmd = new OleDbCommand(sqlAndParams.Item1, _dbConnection);
                cmd.Parameters.AddRange(sqlAndParams.Item2.ToArray());
                using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleResult);
                Dictionary<int, SampleCellPosition?> result = [];
                while (await reader.ReadAsync())
                {
                    int key = Convert.ToInt32(reader[0]);        // Index字段
                    string? val = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);    // SAMPLE_LOCATION字段
                    result[key] = SampleCell.ParseSampleLocation(val);
                }
                return result;
            }
            catch (Exception ex)
            {
                App.LogError($"异步查询样本位置异常: {ex.Message}", ex);
                return new Dictionary<int, SampleCellPosition?>();
            }
        }

        // 释放资源
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless; the connection is closed and disposed once at
            // most.
            if (_disposed)
                return;
            // From the finalizer disposing is false, and the connection object is not touched.
            if (disposing)
            {
                _dbConnection?.Close();
                _dbConnection?.Dispose();
            }
            _disposed = true;
        }

        ~SPLReader()
        {
            Dispose(false);
        }
    }
}
