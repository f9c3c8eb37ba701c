/*
 * Zips a backup file and uploads it to a Drive folder with a resumable upload. An access token is
 * obtained from a stored refresh token, a session is opened with the file's metadata, then the
 * file goes up in fixed chunks with progress after each. UploadFile blocks its caller until the
 * whole upload ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ERP.Domain.Components
{
    public static class GoogleDriveOperations
    {
        // Drive takes the chunks of a resumable upload in multiples of 256 KiB.
        private const int ChunkSize = 32 * 256 * 1024;

        public static string ZipBackup(string backupPath)
        {
            var zipPath = Path.ChangeExtension(backupPath, ".zip");
            // ZipFile.Open in Create mode fails on an existing file, so an earlier zip of the same
            // backup is removed first; for example, X.bak becomes X.zip.
            File.Delete(zipPath);
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            archive.CreateEntryFromFile(backupPath, Path.GetFileName(backupPath));
            return zipPath;
        }

        public static void UploadFile(string filePath, string folderId, string fileName, Action<int> progress, Action completed)
        {
            // GetResult rethrows the first exception itself rather than an AggregateException.
            _uploadFileAsync(filePath, folderId, fileName, progress, completed).GetAwaiter().GetResult();
        }

        private static async Task _uploadFileAsync(string filePath, string folderId, string fileName, Action<int> progress, Action completed)
        {
            // Drive answers 308 to every chunk but the last, which must not be taken for a redirect.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The token request is sent before this header is set, so it carries no bearer value.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await _getAccessTokenAsync(client));

            // A null fileName falls back to the file's own name.
            var metadata = JsonConvert.SerializeObject(new { name = fileName ?? Path.GetFileName(filePath), parents = new[] { folderId } });
            using var session = await client.PostAsync(
                "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable",
                new StringContent(metadata, Encoding.UTF8, "application/json"));
            session.EnsureSuccessStatusCode();

            using var file = File.OpenRead(filePath);
            var buffer = new byte[ChunkSize];
            long sent = 0;
            while (sent < file.Length)
            {
                var read = await file.ReadAsync(buffer, 0, buffer.Length);
                var chunk = new ByteArrayContent(buffer, 0, read);
                // For a 20 MiB file, the second chunk is bytes 8388608-16777215/20971520.
                chunk.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + read - 1, file.Length);
                // The session URI is the Location header of the POST that opened the session.
                using var response = await client.PutAsync(session.Headers.Location, chunk);
                if ((int)response.StatusCode != 308) response.EnsureSuccessStatusCode();
                sent += read;
                // For that 20 MiB file, progress reports 40, 80 and then 100.
                progress((int)(sent * 100 / file.Length));
            }
            completed();
        }

        private static async Task<string> _getAccessTokenAsync(HttpClient client)
        {
            using var response = await client.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = AppSettings.GetValue<string>("GoogleDrive.ClientId"),
                ["client_secret"] = AppSettings.GetValue<string>("GoogleDrive.ClientSecret"),
                ["refresh_token"] = AppSettings.GetValue<string>("GoogleDrive.RefreshToken"),
                ["grant_type"] = "refresh_token"
            }));
            response.EnsureSuccessStatusCode();
            return (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
        }
    }
}
