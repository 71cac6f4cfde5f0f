/*
 * Calls an external shipping portal for a CI. RecalcShipment requests a rerun over HTTP and parses
 * the JSON answer. ChangeCustomer opens a portal page for the CI through the application instead
 * of requesting it.
 */
using RenlaVio;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RenlaVio.v2.Services
{
    public class VeltanorService : IVeltanorService
    {
        private HttpClient _client;
        public VeltanorService()
        {
            _client = new HttpClient();
        }

        public async Task<(bool success, string message)> RecalcShipment(int ciId)
        {
            var recalcUrl = $"https://shipping-portal.example/api/rerun?id={ciId}";
            var request = new HttpRequestMessage(HttpMethod.Get, recalcUrl);
            var response = await _client.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();
            var data = JsonConvert.DeserializeObject<RecalShipmentDTO>(content);
            // Success requires the answer text to contain "successfully updated". An empty body or
            // a null answer gives failure with "Unknown error"; any other answer is returned as
            // the message, whether it succeeded or not.
            var success = data?.answer != null && data.answer.Contains("successfully updated");

            return (success, data?.answer == null ? "Unknown error" : data.answer);
        }

        public void ChangeCustomer(int ciId)
        {
            var cmUrl = $"https://shipping-portal.example/api/re-run?id={ciId}";
            PrilatixApplication.PrilatixInstance.Open(cmUrl);

        }

        private class RecalShipmentDTO
        {
            public string answer { get; set; }
        }
    }
}
