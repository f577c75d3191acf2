/*
 * Downloads a URL to a local file and reports the outcome as a success flag with a message instead
 * of throwing.
 */
using System;
using System.IO;
using System.Net;

namespace CentralParse.Helper
{
    public static class HttpHelper
    {
        //HTTP下载文件
        public static Tuple<bool, string> HttpDownloadFile(string url, string fullPath)
        {
            try
            {
                // The folder is the part of the path before the last backslash; a path without one
                // makes Substring throw, which the catch turns into a false result.
                var dirIndex = fullPath.LastIndexOf("\\");
                var dirPath = fullPath.Substring(0, dirIndex);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                using Stream responseStream = response.GetResponseStream();
                using Stream stream = new FileStream(fullPath, FileMode.Create);
                // Copies the body in 1024-byte chunks until Read returns 0, which marks the end of
                // the response stream.
                byte[] bArr = new byte[1024];
                int size = responseStream.Read(bArr, 0, bArr.Length);
                while (size > 0)
                {
                    stream.Write(bArr, 0, size);
                    size = responseStream.Read(bArr, 0, bArr.Length);
                }
                // The using declarations also close the streams and the response when a read or
                // write fails.
                stream.Close();
                responseStream.Close();
                return new Tuple<bool, string>(true, "获取成功");
            }
            catch (Exception e)
            {
                // Any failure, whether creating the folder, sending the request or writing the
                // file, returns false with the exception message.
                return new Tuple<bool, string>(false, e.Message);
            }
        }
    }
}
