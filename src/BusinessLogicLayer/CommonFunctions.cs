using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net.Http;

namespace Galravia.Communication.BusinessLogicLayer
{
    /// <summary>
    /// Fetches the files that a communication links to, so that a channel can send them.
    /// </summary>
    public class CommonFunctions : IDisposable
    {
        private readonly HttpClient httpClient = new HttpClient();

        public CommonFunctions(IConfiguration iconfiguration)
        {
        }

        /// <summary>
        /// Downloads the link into a new folder of its own, keeping the file's name, and returns
        /// the file's path; returns "" when the link can't be had.
        /// </summary>
        public string DownloadFile(string link)
        {
            try
            {
                var uri = new Uri(link.Trim());
                string fileName = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return string.Empty;
                }
                using (var response = httpClient.GetAsync(uri).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return string.Empty;
                    }
                    string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Galravia.Communication", Guid.NewGuid().ToString("N"))).FullName;
                    string filePath = Path.Combine(folder, fileName);
                    File.WriteAllBytes(filePath, response.Content.ReadAsByteArrayAsync().Result);
                    return filePath;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
