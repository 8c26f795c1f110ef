using System;
using System.Threading.Tasks;
using selvino.Helpers;
using Shared.Forms;

namespace SharedForms.Services
{
    /// <summary>
    /// Service class which starts payments. Each call returns the Vipps payment URL, or null.
    /// SharedApp.VippsCallbackUrl is already URL-encoded by the brand set-up.
    /// </summary>
    public class PaymentApiService
    {
        public async Task<string> InitiateVippsPayment(Guid orderId)
        {
            return await InitiateVipps($"orderId={orderId}");
        }

        public async Task<string> InitiatePelvenixVippsPayment(string orderNumber)
        {
            return await InitiateVipps($"orderNumber={Uri.EscapeDataString(orderNumber)}");
        }

        private async Task<string> InitiateVipps(string orderQuery)
        {
            var (success, paymentUrl) = await ServiceHelper.ReadAndDeserializeContent<string>(
                await SharedApp.ApiClient.PostAsync($"payment/vipps/initiate?{orderQuery}&callbackUrl={SharedApp.VippsCallbackUrl}", null));
            return success ? paymentUrl : null;
        }
    }
}
