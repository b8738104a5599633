/*
 * Fetches update.json from the URL in PAUI_UPDATE_URL, or a local default when that variable is
 * unset, and parses it into an UpdateInfoModel.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace paui_installer.Classes
{
    public class UpdateInfoClass
    {
        public static string updateInfoUrl
        {
            get { return Environment.GetEnvironmentVariable("PAUI_UPDATE_URL") ?? "http://localhost:5000/update.json"; }
        }

        public static async Task<UpdateInfoModel?> FetchUpdateInfoAsync()
        {
            try
            {
                using var client = new HttpClient();
                string json = await client.GetStringAsync(updateInfoUrl);
                return JsonSerializer.Deserialize<UpdateInfoModel>(json);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                // An HTTP error status, a network failure, a timeout or a body that is not valid
                // JSON all give null.
                return null;
            }
        }
    }
}
