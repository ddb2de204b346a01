/*
 * Talks to the license server over HTTP with a reachability check and a report, and loads verified
 * replies into LicenseStore. SendReportAsync picks two random numbers, stores their product as the
 * expected token and sends the numbers inside an encrypted DeviceFingerprint record.
 * HandleResponse decrypts the reply and compares its leading number with that token. Results reach
 * the caller's callback as a byte code plus a MsgRes: 0 or 1 when accepted, 2 when the check
 * fails, 3 for other statuses and 9 for local or transport errors. Each report replaces the
 * instance's callback and token, so a report should finish before another starts on the same
 * client.
 */
using App.Text;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PrinoNor.Client.Core.Admin;

namespace Composition
{
    internal class LicenseClient
    {
        public LicenseClient()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(StringTable.GetString110()));
        }

        internal async Task<bool> PingServerAsync()
        {
            // Sends no request when there is no channel, and any exception or non-success status
            // also returns false.
            if (string.IsNullOrEmpty(RemoteSettings.Channel)) return false;
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(RemoteSettings.BaseUrl() + StringTable.GetString163() + RemoteSettings.Channel);
                response.EnsureSuccessStatusCode();
                return true;
            }catch (Exception)
            {

            }
            return false;
        }

        internal async Task SendReportAsync(Action<byte, MsgRes> callback, string label, string secondaryLabel = "", string secondaryValue = "")
        {
            this.callback = callback;
            // The upper bound is exclusive, so first lies in 1..99 and second in 50..299. For
            // example, 7 and 120 give an expected token of 840.
            int first = NextSecureInt(1, 100);
            int second = NextSecureInt(50, 300);

            SetExpectedToken(first, second);

            var record = string.IsNullOrEmpty(secondaryLabel) ? DeviceFingerprint.FormatTraceRecord(first, second, label) : DeviceFingerprint.FormatTaggedRecord(first, second, secondaryLabel, secondaryValue, label);
            if (string.IsNullOrEmpty(record))
            {
                // An empty record means there was no fingerprint or encryption failed, and this is
                // reported as code 9 before any request is made.
                this.callback(9, new MsgRes { Msg = StringTable.GetString164() });
                return;
            }
            // Serializing the Base64 string as JSON makes the body the ciphertext in quotes.
            var content = new StringContent(JsonConvert.SerializeObject(record));
            content.Headers.ContentType = new MediaTypeHeaderValue(StringTable.GetString110());

            try
            {
                HttpResponseMessage response = await httpClient.PostAsync(RemoteSettings.FetchUrl(), content);
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync();
                // Exceptions thrown inside HandleResponse, such as int.Parse on a non-numeric
                // token, also end in the catch below as code 9.
                HandleResponse(body);
            }
            catch(Exception ex)
            {
                this.callback(9, new MsgRes { Msg = ex.Message });
            }
        }

        /// <summary>
        /// Takes a random 32-bit value modulo the range width. maxValue must be greater than
        /// minValue, otherwise the modulus is zero and the call throws.
        /// </summary>
        private static int NextSecureInt(int minValue, int maxValue)
        {
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(buffer);
            uint value = BitConverter.ToUInt32(buffer, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        private void SetExpectedToken(int first, int second) => expectedToken = first* second;

        private void HandleResponse(string body)
        {
            MsgRes response = JsonConvert.DeserializeObject<MsgRes>(body);
          
            // A reply whose status and message both match StringTable values carries only the
            // encrypted token, and that token must equal the expected product to give code 0.
            if(response.Status.Equals(StringTable.GetString111()) && response.Msg.Equals(StringTable.GetString112()))
            {
                string token = AesCipher.GetInstance().Decrypt(response.Data);

                if (string.IsNullOrEmpty(token) || !(int.Parse(token) == expectedToken)) 
                    callback(2, new MsgRes { Msg = StringTable.GetString113() });
                else 
                    callback(0, response);
            }
            else if (response.Status.Equals(StringTable.GetString111()))
            {
                string payload = AesCipher.GetInstance().Decrypt(response.Data);
                if (string.IsNullOrEmpty(payload))
                {
                    callback(2, new MsgRes { Msg = StringTable.GetString114() });
                }
                else
                {
                    // The payload is split on semicolons, and it needs at least two fields with
                    // field 0 equal to the expected token before LicenseStore parses it.
                    string[] parts = payload.Split(new char[]{';'});
                    if (parts.Length < 2)
                    {
                        callback(2, new MsgRes { Msg = StringTable.GetString115() });
                    }
                    else
                    {
                        if (!int.TryParse(parts[0], out int received) || received != expectedToken)
                        {
                            callback(2, new MsgRes { Msg = StringTable.GetString116() });
                        }
                        else
                        {
                            // ProductId keeps the encrypted Data exactly as received, not the
                            // decrypted payload.
                            RemoteSettings.ProductId = response.Data;
                            LicenseStore store = LicenseStore.GetInstance();
                            store.ParseLicenseData(payload);

                            if (RemoteSettings.IsReady)
                            {
                                logger.Info(RemoteSettings.ProductId);
                                logger.Info(payload);
                            }
                            callback(1, response);
                        }
                    }
                }
            }
            else
            {
                // Any other status is passed back unchanged with code 3.
                callback(3, response);
            }
        }

        internal void ClearLicense() => RemoteSettings.ProductId = StringTable.GetString4();


        private readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient httpClient;
        private Action<byte, MsgRes> callback;
        /// <summary>
        /// Starts at -1, which the product of two positive numbers from NextSecureInt can never
        /// equal.
        /// </summary>
        private int expectedToken = -1;
    
    }
}
