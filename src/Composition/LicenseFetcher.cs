/*
 * Downloads the package list from the RemoteSettings channel URL and deserializes the JSON body
 * into LicenseInfo objects. Only status 200 produces a list, any other status returns null, and
 * network errors propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PrinoNor.Client.Core.Admin;

namespace Composition
{
    internal class LicenseFetcher
    {
        internal async Task<List<LicenseInfo>> FetchLicensesAsync()
        {
            HttpClient client = new HttpClient();
            HttpResponseMessage response = await client.GetAsync(RemoteSettings.ChannelUrl());
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string body = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<List<LicenseInfo>>(body);
            }
            return null;
        }
    }
}
