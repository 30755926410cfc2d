using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Reports.Data;

namespace Reports.Settings
{
    /// <summary>
    /// The batches loaded from the last allocation file, kept for the uploads.
    /// </summary>
    public static class variavles
    {
        public static Data_batch db;
        public static Data_batch_Globe db1;
        /// <summary>
        /// Returns the text as UTF-8, gzip-compressed.
        /// </summary>
        public static byte[] Zip(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }
    }
    /// <summary>
    /// The requests of one file, keyed by batch number.
    /// </summary>
    public class Data_batch
    {
        public Data_batch()
        {
            HN = new Dictionary<int, RequestFund>();
        }
        public Dictionary<int, RequestFund> HN { get; set; }
    }
    public class Data_batch_Globe
    {
        public Data_batch_Globe()
        {
            HN = new Dictionary<int, RequestFund_Globe>();
        }
        public Dictionary<int, RequestFund_Globe> HN { get; set; }
    }
}
